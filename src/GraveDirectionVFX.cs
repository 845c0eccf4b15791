/*
 * Each frame reads the tracked grave list and applies the cancel and cycle hotkeys. When the mod
 * and the indicator are on and tracking isn't cancelled, it places a separate copy of the
 * workbench-extension connection effect in front of this object. That copy is turned level toward
 * the selected grave and stretched by distance. The source prefab is looked up once into static
 * fields shared by all instances. A failed lookup is also remembered, so it is neither retried nor
 * logged again until ResetPrefabCache clears both.
 */
using UnityEngine;

namespace FindTomb
{
    /// <summary>
    /// 선택된 무덤 쪽을 수평으로 가리키는 연결 VFX를 플레이어 앞에 띄우고,
    /// 무덤까지의 거리에 따라 VFX 길이를 조절한다.
    /// </summary>
    public class GraveDirectionVFX : MonoBehaviour
    {
        /// <summary>
        /// Local offset, 1.7 up and 0.3 forward, turned into a world point each frame with
        /// TransformPoint.
        /// </summary>
        private static readonly Vector3 AnchorOffset = new Vector3(0f, 1.7f, 0.3f);
        private const float MinVfxLength = 1f;
        private const float MaxVfxLength = 8f;
        private const float DistanceToLengthDivisor = 5f;
        private const string SourceStationPieceName = "piece_workbench_ext1";

        private static GameObject _cachedConnectionPrefab;
        private static bool _resolveFailed;
        private GameObject _vfxInstance;

        private void OnDestroy()
        {
            DestroyVfxInstance();
        }

        private void Update()
        {
            var graves = TombTrackerManager.Current;
            // Hotkeys are read before the enable checks, so cancelling or cycling still changes
            // the shared tracking state while the effect is hidden.
            HandleHotkeys(graves.Count);

            if (!Plugin.ModEnabled.Value || !Plugin.ShowDirectionVFX.Value || GraveTrackingState.IsCancelled)
            {
                DestroyVfxInstance();
                return;
            }

            int index = GraveTrackingState.ResolveIndex(graves.Count);
            if (index < 0)
            {
                DestroyVfxInstance();
                return;
            }

            Vector3 target = graves[index].Position;
            Vector3 anchorPos = transform.TransformPoint(AnchorOffset);
            Vector3 toTargetFlat = target - anchorPos;
            toTargetFlat.y = 0f;

            float distance = toTargetFlat.magnitude;
            // Within 0.1 units horizontally the direction is too short to use, so the frame ends
            // without destroying the effect, which keeps its last pose.
            if (distance < 0.1f)
                return;

            // 시점의 yaw/pitch와 무관하게 항상 수평으로 눕힌다.
            EnsureVfxInstance();
            if (_vfxInstance == null)
                return;

            // Example: 20 units away gives 20 / 5 = 4; 3 units gives 0.6, raised to 1; 100 units
            // gives 20, cut to 8. Only the Z scale changes, so the effect stretches along its
            // facing direction.
            float length = Mathf.Clamp(distance / DistanceToLengthDivisor, MinVfxLength, MaxVfxLength);
            _vfxInstance.transform.position = anchorPos;
            _vfxInstance.transform.rotation = Quaternion.LookRotation(toTargetFlat / distance);
            _vfxInstance.transform.localScale = new Vector3(1f, 1f, length);
        }

        private static void HandleHotkeys(int graveCount)
        {
            // With no tracked graves the keys do nothing, so they cannot cancel or move the
            // selection.
            if (graveCount == 0)
                return;

            if (Plugin.CancelTrackingKey.Value.IsDown())
                GraveTrackingState.Cancel();

            if (Plugin.CycleNextGraveKey.Value.IsDown())
                GraveTrackingState.CycleNext(graveCount);
        }

        private void EnsureVfxInstance()
        {
            if (_vfxInstance != null)
                return;

            GameObject connectionPrefab = ResolveConnectionVfxPrefab();
            if (connectionPrefab == null)
                return;

            // The copy has no parent, which is why Update sets its world position every frame and
            // OnDestroy must remove it.
            _vfxInstance = Object.Instantiate(connectionPrefab);
        }

        public static void ResetPrefabCache()
        {
            _cachedConnectionPrefab = null;
            _resolveFailed = false;
        }

        private static GameObject ResolveConnectionVfxPrefab()
        {
            if (_cachedConnectionPrefab != null)
                return _cachedConnectionPrefab;
            // After one failed lookup this returns null on every later call without logging again.
            if (_resolveFailed)
                return null;
            if (ZNetScene.instance == null)
                return null;

            // 작업대 확장 프리팹의 StationExtension에서 연결 VFX 프리팹을 가져온다.
            GameObject sourcePrefab = ZNetScene.instance.GetPrefab(SourceStationPieceName);
            var stationExt = sourcePrefab != null ? sourcePrefab.GetComponent<StationExtension>() : null;
            if (stationExt == null || stationExt.m_connectionPrefab == null)
            {
                Plugin.Log.LogWarning($"[FindTomb] '{SourceStationPieceName}'에서 연결 VFX 프리팹을 찾지 못함.");
                _resolveFailed = true;
                return null;
            }

            _cachedConnectionPrefab = stationExt.m_connectionPrefab;
            return _cachedConnectionPrefab;
        }

        private void DestroyVfxInstance()
        {
            if (_vfxInstance != null)
            {
                Destroy(_vfxInstance);
                _vfxInstance = null;
            }
        }
    }
}
