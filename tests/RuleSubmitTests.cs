/*
 * Checks SubmitBridge, which queues compositor work (eye submits, overlay textures, shutdown) as
 * render-thread events. Engine.FlushPluginEvents runs those events, and their effects are read
 * from the simulated Headset state. The tests cover event order, error counting and one-time
 * reporting, pairing of poses with waits, and failures at start-up. SubmitBridge error state is
 * reset in finally so it does not reach the next test.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine.Rendering;
using Valve.VR;
using Xunit;

namespace VRisingVR.Tests;

public class RuleSubmitTests
{
    /// <summary>
    /// Index 0 is submitted as the left eye and index 1 as the right.
    /// </summary>
    private static IntPtr[] EyeTextures() => Harness.Field<IntPtr[]>(Harness.Rig, "_nativeTextures");

    /// <summary>
    /// Flushing right after queueing means the submit has run by the time this returns.
    /// </summary>
    private static void Submit(IntPtr left, IntPtr right, HmdMatrix34_t pose)
    {
        SubmitBridge.QueueSubmit(left, right, pose);
        Engine.FlushPluginEvents();
    }

    [Fact]
    public void RenderThreadWorkRunsInQueueOrder()
    {
        Harness.Fresh();
        var tex = EyeTextures();
        var pose = RuleUtil.Pose(10f, -5f, 0.1f, 1.5f, 0.2f);
        var screen = Headset.Overlays.Single(o => o.Key == "vrisingvr.screen").Handle;
        var before = Headset.State;
        try
        {
            SubmitBridge.QueueSubmit(tex[0], tex[1], pose);
            SubmitBridge.QueueOverlayTexture(screen, tex[1]);
            // Both textures target the same overlay; the later one, tex[0], must win.
            SubmitBridge.QueueOverlayTexture(screen, tex[0]);
            Assert.Equal(before.LeftSubmits, Headset.State.LeftSubmits);      // nothing until the render thread runs
            Engine.FlushPluginEvents();
            var after = Headset.State;
            Assert.Equal((before.LeftSubmits + 1, before.RightSubmits + 1), (after.LeftSubmits, after.RightSubmits));
            Assert.Equal((tex[0], tex[1]), (after.LeftTexture, after.RightTexture));
            // The submitted pose must reach the compositor unchanged, compared against the matrix
            // built from the same numbers.
            Assert.Equal(Headset.PoseMatrix(10f, -5f, 0.1f, 1.5f, 0.2f), after.RightPose);
            Assert.Equal(tex[0], Headset.Overlays.Single(o => o.Handle == screen).Texture);

            // The shutdown waits for the submit queued before it; one queued after it finds no compositor.
            SubmitBridge.QueueSubmit(tex[0], tex[1], pose);
            SubmitBridge.QueueShutdown();
            SubmitBridge.QueueSubmit(tex[0], tex[1], pose);
            // The shutdown is only queued, so the session is still up before the flush.
            Assert.True(Headset.State.Initialized);
            Engine.FlushPluginEvents();
            var last = Headset.State;
            // Only the first of the two submits is counted.
            Assert.Equal((after.LeftSubmits + 1, after.Shutdowns + 1), (last.LeftSubmits, last.Shutdowns));
            Assert.False(last.Initialized);
        }
        finally
        {
            Harness.Press("F8");   // the rig stops, then starts a new session
            Harness.Frames(1);     // a frame sees the key up
            Harness.Press("F8");
            // Clears whatever error state the session ending left behind.
            SubmitBridge.ResetErrorState();
        }
        // The second F8 must have started a new session.
        Assert.True(Headset.State.Initialized);
    }

    [Fact]
    public void ErrorsCountEachTimeButReportOnce()
    {
        Harness.Fresh();
        var tex = EyeTextures();
        var pose = RuleUtil.Pose(0f, 0f);
        SubmitBridge.ResetErrorState();
        try
        {
            // A zero left texture gives one error and one message.
            Submit(IntPtr.Zero, tex[1], pose);
            Assert.Equal(1, SubmitBridge.TakeSubmitErrorCount());
            Assert.Equal("Compositor.Submit(Eye_Left) returned InvalidTexture", SubmitBridge.TakePendingError());
            // Both eyes fail, so two errors are counted. No message comes back because one was
            // already reported since the last reset.
            Submit(IntPtr.Zero, IntPtr.Zero, pose);
            Assert.Equal(2, SubmitBridge.TakeSubmitErrorCount());
            Assert.Null(SubmitBridge.TakePendingError());
            Submit(tex[0], tex[1], pose);
            // The count starts again after each take, and a good submit adds nothing.
            Assert.Equal(0, SubmitBridge.TakeSubmitErrorCount());
            // Resetting re-arms reporting, so the right-eye failure produces a new message.
            SubmitBridge.ResetErrorState();
            Submit(tex[0], IntPtr.Zero, pose);
            Assert.Equal("Compositor.Submit(Eye_Right) returned InvalidTexture", SubmitBridge.TakePendingError());
        }
        finally { SubmitBridge.ResetErrorState(); }
    }

    [Fact]
    public void PosesArePairedWithTheWaits()
    {
        Harness.Fresh();
        var tex = EyeTextures();
        var first = RuleUtil.Pose(0f, 0f);          // where Fresh put the head
        SubmitBridge.ResetErrorState();
        // This call discards stats left by earlier tests.
        SubmitBridge.TakePairingStats();
        try
        {
            Submit(tex[0], tex[1], first);           // nothing to compare with yet
            Assert.Equal((0, 0, 0), SubmitBridge.TakePairingStats());
            Headset.SetPose(10f, 0f);
            Submit(tex[0], tex[1], first);           // the newest wait's pose
            Submit(tex[0], tex[1], first);           // the wait before it
            Submit(tex[0], tex[1], RuleUtil.Pose(50f, 0f));
            // The three submits after the head turn leave exactly one count in each of the three
            // stats.
            Assert.Equal((1, 1, 1), SubmitBridge.TakePairingStats());

            // A submit counted as returned before its event runs leaves nothing pending once it has run.
            SubmitBridge.QueueSubmit(tex[0], tex[1], first);
            SubmitBridge.MarkPosesReturned();
            Engine.FlushPluginEvents();
            Assert.False(SubmitBridge.PosesPending);
        }
        finally
        {
            // The head goes back to its starting pose for later tests.
            Headset.SetPose(0f, 0f);
            SubmitBridge.ResetErrorState();
        }
    }

    [Theory]
    [InlineData(false, GraphicsDeviceType.Direct3D11, "OpenVR init failed: Hmd Not Found")]
    [InlineData(true, GraphicsDeviceType.Vulkan, "VR needs Direct3D 11 but the game is using Vulkan. Add -force-d3d11")]
    public void StartErrors(bool headset, GraphicsDeviceType api, string message)
    {
        Harness.Fresh();
        Harness.Press("F8");                         // stop
        // A frame sees the key up, so the next press counts again.
        Harness.Frames(1);
        Headset.SetPresent(headset);
        // Presence and graphics API are set while stopped, so the next start sees them.
        Engine.GraphicsApi = api;
        var stopped = Headset.State;
        Harness.Press("F8");                         // start
        Harness.Frames(10);
        Assert.True(Harness.Logged(message));
        var state = Headset.State;
        Assert.False(state.Initialized);
        Assert.Equal(stopped.LeftSubmits, state.LeftSubmits);
        Assert.Equal(stopped.Inits, state.Inits);
        // Without a headset OpenVR init is tried and fails once. Under Vulkan the start is refused
        // before init, so no failure is counted.
        Assert.Equal(stopped.InitFailures + (headset ? 0 : 1), state.InitFailures);
        Assert.False(Harness.Logged("VR started"));
    }

    [Fact]
    public void MissingOpenVRLibrary()
    {
        Harness.Fresh();
        // The loader's static handle is saved and restored, so a failed Setup on the empty
        // directory does not lose the loaded library.
        var handle = typeof(OpenVRLoader).GetField("s_handle", RuleUtil.Any);
        var saved = handle.GetValue(null);
        // The new temporary directory is empty, so openvr_api.dll cannot be found in it.
        var dir = Directory.CreateTempSubdirectory("vrisingvr-rule-");
        try
        {
            Assert.False(OpenVRLoader.Setup(dir.FullName));
            Assert.True(Harness.Logged($"Could not load {Path.Combine(dir.FullName, "openvr_api.dll")}. VR disabled."));
        }
        finally
        {
            handle.SetValue(null, saved);
            dir.Delete();
        }
    }
}
