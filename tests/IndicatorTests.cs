/*
 * Tests the direction indicator, the scene root named vfx_ExtensionConnection that Play.Indicator
 * looks up, and GraveTrackingState, which chooses the grave it points at. By default it points
 * flat toward the oldest tracked grave, and its z scale is the distance divided by five, held
 * between 1 and 8. Hotkeys cycle to newer graves or cancel the indicator until the next death. The
 * last test calls the state's static methods directly, with no world.
 */
using FindTomb;
using UnityEngine;
using Xunit;

public class IndicatorTests
{
    [Fact]
    public void Indicator_PointsFlatAtTheOldestGrave_ItsLengthDistanceOverFive()
    {
        Play.NewWorld();
        // The oldest grave is at x=20 and the player is back at the origin, so the indicator faces
        // +x with length 20/5 = 4.
        Play.Lines("move 20 0", "die", "move 0 20", "die", "move 0 0", "wait 1");
        Transform vfx = Play.Indicator().transform;
        Assert.Equal(new Vector3(0f, 1.7f, 0.3f), vfx.position);
        Assert.Equal(1f, vfx.forward.x, 0.001f);
        Assert.Equal(0f, vfx.forward.y);
        Assert.Equal(4f, vfx.localScale.z, 0.01f);
    }

    [Fact]
    public void IndicatorLength_IsClampedWithinOneToEight()
    {
        Play.NewWorld();
        Play.Lines("move 20 0", "die", "move 0 -100", "wait 1");
        // From (0,-100) the grave is about 102 units away; 102/5 is about 20.4, which is held to
        // 8.
        Assert.Equal(8f, Play.Indicator().transform.localScale.z);
        Play.Lines("move 18 0", "wait 1");
        // From (18,0) the distance is 2; 2/5 = 0.4, which is raised to 1.
        Assert.Equal(1f, Play.Indicator().transform.localScale.z);
    }

    [Fact]
    public void Indicator_IsHidden_WithNoGraves_OrWithShowDirectionVFXOrEnabledOff()
    {
        Play.NewWorld();
        Play.Lines("wait 1");
        Assert.Null(Play.Indicator());
        Play.Lines("move 20 0", "die");
        // Turning each setting off hides the indicator within a second, and turning it back on
        // brings it back.
        foreach (var setting in new[] { Plugin.ShowDirectionVFX, Plugin.ModEnabled })
        {
            setting.Value = false;
            Play.Lines("wait 1");
            Assert.Null(Play.Indicator());
            setting.Value = true;
            Play.Lines("wait 1");
            Assert.NotNull(Play.Indicator());
        }
    }

    [Fact]
    public void Hotkeys_CancelUntilTheNextDeath_AndCycleToTheNextNewerGrave()
    {
        Play.NewWorld();
        Play.Lines("move 20 0", "die", "move 0 20", "die", "press Period LeftControl", "wait 1");
        // One Ctrl+Period moves from the oldest grave to the next newer one at (0,20), so the
        // indicator faces +z.
        Assert.True(Play.Indicator().transform.forward.z > 0.99f);
        Play.Lines("press Period LeftControl", "wait 1");
        // A second press wraps past the newest grave back to the oldest, at x=20.
        Assert.True(Play.Indicator().transform.forward.x > 0.99f);

        Play.Lines("press X LeftControl", "wait 1");
        Assert.Null(Play.Indicator());
        Play.Lines("die", "wait 1");
        Assert.NotNull(Play.Indicator());
    }

    [Fact]
    public void TrackingState_WrapsCycles_FallsBackAfterTheListShrinks_AndLiftsCancels()
    {
        GraveTrackingState.ResetOnNewDeath();
        // With no cycling, the result is the last index, 2, which is the oldest grave in a
        // newest-first list of three.
        Assert.Equal(2, GraveTrackingState.ResolveIndex(3));
        GraveTrackingState.CycleNext(3);
        GraveTrackingState.CycleNext(3);
        GraveTrackingState.CycleNext(3);
        // Three cycles step 2→1→0 and then wrap back to 2; once the list shrinks to two, the same
        // state resolves to 1, the new last index.
        Assert.Equal(2, GraveTrackingState.ResolveIndex(3));
        Assert.Equal(1, GraveTrackingState.ResolveIndex(2));

        GraveTrackingState.Cancel();
        // Cycling also lifts a cancel, just as a new death does.
        GraveTrackingState.CycleNext(3);
        Assert.False(GraveTrackingState.IsCancelled);
        GraveTrackingState.Cancel();
        GraveTrackingState.ResetOnNewDeath();
        Assert.False(GraveTrackingState.IsCancelled);
    }
}
