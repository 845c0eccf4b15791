/*
 * Holds the selection shared by the direction indicator and pin numbering: a cancel flag and an
 * optional chosen index, with the last list entry as the default.
 */
namespace FindTomb
{
    /// <summary>
    /// 취소 핫키와 다음 무덤 핫키의 상태를 보관하는 클라이언트 전용 정적 상태.
    /// </summary>
    public static class GraveTrackingState
    {
        private static bool _cancelled;

        // 순환으로 고른 무덤 인덱스. -1이면 기본값(마지막 인덱스)을 쓴다.
        private static int _manualIndex = -1;

        public static bool IsCancelled => _cancelled;

        public static void Cancel()
        {
            _cancelled = true;
        }

        public static void CycleNext(int graveCount)
        {
            if (graveCount <= 0)
                return;
            _cancelled = false;
            int current = ResolveIndex(graveCount);
            // Steps one index down and wraps: with three graves the default 2 becomes 1, then 0,
            // then 2 again. Cycling also lifts a cancel.
            _manualIndex = (current - 1 + graveCount) % graveCount;
        }

        public static int ResolveIndex(int graveCount)
        {
            if (graveCount <= 0)
                return -1;
            // A chosen index left out of range after the list shrinks falls back to the last
            // entry.
            if (_manualIndex < 0 || _manualIndex >= graveCount)
                return graveCount - 1;
            return _manualIndex;
        }

        public static int ResolveRank(int graveCount)
        {
            return TombTier.DeathOrderRank(ResolveIndex(graveCount), graveCount);
        }

        public static void ResetOnNewDeath()
        {
            _cancelled = false;
            _manualIndex = -1;
        }
    }
}
