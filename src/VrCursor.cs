/*
 * Keeps a top-most screen-space canvas holding one raw image that follows the real mouse pointer.
 * The image is the one the game lists for its current cursor type, or a drawn ring when none is
 * found. Tick is the per-frame entry: it builds the canvas lazily and hides it when not requested,
 * when Unity's cursor is hidden or when the pointer leaves the window's client area; otherwise it
 * refreshes the image and moves it. Pointer coordinates come from Win32 calls against a window
 * handle that is looked up at most once a second until found. Any exception in Tick disables the
 * cursor for good.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using ProjectM;
using UnityEngine;
using UnityEngine.UI;

namespace VRisingVR;

/// <summary>
/// Draws the game's current cursor image on a top-most overlay canvas at the position of the real mouse cursor.
/// The image comes straight from the game's CursorController.
/// </summary>
internal sealed partial class VrCursor
{
    private GameObject _root;
    private RectTransform _rect;
    private RawImage _image;
    private Texture2D _fallback;
    /// <summary>
    /// Cursor type last applied; int.MinValue means none yet, so UpdateImage loads an image on its
    /// first call.
    /// </summary>
    private int _shownType = int.MinValue;
    /// <summary>
    /// Mirrors the root's active state so SetActive only touches the GameObject when the state
    /// really changes.
    /// </summary>
    private bool _active;
    private IntPtr _window;
    /// <summary>
    /// Seconds left before the next window lookup while _window is still zero.
    /// </summary>
    private float _windowLookupCooldown;
    /// <summary>
    /// Destroy does not clear this, so after one error the cursor stays off.
    /// </summary>
    private bool _failed;

    public void Tick(bool show)
    {
        if (_failed)
            return;

        try
        {
            if (!show)
            {
                SetActive(false);
                return;
            }

            if (!EnsureCreated())
                return;

            if (!UnityEngine.Cursor.visible || !TryGetMousePosition(out Vector2 position))
            {
                SetActive(false);
                return;
            }

            UpdateImage();
            _rect.anchoredPosition = position;
            SetActive(true);
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Logger.LogError($"VR cursor disabled after an error: {e}");
            // SetActive can throw too, so its failure is swallowed to keep the handler itself from
            // throwing.
            try { SetActive(false); } catch { }
        }
    }

    public void Destroy()
    {
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
        if (_fallback != null)
            UnityEngine.Object.Destroy(_fallback);
        _root = null;
        _rect = null;
        _image = null;
        _fallback = null;
        _shownType = int.MinValue;
        _active = false;
    }

    private bool EnsureCreated()
    {
        if (_root != null)
            return true;

        _root = new GameObject("VRisingVR_Cursor");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The highest sorting order puts this canvas above overlay canvases with lower orders.
        canvas.sortingOrder = short.MaxValue;

        var go = new GameObject("Cursor");
        go.transform.SetParent(_root.transform, false);
        _image = go.AddComponent<RawImage>();
        // Not a raycast target, so the image never swallows UI clicks meant for whatever sits
        // under the pointer.
        _image.raycastTarget = false;
        _rect = go.GetComponent<RectTransform>();
        // Both anchors at (0,0) make anchoredPosition measure from the canvas's bottom-left, the
        // same origin TryGetMousePosition returns.
        _rect.anchorMin = Vector2.zero;
        _rect.anchorMax = Vector2.zero;

        // Starts inactive with _active in step, so the first SetActive(true) really switches it
        // on.
        _root.SetActive(false);
        _active = false;
        Plugin.Logger.LogInfo("VR cursor created.");
        return true;
    }

    private void SetActive(bool active)
    {
        if (_root != null && _active != active)
        {
            _root.SetActive(active);
            _active = active;
        }
    }

    /// <summary>
    /// Picks up the game's current cursor.
    /// </summary>
    private void UpdateImage()
    {
        int type = (int)CursorController._CursorType;
        if (type == _shownType)
            return;
        // Recorded before the lookup, so a type with no usable texture keeps the fallback instead
        // of searching again every frame.
        _shownType = type;

        Texture2D texture = null;
        Vector2 hotspot = default;
        try
        {
            var cursors = CursorController._CursorDatas;
            if (cursors != null)
            {
                for (int i = 0; i < cursors.Length; i++)
                {
                    var cursor = cursors[i];
                    // The first entry with the matching type and a non-null texture wins; matching
                    // entries without a texture are skipped.
                    if (cursor == null || (int)cursor.CursorType != type)
                        continue;
                    if (cursor.Texture != null)
                    {
                        texture = cursor.Texture;
                        hotspot = cursor.Hotspot;
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Could not read the game's cursor: {e.Message}");
        }

        if (texture == null)
        {
            texture = Fallback();
            // Fallback hotspot is its centre: 24x24 gives (12, 12).
            hotspot = new Vector2(texture.width / 2f, texture.height / 2f);
        }

        _image.texture = texture;
        // Example: hotspot (12, 12) on 24x24 gives pivot (0.5, 0.5); hotspot (0, 0) gives pivot
        // (0, 1), putting the top-left corner on the pointer.
        _rect.sizeDelta = new Vector2(texture.width, texture.height);
        // anchoredPosition is measured from the bottom-left corner, but the cursor hotspot has its origin at
        // the top-left, so the Y is flipped.
        _rect.pivot = new Vector2(hotspot.x / texture.width, 1f - hotspot.y / texture.height);
        Plugin.Logger.LogInfo($"VR cursor image: type {type}, {texture.width}x{texture.height}, hotspot {hotspot}.");
    }

    private Texture2D Fallback()
    {
        if (_fallback != null)
            return _fallback;

        const int size = 24;
        var pixels = new Color32[size * size];
        // A centre of 11.5 measures distances to the point between the four middle pixels, keeping
        // the ring symmetric.
        const float center = (size - 1) / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float r = MathF.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                // Radius up to 6 is white, 6 to 9 is a black ring, beyond is transparent.
                pixels[y * size + x] = r <= 6f ? new Color32(255, 255, 255, 255)
                    : r <= 9f ? new Color32(0, 0, 0, 255)
                    : new Color32(0, 0, 0, 0);
            }
        }
        _fallback = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        _fallback.SetPixels32(pixels);
        // Uploads the pixels without building mipmaps and keeps the texture readable.
        _fallback.Apply(false, false);
        return _fallback;
    }

    /// <summary>
    /// The mouse position converted into this Canvas's coordinates (origin bottom-left, pixels). The game's own
    /// window is looked up and its client area used for the conversion.
    /// </summary>
    private bool TryGetMousePosition(out Vector2 position)
    {
        position = default;

        if (_window == IntPtr.Zero)
        {
            // Unscaled time keeps the countdown running even when the game's time scale is zero.
            _windowLookupCooldown -= Time.unscaledDeltaTime;
            if (_windowLookupCooldown > 0)
                return false;
            // The cooldown starts at zero, so the first lookup happens at once; later misses retry
            // once a second.
            _windowLookupCooldown = 1f;
            _window = FindUnityWindow();
            if (_window == IntPtr.Zero)
                return false;
        }

        // Screen coordinates become client-relative ones with the origin at the client area's
        // top-left; any failing call hides the cursor.
        if (!GetCursorPos(out POINT point) || !ScreenToClient(_window, ref point) || !GetClientRect(_window, out RECT client))
            return false;

        int width = client.Right - client.Left, height = client.Bottom - client.Top;
        if (width <= 0 || height <= 0 || point.X < 0 || point.Y < 0 || point.X >= width || point.Y >= height)
            return false;

        // Scales client pixels to Unity's screen size and flips Y. Example: client 1920x1080,
        // screen 1280x720, point (960, 270) gives (640, 720 - 180) = (640, 540).
        position = new Vector2(point.X * (Screen.width / (float)width), Screen.height - point.Y * (Screen.height / (float)height));
        return true;
    }

    // ----- Win32 -----

    private struct POINT
    {
        /// <summary>
        /// Field order matches the Win32 POINT layout, which a C# struct keeps by default when
        /// marshalled.
        /// </summary>
        public int X;
        public int Y;
    }

    private struct RECT
    {
        /// <summary>
        /// Field order matches the Win32 RECT layout expected by GetClientRect.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref POINT point);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
}
