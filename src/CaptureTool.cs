/*
 * Saves one capture as several files under a shared timestamp stem in a folder below the BepInEx
 * root. Each created render texture is made active, read back and written as PNG, a desktop
 * screenshot is requested, and the given text is saved alongside.
 */
using System;
using System.IO;
using UnityEngine;

namespace VRisingVR;

/// <summary>Saves PNG snapshots of the eye images, the HUD and the desktop, with a text file describing the state.</summary>
internal static partial class CaptureTool
{
    public static string Directory => Path.Combine(BepInEx.Paths.BepInExRootPath, "VRisingVR_captures");

    public static string Capture(RenderTexture left, RenderTexture right, RenderTexture hud, string info)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The milliseconds keep two captures taken in the same second from overwriting each other.
        var stem = Path.Combine(Directory, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        SavePng(left, stem + "_left.png");
        SavePng(right, stem + "_right.png");
        if (hud != null)
        {
            SavePng(hud, stem + "_hud.png");
        }
        ScreenCapture.CaptureScreenshot(stem + "_desktop.png");
        File.WriteAllText(stem + "_info.txt", info);
        return stem;
    }

    private static void SavePng(RenderTexture source, string path)
    {
        // A missing or not yet created texture is skipped, so that image's file is simply absent.
        if (source == null || !source.IsCreated()) return;
        // ReadPixels reads from whichever render texture is active, so the previous one is saved
        // here and restored once the copy is made.
        var previous = RenderTexture.active;
        RenderTexture.active = source;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
        copy.Apply(false, false);
        RenderTexture.active = previous;
        var png = ImageConversion.EncodeToPNG(copy);
        File.WriteAllBytes(path, ToManaged(png));
        // The temporary Texture2D is destroyed only after its pixels are encoded and written.
        UnityEngine.Object.Destroy(copy);
    }
}
