/*
 * Tests the four findtomb_ console commands by typing lines through the shared Play host and
 * comparing what they print. The prefab dump filters names by keyword and stops at eighty. The
 * preview places a copy of a prefab in front of the player for five seconds. The component dump
 * lists each transform's components and reports a connection prefab if one is found. The status
 * command reports every tracked grave. Each test starts from Play.NewWorld except the cap test,
 * which adds its own prefabs and then removes them.
 */
using UnityEngine;
using Xunit;

public class CommandTests
{
    [Fact]
    public void DumpPrefabs_ListsNamesHoldingTheKeyword_CaseIgnored_ThenACount()
    {
        Play.NewWorld();
        // The keyword is typed in capitals yet matches the lower-case names, so matching ignores
        // case; the last line reports the count, 2.
        Assert.Equal("piece_workbench\npiece_workbench_ext1\n[FindTomb] 2개 발견 (keyword='workbench')\n",
            Play.Lines("findtomb_dumpprefabs WORKBENCH"));
        // With no keyword every prefab matches: the scene starts with four, and Player_tombstone
        // is listed last.
        Assert.EndsWith("Player_tombstone\n[FindTomb] 4개 발견 (keyword='')\n", Play.Lines("findtomb_dumpprefabs"));
    }

    [Fact]
    public void DumpPrefabs_StopsAtEighty()
    {
        // The 85 extra assets go after the four stock prefabs, and all of them match "extra",
        // which is more than the cap.
        for (int i = 0; i < 85; i++)
            ZNetScene.instance.m_prefabs.Add(GameObject.Asset("extra" + i));
        try
        {
            string output = Play.Lines("findtomb_dumpprefabs extra");
            // 80 names (extra0 to extra79), the cap notice and the count line make 82 non-empty
            // lines.
            Assert.Equal(82, output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.EndsWith("extra79\n[FindTomb] ...80개 이상, 더 구체적인 키워드로 다시 검색\n[FindTomb] 80개 발견 (keyword='extra')\n", output);
        }
        finally
        {
            // Index 4 skips the four stock prefabs the extras were appended after, which restores
            // the list for later tests on the shared host.
            ZNetScene.instance.m_prefabs.RemoveRange(4, 85);
        }
    }

    [Fact]
    public void PreviewVfx_ShowsACopyBeforeThePlayerForFiveSeconds()
    {
        Play.NewWorld();
        Assert.Equal("[FindTomb] 사용법: findtomb_previewvfx <prefabName>\n", Play.Lines("findtomb_previewvfx"));
        Assert.Equal("[FindTomb] 프리팹을 찾을 수 없음: nosuch\n", Play.Lines("findtomb_previewvfx nosuch"));
        // The player stands at x=3, z=4, and the copy is expected at (3, 1.5, 6): two units
        // further along z, 1.5 up, facing +z.
        Play.Lines("move 3 4", "findtomb_previewvfx piece_workbench_ext1");
        Assert.Contains("piece_workbench_ext1 at (3.00, 1.50, 6.00) facing (0.00, 0.00, 1.00)", Play.Lines("look"));
        // Six seconds is past the five-second lifetime, so the copy is gone.
        Assert.DoesNotContain("piece_workbench_ext1", Play.Lines("wait 6", "look"));
    }

    [Fact]
    public void DumpComponents_ShowsPieceNamePartsAndConnectionPrefab()
    {
        Play.NewWorld();
        Assert.Equal("[FindTomb] 이름: $piece_workbench_ext1 -> Workbench extension\n" +
                     "[FindTomb] piece_workbench_ext1: Transform, Piece, StationExtension, \n" +
                     "[FindTomb] model: Transform, \n" +
                     "[FindTomb] StationExtension 발견: m_connectionPrefab=vfx_ExtensionConnection\n",
            Play.Lines("findtomb_dumpcomponents piece_workbench_ext1"));
        Assert.EndsWith("[FindTomb] StationExtension 컴포넌트 없음\n", Play.Lines("findtomb_dumpcomponents piece_workbench"));
    }

    [Fact]
    public void Status_ListsEachGraveWithItsState_OrThatTheSceneLacksIt()
    {
        Play.NewWorld();
        Play.Lines("move 10 0", "die", "move 0 20", "die");
        // Only one of the two scene tombstones is destroyed, so status still counts two graves and
        // one of them is reported as missing from the scene.
        Object.Destroy(Object.FindObjectsOfType<TombStone>()[0].gameObject);
        string[] lines = Play.Lines("findtomb_status").Split('\n');
        Assert.Equal("[FindTomb] 추적 중인 무덤 2개", lines[0]);
        Assert.EndsWith(" - IsOwner=True, IsInUse=False, NrOfItems=3", lines[1]);
        Assert.EndsWith(" - 씬에서 TombStone을 못 찾음(로드 안 된 구역이거나 이미 파괴됨)", lines[2]);
    }
}
