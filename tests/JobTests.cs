/*
 * Drives the loaded plug-in through Harness the way a player would: each test resets with
 * Harness.Fresh, may load the world, presses keys, runs frames, then inspects what the host
 * recorded. Checks read Headset overlays and submit counters, the draw entries of
 * Engine.LastFrame, the toast text, the saved config file and, by reflection, private fields of
 * the rig. Because Fresh resets settings, keys, pose and graphics API but not everything, a few
 * tests put back state such as the headset render size or cursor type before they end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Host;
using ProjectM;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

namespace VRisingVR.Tests;

// One test per job in shared/JOBS.md, each played through the loaded plug-in as the player would.
public class JobTests
{
    /// <summary>
    /// Sorting by name gives eyes[0] and eyes[1] a fixed order between calls, which Mid, the
    /// distance checks and the yaw and near-clip checks on eyes[0] rely on.
    /// </summary>
    private static Camera[] Eyes() => UnityEngine.Object.FindObjectsOfType<Camera>()
        .Where(c => c.name.StartsWith("VRisingVR_EyeCamera")).OrderBy(c => c.name).ToArray();

    /// <summary>
    /// Needs at least two eyes, else it throws; eyes at (0, 1, 0) and (0.063, 1, 0) give (0.0315,
    /// 1, 0).
    /// </summary>
    private static Vector3 Mid(Camera[] eyes) => 0.5f * (eyes[0].transform.position + eyes[1].transform.position);

    /// <summary>
    /// Single throws when no overlay or more than one has the key, so a missing overlay fails the
    /// test instead of giving null.
    /// </summary>
    private static OverlayInfo Overlay(string key) => Headset.Overlays.Single(o => o.Key == key);

    /// <summary>
    /// Takes the fourth entry of each row of a row-major 3x4 matrix, its translation, so the result
    /// is where the overlay sits in tracking space.
    /// </summary>
    private static Vector3 At(float[] m) => new(m[3], m[7], m[11]);

    /// <summary>
    /// Null when no toast object exists; otherwise the text of the first Text below it.
    /// </summary>
    private static string Toast() => GameObject.Find("VRisingVR_Toast")?.GetComponentInChildren<Text>().text;

    /// <summary>
    /// Only the draws of the last frame count, so a check must follow directly after the frames it
    /// is about.
    /// </summary>
    private static bool Drawn(string kind, string target, Func<DrawEntry, bool> match) =>
        Engine.LastFrame.Any(d => d.Kind == kind && d.Target == target && match(d));

    /// <summary>
    /// The distance must be strictly under the tolerance, by default 0.01.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    // The rig's origin for the game camera: its position raised by HeightOffset, pulled back by BackOffset.
    private static Vector3 RigOrigin() => Game.CameraPosition + Quaternion.Euler(0f, 45f, 0f) * Vector3.back * Settings.BackOffset.Value
                                          + Vector3.up * Settings.HeightOffset.Value;

    /// <summary>
    /// Paths.ConfigPath lies under the per-process temp folder set up in Harness.Fresh, so each run
    /// starts from its own file.
    /// </summary>
    private static string ConfigText() => File.ReadAllText(Path.Combine(Paths.ConfigPath, "vrisingvr.tabletop.cfg"));

    [Fact]
    public void Job01_LoadWritesConfigAndAddsRig()
    {
        Harness.Fresh();
        var text = ConfigText();
        var entries = typeof(Settings).GetFields().Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        // The settings class holds 57 config entries, and each one writes one "Default value"
        // line, so both counts must agree.
        Assert.Equal(57, entries.Count);
        Assert.Equal(57, Regex.Matches(text, "# Default value: ").Count);
        // Only 21 of the entries carry an acceptable value range.
        Assert.Equal(21, Regex.Matches(text, "# Acceptable value range: ").Count);
        foreach (var entry in entries)
        {
            // Every entry's description, key line and, where it has one, range text must be
            // present in the written file.
            Assert.Contains("## " + entry.Description.Description, text);
            Assert.Contains($"{entry.Definition.Key} = ", text);
            if (entry.Description.AcceptableValues != null) Assert.Contains(entry.Description.AcceptableValues.ToDescriptionString(), text);
        }
        Assert.NotNull(Harness.Rig);
        Assert.True(Headset.State.Initialized);   // openvr_api.dll from the plug-in's folder is in use
        // BepInEx's log file in the root folder holds the load message.
        var log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        Assert.Contains("VRisingVR Passthrough 1.1.1 loaded. Press F8 to toggle VR.", log);
    }

    [Fact]
    public void Job02_F8StopsAndStartsVr()
    {
        Harness.Fresh();
        // Fresh leaves VR running, so the shutdown count is taken as a baseline; earlier tests may
        // have raised it.
        int shutdowns = Headset.State.Shutdowns;
        Harness.Press("F8");
        Harness.Frames(1);
        Assert.Equal(shutdowns + 1, Headset.State.Shutdowns);
        Assert.Empty(Eyes());
        Assert.Null(RenderPipelineManager.beginContextRendering);
        // With VR stopped the frame cap returns to 60 fps with vsync on.
        Assert.Equal((60, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));

        // The render size is read when VR starts, so it is set before the second F8; width 500 is
        // 1000 × the 0.5 render scale.
        Headset.SetRenderSize(1000, 400);
        Settings.RenderScale.Value = 0.5f;
        Harness.Press("F8");
        // Put back right after the start, so this texture keeps the smaller size while later
        // tests, such as the capture check for 2016, see the usual size; Fresh does not reset it.
        Headset.SetRenderSize(2016, 2240);
        var texture = Harness.Field<RenderTexture[]>(Harness.Rig, "_textures")[0];
        Assert.Equal((500, 256), (texture.width, texture.height));
        Assert.Equal(2, Eyes().Length);
        Assert.NotNull(RenderPipelineManager.beginContextRendering);
        Assert.True(Harness.Logged("Eye_Left: tan L=") && Harness.Logged("Desk window: Hold mode"));

        // A quit event from SteamVR stops VR within one frame, a second shutdown past the
        // baseline.
        Headset.QueueEvent("quit");
        Harness.Frames(1);
        Assert.Equal(shutdowns + 2, Headset.State.Shutdowns);
        Assert.True(Harness.Logged("SteamVR is quitting; stopping VR."));
        // With no headset present, starting fails and is logged; presence is restored before the
        // next attempt.
        Headset.SetPresent(false);
        Harness.Press("F8");
        Harness.Frames(1);
        Assert.True(Harness.Logged("OpenVR init failed"));
        Headset.SetPresent(true);
        // Under Vulkan the start is refused with the launch-option hint and VR stays off; Fresh
        // sets Direct3D 11 again for later tests.
        Engine.GraphicsApi = GraphicsDeviceType.Vulkan;
        Harness.Press("F8");
        Assert.True(Harness.Logged("Add -force-d3d11 to the game's Steam launch options."));
        Assert.False(Headset.State.Initialized);
    }

    [Fact]
    public void Job03_MenuSubmitsBlackFramesAndScreenFollowsGaze()
    {
        Harness.Fresh();
        // F9 places the screen at once, so its starting position is known: straight ahead is
        // negative z in tracking space.
        Harness.Press("F9");   // the screen is placed anew in front of the gaze
        Harness.Frames(1);
        Near(new Vector3(0f, 0f, -Settings.ScreenDistance.Value), At(Overlay("vrisingvr.screen").Transform));
        var before = Headset.State;
        int sets = Overlay("vrisingvr.screen").TextureSets;
        Headset.SetPose(90f, -20f, 0.1f, 0.2f, 0.3f);
        Harness.Frames(2);
        var after = Headset.State;
        // Each frame submits both eyes once, so two frames add two to each count.
        Assert.Equal((before.LeftSubmits + 2, before.RightSubmits + 2), (after.LeftSubmits, after.RightSubmits));
        Assert.Equal(Headset.PoseMatrix(90f, -20f, 0.1f, 0.2f, 0.3f), after.LeftPose, (a, b) => Math.Abs(a - b) < 1e-5f);
        var eye = Harness.Field<RenderTexture[]>(Harness.Rig, "_textures")[0];
        // In the menu the eyes show only opaque black.
        Assert.True(Harness.Field<Color32[]>(eye, "Pixels").All(p => p.r == 0 && p.g == 0 && p.b == 0 && p.a == 255), "eyes not black");
        Assert.True(Overlay("vrisingvr.screen").TextureSets >= sets + 2);   // a fresh capture each frame

        // At 90 frames a second these 60 frames stay under the 0.75 s the screen waits before
        // following the gaze.
        Harness.Frames(60);   // 0.69 s looking away: the screen stays
        Near(new Vector3(0f, 0f, -Settings.ScreenDistance.Value), At(Overlay("vrisingvr.screen").Transform));
        Harness.Frames(10);   // past 0.75 s it comes back in front of the gaze
        // Head at (0.1, 0.2, 0.3) turned 90 degrees puts the screen ScreenDistance along negative
        // x at head height, so the -20 degree pitch plays no part in placing it.
        Near(new Vector3(0.1f - Settings.ScreenDistance.Value, 0.2f, 0.3f), At(Overlay("vrisingvr.screen").Transform));
        // The pose and placement go back to straight ahead so nothing is left turned.
        Headset.SetPose(0f, 0f);
        Harness.Press("F9");   // back in front
    }

    [Fact]
    public void Job04_WorldPlacesRendersAndSubmitsEyes()
    {
        Harness.Fresh();
        Harness.World();
        Harness.Press("F9");   // the rig's origin at the head's spot
        Settings.BackOffset.Value = 2f;
        Settings.StereoStrength.Value = 0.5f;
        Headset.SetPose(0f, 0f, 0f, 0.2f, 0f);
        Harness.Frames(2);
        var eyes = Eyes();
        float scale = Settings.WorldScale.Value;
        Assert.All(eyes, e => Assert.True(e.enabled));
        // The eye midpoint is the rig origin plus the 0.2 head rise, multiplied by the world
        // scale.
        Near(RigOrigin() + Vector3.up * 0.2f * scale, Mid(eyes));
        // Eye separation is 0.063 times the 0.5 stereo strength times the world scale, checked to
        // three decimals.
        Assert.Equal(0.063f * 0.5f * scale, Vector3.Distance(eyes[0].transform.position, eyes[1].transform.position), 3);
        // The eyes keep the game camera's 45 degree yaw, the same yaw RigOrigin uses for
        // BackOffset.
        Assert.Equal(45f, eyes[0].transform.eulerAngles.y, 1);
        Assert.Equal(Settings.NearClipMeters.Value * scale, eyes[0].nearClipPlane, 3);
        for (int i = 0; i < 2; i++)
            Assert.True(Drawn("render", $"VRisingVR_Eye{i}", d => d.Camera == eyes[i].name));
        var vr = Headset.State;
        Assert.Equal(Headset.PoseMatrix(0f, 0f, 0f, 0.2f, 0f), vr.LeftPose);
        Assert.Equal(vr.LeftPose, vr.RightPose);
        Assert.Equal(Harness.Field<RenderTexture[]>(Harness.Rig, "_textures")[0].GetNativeTexturePtr(), vr.LeftTexture);
        // In the world the plug-in lifts the frame cap (-1) and turns vsync off.
        Assert.Equal((-1, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));

        // One frame lets the invalid pose take effect before the count is taken; afterwards no eye
        // is submitted, the eyes are disabled and the cap is 90.
        Headset.SetPoseValid(false);
        Harness.Frames(1);
        int submits = Headset.State.LeftSubmits;
        Harness.Frames(3);
        Assert.Equal(submits, Headset.State.LeftSubmits);
        Assert.All(Eyes(), e => Assert.False(e.enabled));
        Assert.Equal(90, Application.targetFrameRate);
        Headset.SetPoseValid(true);
    }

    [Fact]
    public void Job05_RecenterMakesHeadSpotTheOrigin()
    {
        Harness.Fresh();
        Harness.World();
        // The head is turned 30 degrees and moved; F9 must cancel both, so the midpoint lands on
        // the origin and yaw stays 45.
        Headset.SetPose(30f, 0f, 0.2f, 0.1f, -0.3f);
        Harness.Press("F9");
        Harness.Frames(1);
        Near(RigOrigin(), Mid(Eyes()));
        Assert.Equal(45f, Eyes()[0].transform.eulerAngles.y, 1);
        Assert.Equal("Recentered", Toast());

        // A SteamVR standing reset recenters on the new head spot without a key press.
        Headset.SetPose(-20f, 0f, -0.1f, 0f, 0f);
        Headset.QueueEvent("standingreset");
        Harness.Frames(2);
        Near(RigOrigin(), Mid(Eyes()));
        Assert.True(Harness.Logged("Recentered (SteamVR recentered)."));
        Headset.SetPose(0f, 0f);
        // Putting the headset back on recenters as well, with its own log reason.
        Headset.QueueEvent("userpresent");
        Harness.Frames(2);
        Assert.True(Harness.Logged("Recentered (headset put on)."));
    }

    [Fact]
    public void Job06_WorldScaleKeysClampAndMoveEyes()
    {
        Harness.Fresh();
        Harness.World();
        // 49.5 raised by F11 ends at 50 and stays there, then F10 lowers it by one to 49; the eye
        // spacing follows at 0.063 per unit of scale.
        Settings.WorldScale.Value = 49.5f;
        Harness.Press("F11");
        Harness.Frames(1);
        Assert.Equal(50f, Settings.WorldScale.Value);
        Assert.Equal("World scale 50.0", Toast());
        Assert.Equal(0.063f * 50f, Vector3.Distance(Eyes()[0].transform.position, Eyes()[1].transform.position), 3);
        Harness.Press("F10");
        Harness.Frames(1);
        Assert.Equal(49f, Settings.WorldScale.Value);
        Assert.Equal(0.063f * 49f, Vector3.Distance(Eyes()[0].transform.position, Eyes()[1].transform.position), 3);
    }

    [Fact]
    public void Job07_F7TogglesScreenUntilModeChanges()
    {
        Harness.Fresh();
        // In the menu F7 hides the screen and says so.
        Harness.Press("F7");
        Harness.Frames(1);
        Assert.False(Overlay("vrisingvr.screen").Visible);
        Assert.Equal("Virtual screen off", Toast());
        Harness.World();
        // In the world the screen toggled on takes the HUD's place, and toggled off brings the HUD
        // back.
        Harness.Press("F7");
        Harness.Frames(1);
        Assert.True(Overlay("vrisingvr.screen").Visible);
        Assert.False(Overlay("vrisingvr.hud").Visible);
        Assert.Equal("Virtual screen on", Toast());
        Harness.Press("F7");
        Harness.Frames(1);
        Assert.False(Overlay("vrisingvr.screen").Visible);
        Assert.True(Overlay("vrisingvr.hud").Visible);
        // Going back to the menu drops the toggle; after 60 frames the screen shows by the menu's
        // own setting.
        Game.BuildMenu();
        Harness.Frames(60);
        Assert.True(Overlay("vrisingvr.screen").Visible);   // the menu's own setting again
    }

    [Fact]
    public void Job08_HudLayerAnchoredToFeet()
    {
        Harness.Fresh();
        Harness.World();
        Harness.Press("F9");   // placed at once, without gliding from where it was
        var hud = Overlay("vrisingvr.hud");
        Assert.True(hud.Visible);
        // The world origin seen from the rig origin, turned by -45 degrees to undo the rig's yaw.
        var feet = Quaternion.Euler(0f, -45f, 0f) * (Vector3.zero - RigOrigin());
        feet.z = -feet.z;   // Unity's axes to tracking space
        // 0.9998 is about the cosine of one degree, so the HUD lies within a degree of the
        // direction to the feet.
        Assert.True(Vector3.Dot(feet.normalized, At(hud.Transform).normalized) > 0.9998f);   // within 1 degree
        Assert.Equal(Settings.HudDistance.Value, At(hud.Transform).magnitude, 2);
        Assert.True(Drawn("custom", "VRisingVR_HUD", d => d.Camera == "VRisingVR_HudCamera"));
        Assert.True(Drawn("overlay", "VRisingVR_HUD", d => d.Camera == "VRisingVR_HudCamera"));
        Harness.Frames(1);
        Assert.True(Overlay("vrisingvr.hud").TextureSets > hud.TextureSets);

        Settings.HudGroundMargin.Value = 0.2f;   // the ground pulls it in at once
        Harness.Frames(1);
        hud = Overlay("vrisingvr.hud");
        Assert.Equal(0.2f, At(hud.Transform).magnitude, 2);
        // The width shrinks with distance, HudWidth × 0.2 / HudDistance, so the HUD keeps the same
        // apparent size.
        Assert.Equal(Settings.HudWidth.Value * 0.2f / Settings.HudDistance.Value, hud.Width, 2);
        Settings.HudGroundMargin.Value = 0.8f;   // going back out is smoothed
        Harness.Frames(1);
        // One frame after the margin grows again it is only part of the way out, between 0.21 and
        // 0.5.
        Assert.InRange(At(Overlay("vrisingvr.hud").Transform).magnitude, 0.21f, 0.5f);
        Harness.Frames(90);
        Assert.Equal(Settings.HudDistance.Value, At(Overlay("vrisingvr.hud").Transform).magnitude, 2);
    }

    [Fact]
    public void Job09_OverheadBarsDrawnInBothEyes()
    {
        Harness.Fresh();
        Harness.World();
        // Names of the canvases drawn in the HUD camera's overlay pass of the last frame.
        string[] HudCanvases() => Engine.LastFrame.Where(d => d.Kind == "overlay" && d.Camera == "VRisingVR_HudCamera")
            .SelectMany(d => d.Canvases).ToArray();
        for (int i = 0; i < 2; i++)
            Assert.True(Drawn("mesh", $"VRisingVR_Eye{i}", d => d.Mesh == "VRisingVR_WorldBarsTextured" && d.Texture == "VRisingVR_BarAtlas"));
        Assert.True(Drawn("copy", "VRisingVR_BarAtlas", d => d.Texture == "VRisingVR_HUD"));
        Assert.DoesNotContain("CharacterHUDEntries", HudCanvases());

        // HideCanvas draws untextured bars and still leaves the bar canvas out while the SCTWindow
        // canvas stays.
        Settings.BarsHudPanel.Value = OverheadHudMode.HideCanvas;
        Harness.Frames(1);
        for (int i = 0; i < 2; i++)
            Assert.True(Drawn("mesh", $"VRisingVR_Eye{i}", d => d.Mesh == "VRisingVR_WorldBars"));
        Assert.DoesNotContain("CharacterHUDEntries", HudCanvases());
        Assert.Contains("SCTWindow", HudCanvases());

        // Keep puts the bar canvas back on the HUD.
        Settings.BarsHudPanel.Value = OverheadHudMode.Keep;
        Harness.Frames(1);
        Assert.Contains("CharacterHUDEntries", HudCanvases());
    }

    [Fact]
    public void Job10_GroundCursorAtAimPointInBothEyes()
    {
        Harness.Fresh();
        Harness.World();
        // The default cursor's texture name, which the visible ground cursor must use.
        var texture = CursorController._CursorDatas.First(c => c.CursorType == CursorType.Default).Texture.name;
        for (int i = 0; i < 2; i++)
        {
            // Each eye draws the cursor mesh twice: with its own material and with the hidden
            // material.
            Assert.True(Drawn("mesh", $"VRisingVR_Eye{i}", d => d.Mesh == "VRisingVR_GroundCursor" && d.Material == "VRisingVR_GroundCursor" && d.Texture == texture));
            Assert.True(Drawn("mesh", $"VRisingVR_Eye{i}", d => d.Mesh == "VRisingVR_GroundCursor" && d.Material == "VRisingVR_GroundCursorHidden"));
        }
        // The reticle's mesh vertices are read by reflection; their mean is the cursor's centre,
        // about 4 ahead along the 45 degree yaw, within 0.5.
        var corners = Harness.Field<Mesh>(Harness.Field<object>(Harness.Rig, "_reticle"), "_mesh").vertices.AsSpan().ToArray();
        var centre = 0.25f * (corners[0] + corners[1] + corners[2] + corners[3]);
        Near(Quaternion.Euler(0f, 45f, 0f) * Vector3.forward * 4f, centre, 0.5f);

        CursorController._CursorType = CursorType.Interact;   // a menu or target cursor: no ground cursor
        Harness.Frames(1);
        Assert.DoesNotContain(Engine.LastFrame, d => d.Mesh == "VRisingVR_GroundCursor");
        // Fresh does not touch the cursor type, so it is set back for later tests.
        CursorController._CursorType = CursorType.Normal;
    }

    [Fact]
    public void Job11_VrCursorDrawnAtMouseOverScreen()
    {
        Harness.Fresh();
        Desktop.SetCursor(300, 200);
        Harness.Frames(2);
        Assert.True(Overlay("vrisingvr.screen").Visible);
        var cursor = GameObject.Find("VRisingVR_Cursor");
        Assert.NotNull(cursor);
        // The largest short sorting order keeps the cursor canvas above every other canvas.
        Assert.Equal(short.MaxValue, cursor.GetComponent<Canvas>().sortingOrder);
        var image = cursor.GetComponentInChildren<RawImage>();
        Assert.Equal(CursorController._CursorDatas.First(c => c.CursorType == CursorController._CursorType).Texture, image.texture);
        // The y flip shows the mouse counts down from the top while the canvas counts up from the
        // bottom: y 200 becomes Screen.height - 200.
        Assert.Equal(new Vector2(300f, Screen.height - 200f), image.rectTransform.anchoredPosition);
        Harness.World();   // the ground cursor takes over from it in the world
        Assert.Null(GameObject.Find("VRisingVR_Cursor"));
    }

    [Fact]
    public void Job12_DeskWindowHoldAndMove()
    {
        Harness.Fresh();
        // Holding the back mouse button shows the desk window in both eyes with a green material,
        // and releasing it hides it.
        Desktop.KeyDown("MouseBack");
        Harness.Frames(1);
        for (int i = 0; i < 2; i++)
            Assert.True(Drawn("mesh", $"VRisingVR_Eye{i}", d => d.Mesh == "VRisingVR_DeskWindow"));
        Assert.Equal(Color.green, Harness.Field<Material>(Harness.Field<object>(Harness.Rig, "_desk"), "_material").color);
        Desktop.KeyUp("MouseBack");
        Harness.Frames(1);
        Assert.DoesNotContain(Engine.LastFrame, d => d.Mesh == "VRisingVR_DeskWindow");

        // Holding G with the mouse moved and the wheel turned moves the desk window; rounding to
        // four places keeps float noise out of the comparison.
        Desktop.KeyDown("G");
        Desktop.SetCursor(500, 500);
        Harness.Frames(1);
        Desktop.SetCursor(600, 400);
        Engine.Wheel(2f);
        Harness.Frames(1);
        Desktop.KeyUp("G");
        Harness.Frames(1);
        Assert.Equal((0.48f, 0.03f, 10f), (MathF.Round(Settings.DeskForward.Value, 4), MathF.Round(Settings.DeskRight.Value, 4), Settings.DeskYaw.Value));
        // The new position and yaw are written to the config once G is released.
        Assert.Contains($"Forward = {Settings.DeskForward.GetSerializedValue()}", ConfigText());
        Assert.Contains("Yaw = 10", ConfigText());

        // With the mode off the key only explains in a toast why nothing shows.
        Settings.DeskMode.Value = DeskWindowMode.Off;
        Harness.Press("MouseBack");
        Assert.Equal("Desk window is off (DeskWindow.Mode in the settings)", Toast());
    }

    [Fact]
    public void Job13_DesktopMirrorShowsLeftEyeAndUi()
    {
        Harness.Fresh();
        Harness.World();
        // The desktop mirror: draws to the screen buffer in the last frame, in order.
        var frame = Engine.LastFrame.Where(d => d.Target == "ScreenBuffer").ToList();
        Assert.Contains(frame, d => d.Kind == "custom" && d.Camera == "Main Camera");
        int blit = frame.FindIndex(d => d.Kind == "blit" && d.Texture == "VRisingVR_Eye0");
        int ui = frame.FindIndex(d => d.Kind == "overlay" && d.Camera == "Main Camera");
        // InRange from 0 also fails when no blit was found (-1), and the blit must come before the
        // UI overlay.
        Assert.InRange(blit, 0, ui - 1);
        // The eye image is fitted to the window's width; scaled to 0.51 of the height it is
        // centred by an offset of about (1 - 0.51) / 2, shown as 0.25.
        Assert.Equal("scale (1.00, 0.51) offset (0.00, 0.25)", frame[blit].Detail);   // fitted to the window's width
        Assert.DoesNotContain("CharacterHUDEntries", frame[ui].Canvases);
        Assert.DoesNotContain("SCTWindow", frame[ui].Canvases);
        var screen = (RenderTexture)Harness.Call(typeof(RenderTexture), "GetScreenBuffer");
        var eye = Harness.Field<RenderTexture[]>(Harness.Rig, "_textures")[0];
        var pixels = Harness.Field<Color32[]>(screen, "Pixels");
        // The centre pixel on screen matches the centre pixel of the left eye texture.
        Assert.Equal(Harness.Field<Color32[]>(eye, "Pixels")[eye.width * eye.height / 2], pixels[screen.width * screen.height / 2]);

        // Without the mirror the main camera renders to the screen itself and nothing is blitted.
        Settings.DesktopMirror.Value = false;
        Harness.Frames(1);
        Assert.True(Drawn("render", "ScreenBuffer", d => d.Camera == "Main Camera"));
        Assert.DoesNotContain(Engine.LastFrame, d => d.Kind == "blit");
    }

    [Fact]
    public void Job14_SettingsPanelSliderAndKeyRow()
    {
        Harness.Fresh();
        Harness.Press("F4");
        Harness.Frames(1);
        // Pulls the x0,y0..x1,y1 rectangle out of a Ui.List line; "10,20..110,40" gives [10, 20,
        // 110, 40].
        float[] Rect(string line) => Regex.Match(line, @" (-?[\d.]+),(-?[\d.]+)\.\.(-?[\d.]+),(-?[\d.]+)").Groups
            .Cast<Group>().Skip(1).Select(g => float.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var controls = Ui.List().Where(l => l.Contains("VRisingVR_SettingsPanel")).ToList();
        Assert.Equal(18, controls.Count(l => l.StartsWith("Slider ")));
        // The world scale slider (14.05 on a 1..30 range); clicking 30% along its width sets about
        // 1 + 0.3 × 29 = 9.7, hence the 5..13 range.
        var scale = Rect(controls.Single(l => l.StartsWith("Slider ") && l.EndsWith("value 14.05 (1..30)")));
        Assert.StartsWith("slider", Ui.Click(scale[0] + 0.3f * (scale[2] - scale[0]), 0.5f * (scale[1] + scale[3])));
        Harness.Frames(1);
        Assert.InRange(Settings.WorldScale.Value, 5f, 13f);
        // Right after the change the file still holds the old value; the write follows some frames
        // later.
        Assert.Contains("WorldScale = 14.05", ConfigText());
        Harness.Frames(46);
        Assert.Contains($"WorldScale = {Settings.WorldScale.GetSerializedValue()}", ConfigText());

        // The first button in the panel is the desk key row; clicking it waits for the next key.
        var keyRow = Rect(controls.First(l => l.StartsWith("Button ")));
        Ui.Click(0.5f * (keyRow[0] + keyRow[2]), 0.5f * (keyRow[1] + keyRow[3]));
        Harness.Press("K");
        Assert.Equal("K", Settings.DeskKey.Value);
        // G is already the move key, so binding it is refused and the panel shows why.
        Ui.Click(0.5f * (keyRow[0] + keyRow[2]), 0.5f * (keyRow[1] + keyRow[3]));
        Harness.Press("G");
        Harness.Frames(1);
        Assert.Equal("K", Settings.DeskKey.Value);
        Assert.Contains(Ui.List(), l => l.Contains("G is already the move key"));
        // Closing the panel leaves K saved in the config.
        Harness.Press("F4");
        Assert.Contains("Key = K", ConfigText());
    }

    [Fact]
    public void Job15_F5SavesCapturePngs()
    {
        Harness.Fresh();
        Harness.World();
        Harness.Press("F5");
        Harness.Frames(4);
        // The log line gives the file stem: the text between "saved: " (7 characters) and
        // "_left/".
        var line = Harness.Log.Single(l => l.Contains("3D capture saved: "));
        var stem = line[(line.IndexOf("saved: ") + 7)..line.IndexOf("_left/")];
        foreach (var part in new[] { "left", "right", "hud", "desktop" })
        {
            var png = File.ReadAllBytes($"{stem}_{part}.png");
            // Each file must start with the eight-byte PNG signature.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
            // Bytes 16 to 19 are the big-endian image width in the PNG's header chunk.
            if (part == "left") Assert.Equal(2016, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        }
        Assert.Contains("eye textures 2016x2240", File.ReadAllText(stem + "_info.txt"));
        Assert.Equal("3D capture saved", Toast());
    }

    [Fact]
    public void Job16_F6CyclesIsolationAndRebuildsEyes()
    {
        Harness.Fresh();
        Harness.World();
        var old = Eyes();
        Harness.Press("F6");
        Harness.Frames(1);
        // One F6 press moves the isolation level from 0 to 1, destroys the old eyes and builds new
        // ones.
        Assert.Equal(1, Settings.EyeIsolation.Value);
        Assert.All(old, e => Assert.True(e == null));
        Assert.All(Eyes(), e => Assert.True(e.enabled));
        Assert.Equal("Isolation level 1: eyes don't copy the game camera's HDRP settings", Toast());
        bool PostprocessOverridden() => Eyes()[0].GetComponent<HDAdditionalCameraData>()
            .renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.Postprocess];
        Assert.False(PostprocessOverridden());
        // Three more presses reach level 4, which overrides post-processing and turns it off; a
        // fifth wraps back to 0.
        for (int i = 0; i < 3; i++)
        {
            Harness.Press("F6");
            Harness.Frames(1);
        }
        Assert.Equal(4, Settings.EyeIsolation.Value);
        Assert.True(PostprocessOverridden());
        Assert.False(Eyes()[0].GetComponent<HDAdditionalCameraData>().m_RenderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.Postprocess));
        Harness.Press("F6");
        Harness.Frames(1);
        Assert.Equal(0, Settings.EyeIsolation.Value);
    }

    [Fact]
    public void Job17_PerfLineEveryFiveSeconds()
    {
        Harness.Fresh();
        Headset.SetPose(0f, -10f);   // looking 10 degrees down
        Harness.World();
        // 2 × 5 × 90 + 1 = 901 frames at 90 fps is just over 10 s, so the last perf line's 5 s
        // fall wholly after the world loaded.
        Harness.Frames(2 * 5 * 90 + 1);   // the last line's 5 s all in the world
        var perf = Harness.Log.Last(l => l.Contains("Perf: "));
        Assert.Contains("Perf: game 90 fps | SteamVR presents=", perf);
        // Five seconds at 90 fps is 450 presents; 440..460 allows for where the window starts.
        Assert.InRange(int.Parse(Regex.Match(perf, @"presents=(\d+)").Groups[1].Value), 440, 460);
        Assert.Contains("dropped=0", perf);
        Assert.Contains("poses paired=", perf);
        // The pose never changes, so every head pitch percentile is 10.
        Assert.Matches(@"desk window shown 0%, head pitch hidden p10 10 p50 10 p90 10 deg, board \d+ deg down$", perf);
    }
}
