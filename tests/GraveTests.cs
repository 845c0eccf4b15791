/*
 * Tests the grave list in TombTrackerManager.Current. Deaths are added newest first, capped by
 * MaxTrackedGraves kept within 1 to 5, and saved per world in the player's custom data as
 * ';'-separated entries, then loaded again once the player is present. Also tests how death pins
 * are kept up: each is linked to a grave, coloured from TombTier.Colors by list position, labelled
 * in death order, made again after it disappears, and left alone when ShowMinimapPins is off.
 * Tests that change settings put them back in finally, because every test shares one host.
 */
using System.Linq;
using FindTomb;
using UnityEngine;
using Xunit;

public class GraveTests
{
    private static string SaveKey(long world) => "FindTomb.W" + world;

    [Fact]
    public void Deaths_AreTrackedNewestFirst_SavedAndLoadedForEachWorld()
    {
        Play.NewWorld();
        Play.Lines("move 10 0", "die", "move 0 20", "die");
        // The death at (0,20) is newer, so z=20 comes before the earlier grave's z=0.
        Assert.Equal(new[] { 20f, 0f }, TombTrackerManager.Current.Select(r => r.Position.z));
        Assert.Equal(2, Player.m_localPlayer.m_customData[SaveKey(Play.World)].Split(';').Length);

        Play.Lines($"world {Play.World + 1000}");
        Assert.Empty(TombTrackerManager.Current);
        // Back in the world before the player has spawned: the list loads once the player is there.
        Player player = Player.m_localPlayer;
        // Clearing the local player before the switch simulates arriving in a world before
        // spawning; SetLocalPlayer afterwards is what brings the saved list back.
        Player.m_localPlayer = null;
        Play.Lines($"world {Play.World}", "wait 3");
        player.SetLocalPlayer();
        Assert.Equal(new[] { 20f, 0f }, TombTrackerManager.Current.Select(r => r.Position.z));
    }

    [Fact]
    public void Cap_FollowsMaxTrackedGraves_WithinOneToFive()
    {
        try
        {
            Play.NewWorld();
            Plugin.MaxTrackedGraves.Value = 2;
            // With a cap of 2, three deaths leave x=3 and x=2, and the oldest, x=1, is dropped.
            Play.Lines("move 1 0", "die", "move 2 0", "die", "move 3 0", "die");
            Assert.Equal(new[] { 3f, 2f }, TombTrackerManager.Current.Select(r => r.Position.x));

            Plugin.MaxTrackedGraves.Value = 9;
            // A setting of 9 is held to 5, so seven deaths in this world leave five graves.
            Play.Lines("move 4 0", "die", "move 5 0", "die", "move 6 0", "die", "move 7 0", "die");
            Assert.Equal(5, TombTrackerManager.Current.Count);
        }
        finally
        {
            Plugin.MaxTrackedGraves.Value = 5;
        }
    }

    [Fact]
    public void Load_SkipsBrokenEntries_AndKeepsTheNewestWithinTheCap()
    {
        try
        {
            Plugin.MaxTrackedGraves.Value = 2;
            Play.NewWorld();
            Player.m_localPlayer.m_customData[SaveKey(Play.World + 1)] =
                "7:1,1.5,0,2,10;broken;7:x,1,0,1,1;7:2,3,0,4;7:3,5,0,6,30;7:4,7,0,8,40";
            Play.Lines($"world {++Play.World}");
            Assert.Equal(new[] { new ZDOID(7, 1), new ZDOID(7, 3) }, TombTrackerManager.Current.Select(r => r.ZdoId));
            // The second to fourth numbers of the entry, 1.5, 0 and 2, become the position.
            Assert.Equal(new Vector3(1.5f, 0f, 2f), TombTrackerManager.Current[0].Position);
        }
        finally
        {
            Plugin.MaxTrackedGraves.Value = 5;
        }
    }

