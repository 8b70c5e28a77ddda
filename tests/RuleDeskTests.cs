/*
 * Checks when the desk window shows in each DeskWindowMode, and how it is dragged with the mouse
 * and saved. Each test starts from Harness.Fresh. Standalone windows are built with the mode
 * already set and driven one frame at a time through Show, which varies only the head's pitch
 * against a fixed level pose. Every test that builds its own window destroys it in a finally
 * block. The drag test instead drives the running rig with simulated cursor, key and wheel input
 * and reads the saved settings.
 */
using System;
using Host;
using Valve.VR;
using Xunit;

namespace VRisingVR.Tests;

public class RuleDeskTests
{
    /// <summary>
    /// The reference pose passed beside the head pose on every frame. It has no yaw or pitch and
    /// sits at the same 1.2 height as the heads Show builds, so the two poses differ only by pitch.
    /// </summary>
    private static readonly HmdMatrix34_t Level = RuleUtil.Pose(0f, 0f, 0f, 1.2f, 0f);

    private static DeskWindow NewDesk(DeskWindowMode mode)
    {
        // Fresh comes first and the window is built last, so the new window sees the mode chosen
        // here.
        Harness.Fresh();
        Settings.DeskMode.Value = mode;
        return new DeskWindow();
    }

    // One frame of the window with the head looking pitchDown degrees below level.
    private static bool Show(DeskWindow desk, float pitchDown = 0f, bool key = false, bool move = false, bool panel = false)
    {
        // Pose takes pitch as positive upward, as the math tests show with a head turned 20 up, so
        // the value is negated to tip the head down.
        desk.Update(true, RuleUtil.Pose(0f, -pitchDown, 0f, 1.2f, 0f), Level, key, move, panel, true);
        return desk.Visible;
    }

    /// <summary>
    /// The message after the last press is compared. Hold returns no message at all, and Off names
    /// the setting that turns the window on. LookDown needs a second press before it reports being
    /// on in look-down mode. One press turns Toggle on and turns Always off.
    /// </summary>
    [Theory]
    [InlineData((int)DeskWindowMode.Hold, 1, null)]
    [InlineData((int)DeskWindowMode.Off, 1, "Desk window is off (DeskWindow.Mode in the settings)")]
    [InlineData((int)DeskWindowMode.Toggle, 1, "Desk window on")]
    [InlineData((int)DeskWindowMode.LookDown, 2, "Desk window on (look down)")]
    [InlineData((int)DeskWindowMode.Always, 1, "Desk window off")]
    public void KeyPressMessages(int mode, int presses, string message)
    {
        var desk = NewDesk((DeskWindowMode)mode);
        string said = null;
        for (int i = 0; i < presses; i++) said = desk.OnKeyPressed();
        Assert.Equal(message, said);
    }

    /// <summary>
    /// Each row gives the mode, key presses, pitch, the held key, move and panel inputs, and the
    /// expected Visible and HeldOpen. LookDown shows at 60 degrees with no press, and one press
    /// hides it even while looking down. Hold and the move key both show the window and report it
    /// held open. The settings panel shows it without holding it. Off stays hidden with every input
    /// active.
    /// </summary>
    [Theory]
    [InlineData((int)DeskWindowMode.Hold, 0, 0f, true, false, false, true, true)]
    [InlineData((int)DeskWindowMode.Toggle, 1, 0f, false, false, false, true, false)]
    [InlineData((int)DeskWindowMode.LookDown, 0, 60f, false, false, false, true, false)]
    [InlineData((int)DeskWindowMode.LookDown, 1, 60f, false, false, false, false, false)]
    [InlineData((int)DeskWindowMode.Always, 0, 0f, false, false, false, true, false)]
    [InlineData((int)DeskWindowMode.Toggle, 0, 0f, false, true, false, true, true)]     // the move key shows it
    [InlineData((int)DeskWindowMode.Toggle, 0, 0f, false, false, true, true, false)]    // so does the settings panel
    [InlineData((int)DeskWindowMode.Off, 0, 60f, true, true, true, false, false)]
    public void ModesDecideWhenItShows(int mode, int presses, float pitch, bool key, bool move, bool panel,
                                       bool visible, bool heldOpen)
    {
        var desk = NewDesk((DeskWindowMode)mode);
        try
        {
            Show(desk);                           // the rig updates it every frame before any key press
            for (int i = 0; i < presses; i++) desk.OnKeyPressed();
            // The second frame carries the pitch and the inputs under test.
            Assert.Equal(visible, Show(desk, pitch, key, move, panel));
            Assert.Equal(heldOpen, desk.HeldOpen);
        }
        finally { desk.Destroy(); }
    }

