/*
 * Covers several parts of the VR rig. These are the HDRP frame-setting bit arithmetic, and the F6
 * isolation levels that override frame settings on each eye camera. They also include the settings
 * panel's key-rebinding and delayed-save rules, and CaptureTool's set of files. Most tests start
 * from Harness.Fresh, act through key presses, clicks or frames, and restore anything shared in
 * finally.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Xunit;

namespace VRisingVR.Tests;

public class RuleRigTests
{
    [Theory]
    [InlineData(24, true)]     // data1, switched on
    [InlineData(63, false)]    // data1's last bit, switched off
    [InlineData(64, false)]    // data2's first bit
    [InlineData(127, true)]
    public void FrameSettingBits(int id, bool enabled)
    {
        // Alternating patterns make every case flip its bit. Bit 24 is clear in 0xAA… and gets
        // set, while bit 63 is set there and gets cleared. Word2's bit 0 is set and gets cleared,
        // and its bit 63 is clear and gets set.
        const ulong word1 = 0xAAAAAAAAAAAAAAAA, word2 = 0x5555555555555555;
        var fs = new FrameSettings { bitDatas = new BitArray128 { data1 = word1, data2 = word2 } };
        var mask = new FrameSettingsOverrideMask();
        VRRig.SetFrameSetting(ref fs, ref mask, (FrameSettingsField)id, enabled);
        // id & 63 picks the bit within its word, so id 64 maps to bit 0 and id 127 to bit 63.
        ulong bit = 1UL << (id & 63);
        ulong Expect(ulong word) => enabled ? word | bit : word & ~bit;
        // Only the word holding the id may change; the other must keep its starting pattern.
        Assert.Equal(id < 64 ? (Expect(word1), word2) : (word1, Expect(word2)), (fs.bitDatas.data1, fs.bitDatas.data2));
        // The override mask starts at zero and must end with exactly the one touched bit.
        Assert.Equal(id < 64 ? (bit, 0UL) : (0UL, bit), (mask.mask.data1, mask.mask.data2));
    }

    // HDRP field ids and the level from which each is off.
    private static readonly (int[] Fields, int From)[] OffFrom =
    {
        (new[] { 81, 82, 83, 85, 86, 87 }, 0),   // depth of field, motion blur, panini, lens distortion, chromatic aberration, vignette
        (new[] { 39, 6 }, 2),                    // custom post-processing, custom passes
        (new[] { 14, 67, 13, 24, 34 }, 3),       // distortion, rough distortion, refraction, SSAO, screen-space shadows
        (new[] { 15 }, 4),                       // post-processing
        (new[] { 84, 28, 10 }, 5),               // bloom, volumetrics, motion vectors: never
    };

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void IsolationLevelsTurnFrameSettingsOff(int level)
    {
        Harness.Fresh();
        Harness.World();
        var game = Game.Camera.GetComponent<HDAdditionalCameraData>();
        // The test writes all-on bits into the game camera, so the original settings are restored
        // in finally.
        var saved = game.m_RenderingPathCustomFrameSettings;
        try
        {
            // The game camera has everything on, so what level 0 copies can be told from what it turns off.
            game.m_RenderingPathCustomFrameSettings.bitDatas = new BitArray128 { data1 = ulong.MaxValue, data2 = ulong.MaxValue };
            Settings.EyePerformanceMode.Value = false;
            // (level + 4) % 5 is the level just before the target in the 0–4 cycle. For level 0 it
            // starts at 4, so one F6 press must wrap around.
            Settings.EyeIsolation.Value = (level + 4) % 5;
            Harness.Press("F6");
            Harness.Frames(1);
            Assert.Equal(level, Settings.EyeIsolation.Value);
            Assert.True(Harness.Logged($"Eye isolation level {level}:"));
            foreach (var eye in Harness.Field<Camera[]>(Harness.Rig, "_eyes"))
            {
                var hd = eye.GetComponent<HDAdditionalCameraData>();
                bool On(int f) => hd.m_RenderingPathCustomFrameSettings.IsEnabled((FrameSettingsField)f);
                bool Over(int f) => hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f];
                void Off(int f) => Assert.True(Over(f) && !On(f), $"field {f} at level {level}");
                // A field not yet switched off has no override. It reads on only at level 0, which
                // copies the all-on game camera.
                void Left(int f) => Assert.True(!Over(f) && On(f) == (level == 0), $"field {f} at level {level}");
                Assert.True(hd.customRenderingSettings);
                // Field 78 must be on and overridden at every level.
                Assert.True(On(78) && Over(78));
                // For example, at level 3 the groups starting at 0, 2 and 3 are off, and fields
                // 15, 84, 28 and 10 are left. The group starting at 5 is never reached by levels
                // 0–4.
                foreach (var (fields, from) in OffFrom)
                    foreach (var f in fields) if (level >= from) Off(f); else Left(f);
            }
        }
        finally { game.m_RenderingPathCustomFrameSettings = saved; }
    }

    /// <summary>
    /// Single fails unless exactly one key row is bound to Settings.DeskKey.
    /// </summary>
    private static object DeskKeyRow(VrSettingsPanel panel) =>
        Harness.Field<IList>(panel, "_keyRows").Cast<object>()
            .Single(r => Harness.Field<ConfigEntry<string>>(r, "Entry") == Settings.DeskKey);

    /// <summary>
    /// Cases: F9 and G already belong to the mod, so they are refused and MouseBack stays. Digit0
    /// is accepted with a warning. Escape cancels the capture, so the later H press rebinds
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("F9", null, "F9 is already the mod's recenter key. Click to try another.", "MouseBack")]
    [InlineData("G", null, "G is already the move key. Click to try another.", "MouseBack")]
    [InlineData("Digit0", null, "Set to 0. Check the game doesn't use it.", "Digit0")]
    [InlineData("Escape", "H", "Show the desk window: MouseBack   (click to change)", "MouseBack")]
    public void KeyRowsRefuseTheModsOwnKeys(string key, string then, string shown, string binding)
    {
        Harness.Fresh();
        Harness.Press("F4");
        var panel = Harness.Field<VrSettingsPanel>(Harness.Rig, "_settingsPanel");
        try
        {
            var row = DeskKeyRow(panel);
            row.GetType().GetField("MessageUntil").SetValue(row, 0f);   // an earlier test's message is over
            var text = Harness.Field<Text>(row, "Text");
            var corners = new Vector3[4];
            ((RectTransform)text.transform.parent).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 are opposite and their midpoint is the centre.
            var centre = 0.5f * (corners[0] + corners[2]);
            Assert.StartsWith("button", Ui.Click(centre.x, centre.y));
            Harness.Frames(1);
            Assert.Equal("Press the new key or mouse button   (Esc cancels)", text.text);
            // The second press is optional; null entries are skipped.
            foreach (var k in new[] { key, then }.Where(k => k != null))
            {
                Harness.Press(k);
                Harness.Frames(1);
            }
            Assert.Equal(shown, text.text);
            Assert.Equal(binding, Settings.DeskKey.Value);
        }
        finally
        {
            // F4 toggles the panel, so it is pressed again only if a failure left the panel open.
            if (panel.Visible) Harness.Press("F4");
        }
    }

    [Fact]
    public void PanelSavesHalfASecondAfterTheLastChangeAndOnClose()
    {
        Harness.Fresh();
        Harness.Press("F4");
        var panel = Harness.Field<VrSettingsPanel>(Harness.Rig, "_settingsPanel");
        // [15..] skips the 15 characters of "GroundMargin = ", leaving the saved value.
        string Saved() => File.ReadLines(Settings.File.ConfigFilePath).Single(l => l.StartsWith("GroundMargin = "))[15..];
        try
        {
            var row = Harness.Field<IList>(panel, "_rows").Cast<object>()
                .Single(r => Harness.Field<ConfigEntry<float>>(r, "Entry") == Settings.HudGroundMargin);
            var slider = Harness.Field<Slider>(row, "Slider");
            Assert.Equal("0.8", Saved());
            slider.value = 0.5f;
            Harness.Frames(30);
            // The config entry changes at once; only the file write waits.
            Assert.Equal(0.5f, Settings.HudGroundMargin.Value);
            slider.value = 0.6f;
            Harness.Frames(40);
            // 0.6 came within 30 frames of 0.5 and restarted the delay, so 0.5 was never written.
            // Forty frames after 0.6 the file still holds 0.8.
            Assert.Equal("0.8", Saved());
            Harness.Frames(10);
            // Fifty frames after the last change the write has happened, so half a second falls
            // between 40 and 50 frames.
            Assert.Equal("0.6", Saved());
            slider.value = 0.7f;
            Harness.Frames(1);
            Assert.Equal("0.6", Saved());
            Harness.Press("F4");
            Assert.False(panel.Visible);
            // Closing with F4 writes the pending 0.7 at once, without the delay.
            Assert.Equal("0.7", Saved());
        }
        finally
        {
            if (panel.Visible) Harness.Press("F4");
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CaptureWritesOneStem(bool withHud)
    {
        Harness.Fresh();
        RenderTexture Texture(int w, int h)
        {
            var t = new RenderTexture(w, h, 0);
            t.Create();
            return t;
        }
        // Each texture has its own size, so each PNG can be traced to its source. The HUD texture
        // is null when withHud is false.
        var textures = new[] { Texture(8, 4), Texture(6, 2), withHud ? Texture(5, 3) : null };
        string stem = null;
        try
        {
            stem = CaptureTool.Capture(textures[0], textures[1], textures[2], "rule info");
            Assert.Equal(CaptureTool.Directory, Path.GetDirectoryName(stem));
            void Png(string suffix, int width, int height)
            {
                var bytes = File.ReadAllBytes(stem + suffix);
                // The first check matches the 8-byte PNG signature. The second reads width and
                // height from the IHDR chunk, big-endian at offsets 16 and 20.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, bytes[..8]);
                Assert.Equal((width, height), (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)),
                    BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));
            }
            Png("_left.png", 8, 4);
            Png("_right.png", 6, 2);
            if (withHud) Png("_hud.png", 5, 3);
            Png("_desktop.png", Screen.width, Screen.height);
            Assert.Equal("rule info", File.ReadAllText(stem + "_info.txt"));
            // Left, right, desktop and info files make 4, plus one when there is a HUD; no other
            // file may share the stem.
            Assert.Equal(withHud ? 5 : 4, Directory.GetFiles(CaptureTool.Directory, Path.GetFileName(stem) + "_*").Length);
        }
        finally
        {
            // Every file with the stem is deleted, even after a failed assertion.
            if (stem != null)
                foreach (var file in Directory.GetFiles(CaptureTool.Directory, Path.GetFileName(stem) + "_*")) File.Delete(file);
            foreach (var t in textures.Where(t => t != null)) UnityEngine.Object.Destroy(t);
        }
    }
}