    [Fact]
    public void EmptiedGrave_LeavesTheList_AndTheGameRemovesIt()
    {
        Play.NewWorld();
        // Looting at (10,0) empties the older grave; within two seconds it has left the list and
        // its tombstone is gone from the scene.
        Play.Lines("move 10 0", "die", "move 0 20", "die", "move 10 0", "loot", "wait 2");
        Assert.Equal(new[] { 20f }, TombTrackerManager.Current.Select(r => r.Position.z));
        Assert.Single(Object.FindObjectsOfType<TombStone>());
    }

    [Fact]
    public void DeathPin_IsLinked_AndRemadeEightSecondsAfterItIsGone()
    {
        Play.NewWorld();
        Play.Lines("move 10 0", "die", "wait 1");
        Assert.Equal(TombTier.Colors[0], Minimap.instance.m_pins.Single().m_iconElement.color);

        // The pin is still absent after eight seconds and is back by ten, at the grave's x=10 and
        // with the same colour.
        Play.Lines("unpin", "wait 8");
        Assert.Empty(Minimap.instance.m_pins);
        Play.Lines("wait 2");
        Minimap.PinData pin = Minimap.instance.m_pins.Single();
        Assert.Equal((Minimap.PinType.Death, 10f), (pin.m_type, pin.m_pos.x));
        Assert.Equal(TombTier.Colors[0], pin.m_iconElement.color);

        // A newer grave at the same place whose pin is gone too gets a pin of its own.
        Play.Lines("unpin", "wait 3", "move 10 0", "die", "unpin", "wait 14");
        // The older grave's pin is made again first and now takes Colors[1], since it is second in
        // the list; the newer grave at the same spot gets its own pin in Colors[0].
        Assert.Equal(new[] { TombTier.Colors[1], TombTier.Colors[0] }, Minimap.instance.m_pins.Select(p => p.m_iconElement.color));
    }

    [Fact]
    public void GraveGoneFromTheWorld_LeavesTheListInsteadOfGettingAPin()
    {
        Play.NewWorld();
        // A saved grave whose id matches no object in the new world.
        Player.m_localPlayer.m_customData[SaveKey(Play.World + 1)] = "7:1,10,0,0,10";
        Play.Lines($"world {++Play.World}");
        Assert.Single(TombTrackerManager.Current);
        // Within twelve seconds the grave is dropped from the list, and no pin is made for it.
        Play.Lines("wait 12");
        Assert.Empty(TombTrackerManager.Current);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void Pins_AreColouredByListPosition_AndNumberedInDeathOrder()
    {
        Play.NewWorld();
        string look = Play.Lines("move 10 0", "die", "move 20 0", "die", "move 30 0", "die", "wait 1", "look");
        // Labels count from the oldest death, starting at 1, while colours follow list position,
        // where the newest is index 0.
        Assert.Contains("pin Death at (10.00, 0.00, 0.00) icon RGBA(1.000, 0.584, 0.000, 1.000) label 1", look);
        Assert.Contains("pin Death at (20.00, 0.00, 0.00) icon RGBA(1.000, 0.498, 0.769, 1.000) label 2", look);
        Assert.Contains("pin Death at (30.00, 0.00, 0.00) icon RGBA(1.000, 0.231, 0.188, 1.000) label 3", look);
    }

    [Fact]
    public void Pins_AreLeftAlone_WithShowMinimapPinsOff()
    {
        try
        {
            Play.NewWorld();
            Plugin.ShowMinimapPins.Value = false;
            string look = Play.Lines("move 10 0", "die", "wait 1", "look", "unpin", "wait 12");
            // The game's default pin stays white with no label, and once it is removed it is not
            // made again.
            Assert.Contains("pin Death at (10.00, 0.00, 0.00) icon RGBA(1.000, 1.000, 1.000, 1.000) label none", look);
            Assert.Empty(Minimap.instance.m_pins);
        }
        finally
        {
            Plugin.ShowMinimapPins.Value = true;
        }
    }
}
