/*
 * Checks where an OverlayPanel puts its overlay in the simulated headset. Each test makes a new
 * panel under one key and moves it with UpdatePlacement or PlaceAlong, using head poses from
 * RuleUtil.Pose. It then reads the overlay's 3x4 row-major transform from Headset.Overlays. In
 * that transform, indexes 3, 7 and 11 hold the position, 0, 4 and 8 the width axis, and 2, 6 and
 * 10 the normal.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace VRisingVR.Tests;

public class RuleOverlayTests
{
    private const string Key = "vrisingvr.ruletest";

    /// <summary>
    /// Single throws unless exactly one overlay carries the key, so this also checks that the panel
    /// exists.
    /// </summary>
    private static float[] Transform() => Headset.Overlays.Single(o => o.Key == Key).Transform;

    /// <summary>
    /// Destroy runs in finally, so a failed assertion still removes the overlay before the next
    /// test.
    /// </summary>
    private static void WithPanel(Action<OverlayPanel> test)
    {
        Harness.Fresh();
        var panel = new OverlayPanel(Key, "Rule test", false);
        Assert.True(panel.EnsureCreated(1f, false));
        try { test(panel); }
        finally { panel.Destroy(); }
    }

    [Fact]
    public void PlacedAheadOfTheYawOnlyGaze()
    {
        WithPanel(panel =>
        {
            // Looking 30 degrees left and 40 up: the pitch is ignored, the height offset added.
            Assert.True(panel.UpdatePlacement(false, true, RuleUtil.Pose(30f, 40f, 1f, 1.6f, 0.5f), 2f, 0.3f));
            var t = Transform();
            // Expected position: x = 1 − 2·sin 30° = 0; y = 1.6 + 0.3 offset = 1.9; z = 0.5 −
            // 2·cos 30°. That is 2 m along the flat heading.
            RuleUtil.Near(new Vector3(0f, 1.9f, 0.5f - 2f * 0.8660254f), new Vector3(t[3], t[7], t[11]));
            // (sin 30°, 0, cos 30°) has no y part, so the panel stays upright even though the head
            // is pitched up.
            RuleUtil.Near(new Vector3(0.5f, 0f, 0.8660254f), new Vector3(t[2], t[6], t[10]));   // faces back
            RuleUtil.Near(new Vector3(0.8660254f, 0f, -0.5f), new Vector3(t[0], t[4], t[8]));   // width level
        });
    }

    [Theory]
    [InlineData(1f, -1f, 0f, 0.70710677f, -0.70710677f, 0f)]   // pitch from the elevation, yaw from the flat heading
    [InlineData(0f, -1f, 0f, 0f, -1f, 0f)]                      // straight down: no heading, -Z assumed
    public void PlaceAlongTheRay(float dx, float dy, float dz, float cx, float cy, float cz)
    {
        WithPanel(panel =>
        {
            panel.PlaceAlong(new Vector3(1f, 2f, 3f), new Vector3(dx, dy, dz), 2f);
            var t = Transform();
            // First case: (1, −1, 0) normalises to (0.707, −0.707, 0), so the panel sits at (1 +
            // 1.414, 2 − 1.414, 3). Second case: it sits at (1, 0, 3).
            RuleUtil.Near(new Vector3(1f + 2f * cx, 2f + 2f * cy, 3f + 2f * cz), new Vector3(t[3], t[7], t[11]));
            RuleUtil.Near(new Vector3(-cx, -cy, -cz), new Vector3(t[2], t[6], t[10]));          // normal back at the origin
            // t[4] is the width axis's y component, so even a steep ray leaves no roll.
            Assert.Equal(0f, t[4]);                                                             // width stays level
            // Expected pitch is −45° for the first case and −90° for straight down.
            RuleUtil.Near(Mathf.Asin(dy / new Vector3(dx, dy, dz).magnitude) * Mathf.Rad2Deg, panel.PlacedPitch);
        });
    }

    [Theory]
    [InlineData(40f, 0f, 0f, 200, false)]   // within 45 degrees: stays
    [InlineData(90f, 0f, 0f, 67, false)]    // looked away for less than 0.75 s
    [InlineData(90f, 0f, 0f, 68, true)]     // ... and for 0.75 s: in front of the new gaze
    [InlineData(0f, 0f, 1.5f, 68, true)]    // straight ahead but 1.5 m farther than asked
    [InlineData(90f, 85f, 0f, 200, false)]  // near-vertical gaze: frozen
    public void FollowsTheGazeAfterLookingAway(float yaw, float pitch, float back, int calls, bool moved)
    {
        WithPanel(panel =>
        {
            // This first call sets the reference placement straight ahead at yaw 0.
            panel.UpdatePlacement(true, true, RuleUtil.Pose(0f, 0f, 0f, 1.6f, 0f), 2f, 0f);
            var before = Transform();
            var head = RuleUtil.Pose(yaw, pitch, 0f, 1.6f, back);
            // The case comments fix the boundary: 67 calls fall short of 0.75 s, and 68 reach it.
            for (int i = 0; i < calls; i++) panel.UpdatePlacement(true, true, head, 2f, 0f);
            var after = Transform();
            // Assert.Equal on arrays compares every element, so "stays" means the transform is
            // exactly unchanged.
            if (!moved) Assert.Equal(before, after);
            else
            {
                float a = yaw * Mathf.Deg2Rad;
                // With yaw 0 and back 1.5 this is (0, 1.6, −0.5): 2 m ahead of the moved head.
                RuleUtil.Near(new Vector3(-2f * MathF.Sin(a), 1.6f, back - 2f * MathF.Cos(a)), new Vector3(after[3], after[7], after[11]));
            }
        });
    }

    [Fact]
    public void AGlanceBackRestartsTheDelay()
    {
        WithPanel(panel =>
        {
            var ahead = RuleUtil.Pose(0f, 0f, 0f, 1.6f, 0f);
            var away = RuleUtil.Pose(-90f, 0f, 0f, 1.6f, 0f);
            panel.UpdatePlacement(true, true, ahead, 2f, 0f);
            var before = Transform();
            // 60 calls alone stay under the 68 needed to move, but 120 would pass it. This shows
            // the glance ahead resets the timer.
            for (int i = 0; i < 60; i++) panel.UpdatePlacement(true, true, away, 2f, 0f);
            panel.UpdatePlacement(true, true, ahead, 2f, 0f);
            for (int i = 0; i < 60; i++) panel.UpdatePlacement(true, true, away, 2f, 0f);
            Assert.Equal(before, Transform());
        });
    }
}
