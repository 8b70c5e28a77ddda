/*
 * RuleUtil holds the helpers shared by the tests. It builds OpenVR 3×4 poses through
 * Headset.PoseMatrix and widens them to Unity 4×4 matrices. It also calls non-public members by
 * reflection and compares numbers within a tolerance. RuleMathTests then checks VRMath's
 * conversions from tracking space to Unity, the projection built from raw tangents and the eye
 * view matrix. It also checks VRRig's private helpers for the rig pose, the HUD pitch and the
 * ground-safe HUD distance.
 */
using System;
using System.Reflection;
using Host;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace VRisingVR.Tests;

internal static class RuleUtil
{
    /// <summary>
    /// Includes non-public and static members, so private members of both kinds can be found by
    /// name.
    /// </summary>
    public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Fills the three rows of four in order, so m3, m7 and m11 hold the translation.
    /// </summary>
    public static HmdMatrix34_t Hmd(float[] a) => new()
    {
        m0 = a[0], m1 = a[1], m2 = a[2], m3 = a[3], m4 = a[4], m5 = a[5],
        m6 = a[6], m7 = a[7], m8 = a[8], m9 = a[9], m10 = a[10], m11 = a[11],
    };

    public static HmdMatrix34_t Pose(float yaw, float pitch, float x = 0, float y = 0, float z = 0) =>
        Hmd(Headset.PoseMatrix(yaw, pitch, x, y, z));

    /// <summary>
    /// Copies the same rows and sets m33 to 1, leaving the rest of the bottom row at 0, which makes
    /// an affine 4×4 matrix.
    /// </summary>
    public static Matrix4x4 M4(HmdMatrix34_t m) => new()
    {
        m00 = m.m0, m01 = m.m1, m02 = m.m2, m03 = m.m3, m10 = m.m4, m11 = m.m5, m12 = m.m6, m13 = m.m7,
        m20 = m.m8, m21 = m.m9, m22 = m.m10, m23 = m.m11, m33 = 1f,
    };

    // A private method by name (an instance's when target is given).
    public static object Invoke(object target, Type type, string name, params object[] args) =>
        type.GetMethod(name, Any).Invoke(target, args);

    public static void Near(float expected, float actual, float tolerance = 1e-3f) =>
        Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
}

public class RuleMathTests
{
    [Fact]
    public void ToUnityMirrorsZ()
    {
        // Head turned 30 degrees left and 20 up, standing at (1, 2, 3) in tracking space.
        VRMath.ToUnity(RuleUtil.Pose(30f, 20f, 1f, 2f, 3f), out var pos, out var rot);
        // Only z changes sign: (1, 2, 3) becomes (1, 2, -3).
        RuleUtil.Near(new Vector3(1f, 2f, -3f), pos);
        float c = MathF.Cos(20f * Mathf.Deg2Rad), s = MathF.Sin(20f * Mathf.Deg2Rad);
        // Left is -x in Unity too; tracking -Z forward becomes Unity +Z.
        RuleUtil.Near(new Vector3(-0.5f * c, s, 0.8660254f * c), rot * Vector3.forward);
        RuleUtil.Near(new Vector3(0.5f * s, c, -0.8660254f * s), rot * Vector3.up);
    }

    [Fact]
    public void ProjectionMapsTheRawTangentsToTheClipEdges()
    {
        // The left eye's raw tangents are saved first and restored in finally, because
        // SetProjection changes the headset that later tests share.
        Harness.Fresh();
        float l = 0, r = 0, t = 0, b = 0;
        OpenVR.System.GetProjectionRaw(EVREye.Eye_Left, ref l, ref r, ref t, ref b);
        try
        {
            Headset.SetProjection(0, -1.2f, 0.9f, -1.1f, 1.0f);
            var m = VRMath.Projection(OpenVR.System, EVREye.Eye_Left, 0.5f, 50f);
            // Right/bottom tangents at the near plane and left/top at the far plane reach the clip corners.
            RuleUtil.Near(new Vector3(1f, 1f, -1f), m.MultiplyPoint(new Vector3(0.9f * 0.5f, 1.0f * 0.5f, -0.5f)));
            RuleUtil.Near(new Vector3(-1f, -1f, 1f), m.MultiplyPoint(new Vector3(-1.2f * 50f, -1.1f * 50f, -50f)));
        }
        finally
        {
            Headset.SetProjection(0, l, r, t, b);
        }
    }

