/*
 * Adds four developer console commands for checking what the tracker relies on. They search prefab
 * names, spawn a prefab in front of the local player for five seconds, list a prefab's components
 * per transform, and report each tracked grave against a live TombStone found by ZDO id. Each
 * command writes only to the calling terminal context. It returns silently if that context, the
 * scene or the player it needs is absent. Plugin.Awake calls Register once, and only when the mod
 * is enabled.
 */
using UnityEngine;

namespace FindTomb
{
    /// <summary>
    /// 프리팹, 컴포넌트, 무덤 추적 상태를 조사하기 위한 디버그 콘솔 명령어.
    /// </summary>
    public static class DebugCommands
    {
        /// <summary>
        /// Limit on names printed by findtomb_dumpprefabs; the note printed at the limit has the
        /// number 80 written into its text.
        /// </summary>
        private const int DumpMaxResults = 80;

        /// <summary>
        /// The ConsoleCommand objects are built with inline handlers and are not kept here; args[1]
        /// is the first user argument, so each command checks Length against 2.
        /// </summary>
        public static void Register()
        {
            new Terminal.ConsoleCommand("findtomb_dumpprefabs", "[keyword] - FindTomb: ZNetScene 프리팹 중 이름에 keyword가 포함된 항목을 나열", (args) =>
            {
                var context = args.Context;
                if (context == null || ZNetScene.instance == null)
                    return;

                // The keyword and each prefab name are both lowered before Contains, so the match
                // ignores case. With no argument the keyword is empty and every non-null prefab
                // matches.
                string keyword = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                int count = 0;
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                        continue;
                    string name = prefab.name;
                    if (keyword.Length > 0 && !name.ToLowerInvariant().Contains(keyword))
                        continue;
                    context.AddString(name);
                    count++;
                    // Stops at the 80th match, so the closing summary then reports 80 even if more
                    // prefabs would have matched.
                    if (count >= DumpMaxResults)
                    {
                        context.AddString("[FindTomb] ...80개 이상, 더 구체적인 키워드로 다시 검색");
                        break;
                    }
                }
                context.AddString($"[FindTomb] {count}개 발견 (keyword='{keyword}')");
            });

            new Terminal.ConsoleCommand("findtomb_previewvfx", "[prefabName] - FindTomb: 지정한 프리팹을 플레이어 앞에 5초간 생성해 미리보기", (args) =>
            {
                var context = args.Context;
                Player player = Player.m_localPlayer;
                if (context == null || player == null || ZNetScene.instance == null)
                    return;
                if (args.Length < 2)
                {
                    context.AddString("[FindTomb] 사용법: findtomb_previewvfx <prefabName>");
                    return;
                }

                string prefabName = args[1];
                // GetPrefab needs the exact prefab name, unlike the substring search in
                // findtomb_dumpprefabs.
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    context.AddString($"[FindTomb] 프리팹을 찾을 수 없음: {prefabName}");
                    return;
                }

                // Two units ahead of the player and 1.5 up, turned to face the player's forward
                // direction.
                Vector3 pos = player.transform.position + player.transform.forward * 2f + Vector3.up * 1.5f;
                GameObject instance = Object.Instantiate(prefab, pos, Quaternion.LookRotation(player.transform.forward));
                // Each spawned copy is destroyed five seconds later.
                Object.Destroy(instance, 5f);
                context.AddString($"[FindTomb] 미리보기 생성: {prefabName}");
            });

            new Terminal.ConsoleCommand("findtomb_dumpcomponents", "[prefabName] - FindTomb: 지정한 프리팹의 루트+자식 컴포넌트 목록을 출력", (args) =>
            {
                var context = args.Context;
                if (context == null || ZNetScene.instance == null)
                    return;
                if (args.Length < 2)
                {
                    context.AddString("[FindTomb] 사용법: findtomb_dumpcomponents <prefabName>");
                    return;
                }

                string prefabName = args[1];
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    context.AddString($"[FindTomb] 프리팹을 찾을 수 없음: {prefabName}");
                    return;
                }

                // UI 표시명 키 존재 여부 조사용: Piece.m_name을 Localization으로 변환해 보여준다.
                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    context.AddString($"[FindTomb] 이름: {piece.m_name} -> {Localization.instance.Localize(piece.m_name)}");
                }

                // Passing true includes inactive children, and the root itself is among the
                // returned transforms, so every object in the prefab gets a line.
                foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    var comps = t.GetComponents<Component>();
                    string names = string.Empty;
                    foreach (var c in comps)
                    {
                        // Null entries, such as components whose script is missing, are skipped;
                        // each listed type name keeps a trailing comma and space.
                        if (c != null)
                            names += c.GetType().Name + ", ";
                    }
                    context.AddString($"[FindTomb] {t.name}: {names}");
                }

                // 연결 VFX 프리팹(m_connectionPrefab) 확인
                var stationExt = prefab.GetComponentInChildren<StationExtension>(true);
                if (stationExt != null)
                {
                    string connPrefabName = stationExt.m_connectionPrefab != null ? stationExt.m_connectionPrefab.name : "null";
                    context.AddString($"[FindTomb] StationExtension 발견: m_connectionPrefab={connPrefabName}");
                }
                else
                {
                    context.AddString($"[FindTomb] StationExtension 컴포넌트 없음");
                }
            });

            new Terminal.ConsoleCommand("findtomb_status", "FindTomb: 추적 중인 무덤 목록과 각 TombStone의 소유권/컨테이너 상태를 출력", (args) =>
            {
                var context = args.Context;
                if (context == null)
                    return;

                // Every TombStone in the loaded scene is scanned for each tracked record, so the
                // cost grows with tracked graves times loaded stones.
                var graves = TombTrackerManager.Current;
                context.AddString($"[FindTomb] 추적 중인 무덤 {graves.Count}개");

                var stones = Object.FindObjectsOfType<TombStone>();
                for (int i = 0; i < graves.Count; i++)
                {
                    var record = graves[i];
                    TombStone found = null;
                    foreach (var stone in stones)
                    {
                        // A stone matches only if its network view is valid and its ZDO uid equals
                        // the record's id.
                        if (stone.m_nview != null && stone.m_nview.IsValid() &&
                            stone.m_nview.GetZDO().m_uid == record.ZdoId)
                        {
                            found = stone;
                            break;
                        }
                    }

                    if (found == null)
                    {
                        context.AddString($"[FindTomb] [{i}] {record.ZdoId} - 씬에서 TombStone을 못 찾음(로드 안 된 구역이거나 이미 파괴됨)");
                        continue;
                    }

                    bool isOwner = found.m_nview.IsOwner();
                    bool isInUse = found.m_container != null && found.m_container.IsInUse();
                    // -1 marks a stone without a container, distinct from a real count of zero.
                    int itemCount = found.m_container != null ? found.m_container.GetInventory().NrOfItems() : -1;
                    context.AddString($"[FindTomb] [{i}] {record.ZdoId} - IsOwner={isOwner}, IsInUse={isInUse}, NrOfItems={itemCount}");
                }
            });
        }
    }
}
