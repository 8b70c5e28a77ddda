// Stand-in for Unity's textures: Texture, RenderTexture (with the window's back buffer and a registry of
// live native pointers), Texture2D, their format enums, and ScreenCapture. Nothing is on a GPU: each
// texture holds a Color32 pixel buffer, row-major with row 0 at the bottom as in Unity's texture space.
using System;
using System.IO;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Texture : Object
{
    private static long s_nextNative;

    // The "GPU" contents; null while a render texture is not created.
    internal Color32[] Pixels;
    internal IntPtr NativePtr;

    public int width { get; internal set; }
    public int height { get; internal set; }

    // A fake device address, never reused.
    internal static IntPtr NewNativePtr() => (IntPtr)(0x10000000L + Interlocked.Increment(ref s_nextNative) * 0x100);

    // As the real call, it waits for the render thread (the queued plug-in events) first.
    public IntPtr GetNativeTexturePtr()
    {
        Host.Engine.FlushPluginEvents();
        (this as RenderTexture)?.Create();
        return NativePtr;
    }

    // Copies a w x h block, clipped to both textures.
    internal static void CopyPixels(Texture src, int srcX, int srcY, int w, int h, Texture dst, int dstX, int dstY)
    {
        if (src.Pixels != null && dst.Pixels != null)
            Copy(src.Pixels, src.width, src.height, srcX, srcY, w, h, dst.Pixels, dst.width, dst.height, dstX, dstY);
    }

    internal static void Copy(Color32[] src, int srcW, int srcH, int srcX, int srcY, int w, int h,
        Color32[] dst, int dstW, int dstH, int dstX, int dstY)
    {
        // The columns both textures have, copied a row at a time.
        int x0 = Math.Max(0, Math.Max(-srcX, -dstX)), x1 = Math.Min(w, Math.Min(srcW - srcX, dstW - dstX));
        for (int y = 0; y < h && x1 > x0; y++)
        {
            int sy = srcY + y, dy = dstY + y;
            if (sy < 0 || sy >= srcH || dy < 0 || dy >= dstH) continue;
            src.AsSpan(sy * srcW + srcX + x0, x1 - x0).CopyTo(dst.AsSpan(dy * dstW + dstX + x0));
        }
    }

    internal override void OnDestroyed()
    {
        Pixels = null;
        base.OnDestroyed();
    }
}

public class RenderTexture : Texture
{
    private static RenderTexture s_active, s_screen;

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        this.width = width;
        this.height = height;
        this.depth = depth;
        this.format = format;
    }

    public RenderTexture(int width, int height, int depth)
        : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

    public int depth { get; set; }
    public RenderTextureFormat format { get; set; }
    public int antiAliasing { get; set; } = 1;

    // Making a texture active creates it, as in Unity.
    public static RenderTexture active
    {
        get => s_active;
        set
        {
            s_active = value;
            if (value != null) value.Create();
        }
    }

    // The window's back buffer, following Screen's size (its contents are dropped on a resize).
    internal static RenderTexture GetScreenBuffer()
    {
        int w = Screen.width, h = Screen.height;
        if (s_screen == null)
            s_screen = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "ScreenBuffer" };
        else if (s_screen.width != w || s_screen.height != h)
        {
            s_screen.Release();
            s_screen.width = w;
            s_screen.height = h;
        }
        s_screen.Create();
        return s_screen;
    }

    // What draws and reads act on: the active render texture, the window when none is.
    internal static RenderTexture ActiveOrScreen() => s_active != null ? s_active : GetScreenBuffer();

    public bool Create()
    {
        if (Pixels != null) return true;
        Pixels = new Color32[width * height];
        NativePtr = NewNativePtr();
        return true;
    }

    public bool IsCreated() => Pixels != null;

    public void Release()
    {
        if (Pixels == null) return;
        Pixels = null;
        NativePtr = IntPtr.Zero;
    }

    internal override void OnDestroyed()
    {
        Release();
        if (ReferenceEquals(s_active, this)) s_active = null;
        base.OnDestroyed();
    }
}

public sealed class Texture2D : Texture
{
    private static Texture2D s_white;

    // The readable CPU copy: SetPixels32/ReadPixels write it, Apply uploads it to Pixels.
    private Color32[] _cpu;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        _cpu = new Color32[width * height];
        Pixels = new Color32[width * height];
        NativePtr = NewNativePtr();
    }

    public TextureFormat format { get; }

    public static Texture2D whiteTexture
    {
        get
        {
            if (s_white == null)
            {
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(s_white._cpu, new Color32(255, 255, 255, 255));
                s_white.Apply(false, true);
            }
            return s_white;
        }
    }

    internal Color32[] Readable() => _cpu ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

    public void SetPixels32(Il2CppStructArray<Color32> colors)
    {
        if (colors.Length != width * height)
            throw new ArgumentException($"SetPixels32 called with {colors.Length} pixels for a {width}x{height} texture.");
        colors.AsSpan().CopyTo(Readable());
    }

    // Reads a block of the active render texture (the screen when none is) into the CPU copy.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
    {
        var from = RenderTexture.ActiveOrScreen();
        Copy(from.Pixels, from.width, from.height, (int)source.x, (int)source.y, (int)source.width, (int)source.height,
            Readable(), width, height, destX, destY);
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
        Readable().CopyTo(Pixels, 0);
        if (makeNoLongerReadable) _cpu = null;
    }

    internal override void OnDestroyed()
    {
        _cpu = null;
        base.OnDestroyed();
    }
}

public static class ScreenCapture
{
    // Unity writes the file at the end of the frame; here it is written at once from the back buffer.
    public static void CaptureScreenshot(string filename)
    {
        var screen = RenderTexture.GetScreenBuffer();
        File.WriteAllBytes(filename, Png.Encode(screen.Pixels, screen.width, screen.height));
    }

    public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
    {
        var screen = RenderTexture.GetScreenBuffer();
        renderTexture.Create();
        Texture.CopyPixels(screen, 0, 0, screen.width, screen.height, renderTexture, 0, 0);
    }
}