    [Fact]
    public void TrackingViewInvertsHeadTimesEyeToHead()
    {
        var head = RuleUtil.Pose(30f, -10f, 1f, 1.6f, -2f);
        var eyeToHead = RuleUtil.Pose(5f, 0f, -0.032f, 0.01f, 0.015f);
        // The product with head times eye-to-head must be the identity within 1e-4, which shows
        // that TrackingView is that product's inverse.
        var product = VRMath.TrackingView(head, eyeToHead) * (RuleUtil.M4(head) * RuleUtil.M4(eyeToHead));
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                RuleUtil.Near(i == j ? 1f : 0f, product[i, j], 1e-4f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RigTakesYawOnlyUnlessFollowingPitch(bool followPitch)
    {
        Harness.Fresh();
        Settings.FollowCameraPitch.Value = followPitch;
        Settings.BackOffset.Value = 2f;
        Settings.HeightOffset.Value = 1.5f;
        Settings.WorldScale.Value = 10f;
        // GetRig is looked up by its full signature, with the last three parameters as out values
        // that come back in args.
        var get = typeof(VRRig).GetMethod("GetRig", RuleUtil.Any, null, new[]
        {
            typeof(Vector3), typeof(Quaternion), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType(),
            typeof(float).MakeByRefType(),
        }, null);
        // The game camera faces +X (yaw 90) and looks 40 degrees down.
        var args = new object[] { new Vector3(10f, 5f, -3f), Quaternion.Euler(40f, 90f, 0f), null, null, null };
        get.Invoke(null, args);
        // Pulled back along the flat yaw, never lowered by the pitch.
        RuleUtil.Near(new Vector3(8f, 6.5f, -3f), (Vector3)args[2]);
        float c = MathF.Cos(40f * Mathf.Deg2Rad), s = MathF.Sin(40f * Mathf.Deg2Rad);
        RuleUtil.Near(followPitch ? new Vector3(c, -s, 0f) : new Vector3(1f, 0f, 0f), (Quaternion)args[3] * Vector3.forward);
        // The last out value is the scale, equal to WorldScale.
        Assert.Equal(10f, (float)args[4]);
    }

    /// <summary>
    /// A camera euler x of 30 means nose down and gives -30. An x of 350 folds to -10 and gives
    /// +10. With pitch following off, only the offset is used. When the eyes already follow, the
    /// HUD pitch is 0. A camera at 60 with offset -30 reaches -90 and is clamped to -80.
    /// </summary>
    [Theory]
    [InlineData(true, false, 30f, 0f, -30f)]     // follows the camera's nose-down pitch
    [InlineData(true, false, 350f, 0f, 10f)]     // euler above 180 folds to a signed pitch
    [InlineData(false, false, 30f, 5f, 5f)]      // not following: only the offset
    [InlineData(true, true, 30f, 0f, 0f)]        // the eyes follow the pitch already
    [InlineData(true, false, 60f, -30f, -80f)]   // clamped to 80
    public void HudPitchFollowsTheCamera(bool hudFollows, bool eyesFollow, float cameraX, float offset, float expected)
    {
        Harness.Fresh();
        Settings.HudFollowCameraPitch.Value = hudFollows;
        Settings.FollowCameraPitch.Value = eyesFollow;
        Settings.HudPitchOffset.Value = offset;
        var go = new GameObject("RuleHudPitchCamera");
        try
        {
            var camera = go.AddComponent<Camera>();
            camera.enabled = false;
            go.transform.rotation = Quaternion.Euler(cameraX, 20f, 0f);
            // The camera is disabled and passed straight to the private static HudPitch.
            RuleUtil.Near(expected, (float)RuleUtil.Invoke(null, typeof(VRRig), "HudPitch", camera));
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>
    /// The pitch of -45 aims the direction down and ahead. From 20 above the feet the full 0.59 is
    /// kept. From 1 above, the distance is pulled in to 0.2148, and at the feet' height it stops at
    /// the 0.2 floor. With the feet above the camera, or while looking up, there is no pull, but 12
    /// is still clamped to 10.
    /// </summary>
    [Theory]
    [InlineData(20f, 0f, -45f, 0.59f, 1f, 0.59f)]       // high above the feet: the full distance
    [InlineData(1f, 0f, -45f, 0.59f, 1f, 0.2148f)]      // low: pulled closer
    [InlineData(0f, 0f, -45f, 0.59f, 1f, 0.2f)]         // clamped to 0.2
    [InlineData(0f, 5f, -45f, 0.59f, 1f, 0.59f)]        // feet above the rig: no pull
    [InlineData(20f, 0f, 45f, 12f, 1f, 10f)]            // looking up: no pull; clamped to 10
    public void GroundSafeDistance(float cameraY, float feetY, float pitch, float distance, float stereo, float expected)
    {
        Harness.Fresh();
        Settings.HudDistance.Value = distance;
        Settings.StereoStrength.Value = stereo;
        float p = pitch * Mathf.Deg2Rad;
        var direction = new Vector3(0f, MathF.Sin(p), -MathF.Cos(p));   // raw tracking axes, -Z ahead
        var result = (float)RuleUtil.Invoke(Harness.Rig, typeof(VRRig), "GroundSafeDistance",
            new Vector3(3f, cameraY, 4f), Quaternion.Euler(45f, 30f, 0f), new Vector3(3f, feetY, 6f), direction);
        RuleUtil.Near(expected, result, 1e-3f);
    }
}