    /// <summary>
    /// Toggle is latched on by one press. Switching to Hold hides it because no key is held.
    /// Switching back to Toggle leaves it hidden, so the latch does not survive a mode change.
    /// </summary>
    [Fact]
    public void AModeChangeDropsTheLatch()
    {
        var desk = NewDesk(DeskWindowMode.Toggle);
        try
        {
            Show(desk);
            desk.OnKeyPressed();
            Assert.True(Show(desk));
            Settings.DeskMode.Value = DeskWindowMode.Hold;
            Assert.False(Show(desk));
            Settings.DeskMode.Value = DeskWindowMode.Toggle;
            Assert.False(Show(desk));
        }
        finally { desk.Destroy(); }
    }

    /// <summary>
    /// The angle is set to 50. The window opens just past 50 and stays open down to 46.1. It closes
    /// at 45.9 and does not reopen at 49.9, because the head must pass 50 again.
    /// </summary>
    [Fact]
    public void LookDownOpensAtTheAngleAndClosesFourDegreesAbove()
    {
        var desk = NewDesk(DeskWindowMode.LookDown);
        Settings.DeskLookDownAngle.Value = 50f;
        try
        {
            Assert.False(Show(desk, 49.9f));
            Assert.True(Show(desk, 50.05f));
            Assert.True(Show(desk, 46.1f));
            Assert.False(Show(desk, 45.9f));
            Assert.False(Show(desk, 49.9f));
        }
        finally { desk.Destroy(); }
    }

    /// <summary>
    /// Speed is millimetres per pixel, and the placement starts at 0.45 forward. At 0.3, a move of
    /// 100 px up and 100 px right adds 0.03 m to each axis. A 301 px jump only moves the reference,
    /// so just the later 10 px counts, giving 0.003 m. At 2 mm, two moves of -300 px would reach
    /// -1.2 but are held at -1, and the next 300 px gives -0.4. 38 notches reach 190 degrees, which
    /// wraps to -170.
    /// </summary>
    [Theory]
    [InlineData(0.3f, new[] { 100 }, new[] { -100 }, 0, 0.48f, 0.03f, 0f)]             // 0.3 mm a pixel; mouse up is forward
    [InlineData(0.3f, new[] { 301, 10 }, new[] { 0, 0 }, 0, 0.45f, 0.003f, 0f)]        // a jump only moves the reference
    [InlineData(2f, new[] { -300, -300, 300 }, new[] { 0, 0, 0 }, 0, 0.45f, -0.4f, 0f)] // held at -1 m while dragged
    [InlineData(0.3f, new int[0], new int[0], 38, 0.45f, 0f, -170f)]                   // 190 degrees wraps
    public void MovedWithTheMouseAndSavedOnRelease(float speed, int[] dx, int[] dy, int notches,
                                                   float forward, float right, float yaw)
    {
        Harness.Fresh();
        Settings.DeskMoveSpeed.Value = speed;
        try
        {
            // The cursor starts at 960,540, and x and y accumulate, so each row entry is a step
            // from the previous position.
            int x = 960, y = 540;
            Desktop.SetCursor(x, y);
            Desktop.KeyDown("G");
            Harness.Frames(1);
            for (int i = 0; i < dx.Length; i++)
            {
                Desktop.SetCursor(x += dx[i], y += dy[i]);
                Harness.Frames(1);
            }
            Engine.Wheel(notches);
            Harness.Frames(1);
            // While G is still held, the settings keep the starting placement; nothing is written
            // until the key is released.
            Assert.Equal((0.45f, 0f, 0f), (Settings.DeskForward.Value, Settings.DeskRight.Value, Settings.DeskYaw.Value));
            Desktop.KeyUp("G");
            Harness.Frames(1);
            RuleUtil.Near(forward, Settings.DeskForward.Value, 1e-4f);
            RuleUtil.Near(right, Settings.DeskRight.Value, 1e-4f);
            RuleUtil.Near(yaw, Settings.DeskYaw.Value, 1e-3f);
            Assert.True(Harness.Logged("Desk window moved to"));
        }
        finally
        {
            Desktop.Reset();
            Harness.Field<DeskWindow>(Harness.Rig, "_desk").ForgetPlacement();   // back to following the recenter
        }
    }
}
