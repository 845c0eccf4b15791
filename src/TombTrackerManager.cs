/*
 * Defines the tracked grave record and maps a grave's list position to a pin color and a display
 * number.
 */
using UnityEngine;

namespace FindTomb
{
    public struct TombRecord
    {
        public ZDOID ZdoId;
        public Vector3 Position;
        public long DeathTimeTicks;

        public TombRecord(ZDOID zdoId, Vector3 position, long deathTimeTicks)
        {
            ZdoId = zdoId;
            Position = position;
            DeathTimeTicks = deathTimeTicks;
        }
    }

    /// <summary>
    /// 무덤 목록 순서별 핀 색상 팔레트(빨강, 분홍, 주황, 노랑, 흰색).
    /// </summary>
    public static class TombTier
    {
        public static readonly Color[] Colors = new Color[]
        {
            new Color(1f, 0.231f, 0.188f),
            new Color(1f, 0.498f, 0.769f),
            new Color(1f, 0.584f, 0f),
            new Color(1f, 0.839f, 0.039f),
            new Color(1f, 1f, 1f)
        };

        public static Color GetColor(int tierIndex)
        {
            // Indexes outside the five-entry palette also give white, so the fifth grave onward
            // looks the same.
            if (tierIndex < 0 || tierIndex >= Colors.Length)
                return Color.white;
            return Colors[tierIndex];
        }

        public static int DeathOrderRank(int index, int count)
        {
            if (index < 0 || count <= 0 || index >= count) return 0;
            // Example: with five graves, index 0 gives 5 and index 4 gives 1; an index outside
            // 0..count-1 or an empty list gives 0.
            return count - index;
        }
    }
}
