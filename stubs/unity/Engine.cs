// Stand-in for Unity's player loop and engine settings. Host.Engine runs frames for the host, 90 to a
// simulated second: Start, Update, LateUpdate, coroutines, the HDRP render (RenderPipelineManager
// callbacks, each camera's custom or plain render), end-of-frame coroutines, then the queued render-thread
// plug-in events; it keeps the per-frame draw record. Also Time, Application, QualitySettings, SystemInfo,
// Screen, Cursor, WaitForEndOfFrame and GraphicsDeviceType.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Host
{
    // One thing drawn in a frame. Kind: "render" (a camera's plain render: its clear), "custom" (a camera
    // rendered by its HDRP customRender hook), "clear", "mesh" (DrawMesh), "overlay" (DrawUIOverlay),
    // "blit", "copy" (CopyTexture).
    public sealed class DrawEntry
    {
        public string Kind;
        public string Target;           // render target's name ("ScreenBuffer" for the window)
        public string Camera;           // render, custom, overlay
        public string Mesh;             // mesh: mesh name, vertex count, material, its main texture
        public int Vertices;
        public string Material;
        public string Texture;          // mesh: material's main texture; blit, copy: the source
        public string[] Canvases;       // overlay: the canvases drawn, by sorting order
        public Matrix4x4 View, Projection; // mesh: the view and projection it was drawn with
        public string Detail;           // render: clear flags; clear: colour or "depth"; blit, copy: the area

        public override string ToString() => Kind switch
        {
            "mesh" => $"{Target}: mesh {Mesh} ({Vertices} vertices), material {Material}, texture {Texture ?? "none"}",
            "overlay" => $"{Target}: UI overlay via {Camera}: [{string.Join(", ", Canvases)}]",
            "render" or "custom" => $"{Target}: {Kind} camera {Camera}" + (Detail != null ? $" ({Detail})" : ""),
            _ => $"{Target}: {Kind}" + (Texture != null ? $" from {Texture}" : "") + (Detail != null ? $" {Detail}" : ""),
        };
    }

    public static class Engine
    {
        public const int FrameRate = 90;

        private static readonly Queue<(IntPtr Fn, int Id)> s_pluginEvents = new();
        private static readonly HashSet<Coroutine> s_begun = new();
        private static float s_wheel;

        // The previous complete frame's draws, and the one being built.
        public static List<DrawEntry> LastFrame { get; private set; } = new();
        public static List<DrawEntry> CurrentFrame { get; private set; } = new();

        // Exceptions the engine caught from behaviours and render callbacks (Unity logs them and goes on).
        public static List<Exception> Errors { get; } = new();

        // Host-side settings.
        public static bool Focused { get; set; } = true;
        public static int ScreenWidth { get; set; } = 1920;
        public static int ScreenHeight { get; set; } = 1080;
        public static GraphicsDeviceType GraphicsApi { get; set; } = GraphicsDeviceType.Direct3D11;

        // Application.Quit was called (the quit happens at the end of that frame); the engine has quit.
        public static bool QuitRequested { get; internal set; }
        public static bool HasQuit { get; private set; }

        // Wheel notches for the next frame's Mouse.current.scroll (120 raw units a notch).
        public static void Wheel(float notches) => s_wheel += notches;

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !HasQuit; i++) Frame();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Mouse.current.scroll.Value = new Vector2(0f, s_wheel * 120f);
            s_wheel = 0f;

            foreach (var b in Behaviours())
                if (b != null && !b.Started && b.isActiveAndEnabled) { b.Started = true; Call(b, "Start"); }
            foreach (var b in Behaviours())
                if (b != null && b.Started && b.isActiveAndEnabled) Call(b, "Update");
            foreach (var b in Behaviours())
                if (b != null && b.Started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            StepCoroutines(false);
            Render();
            StepCoroutines(true);
            FlushPluginEvents();

            Mouse.current.scroll.Value = default;
            LastFrame = CurrentFrame;
            CurrentFrame = new List<DrawEntry>();
            if (QuitRequested) Quit();
        }

        // OnApplicationQuit to every behaviour, then every object destroyed; the render thread drains.
        public static void Quit()
        {
            if (HasQuit) return;
            foreach (var b in Behaviours())
                if (b != null) Call(b, "OnApplicationQuit");
            DestroyAll();
            FlushPluginEvents();
            HasQuit = true;
        }

        // Runs the queued GL.IssuePluginEvent calls in order, as the render thread would, through the
        // native pointer (a plug-in's pointer to a managed delegate reaches it through its thunk).
        public static unsafe void FlushPluginEvents()
        {
            while (s_pluginEvents.Count > 0)
            {
                var (fn, id) = s_pluginEvents.Dequeue();
                ((delegate* unmanaged[Stdcall]<int, void>)fn)(id);
            }
        }

        internal static void Record(DrawEntry entry) => CurrentFrame.Add(entry);

        internal static void QueuePluginEvent(IntPtr fn, int id) => s_pluginEvents.Enqueue((fn, id));

        private static void DestroyAll()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go != null && go.transform.parent == null) UnityEngine.Object.Destroy(go);
        }

        // Every behaviour on a live object, in creation order, taken before any is called.
        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.Components)
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        private static void Call(MonoBehaviour b, string message) => Guard(() => b.Send(message));

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: { } ie } ? ie : e;
                Errors.Add(inner);
                Console.Error.WriteLine($"[Error  :     Unity] {inner}");
            }
        }

        // Coroutines resume once a frame: after LateUpdate, or after rendering for WaitForEndOfFrame.
        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (var b in Behaviours())
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                foreach (var c in b.Coroutines.ToArray())
                {
                    if (c.Done || (s_begun.Contains(c) && c.Routine.Current is WaitForEndOfFrame) != endOfFrame) continue;
                    s_begun.Add(c);
                    bool more = false;
                    Guard(() => more = c.Routine.MoveNext());
                    if (!more) c.Done = true;
                }
                foreach (var c in b.Coroutines.Where(c => c.Done).ToArray())
                {
                    b.Coroutines.Remove(c);
                    s_begun.Remove(c);
                }
            }
        }

        // HDRP's frame: beginContextRendering with the cameras, then each camera by depth, its custom
        // render hook or a plain render, followed by endCameraRendering.
        private static void Render()
        {
            HDCamera.Prune();
            var cameras = UnityEngine.Camera.Rendered();
            var context = new ScriptableRenderContext();
            var list = new Il2CppSystem.Collections.Generic.List<UnityEngine.Camera>();
            foreach (var cam in cameras) list.Add(cam);
            Guard(() => RenderPipelineManager.beginContextRendering?.Invoke(context, list));
            foreach (var cam in cameras)
            {
                if (cam == null) continue;
                RenderOps.Begin(cam);
                var hd = HDCamera.GetOrCreate(cam);
                hd.Update();
                var data = cam.GetComponent<HDAdditionalCameraData>();
                if (data != null && data.customRender != null)
                {
                    Record(new DrawEntry { Kind = "custom", Target = RenderOps.Name(cam.Target), Camera = cam.name });
                    Guard(() => data.customRender.Invoke(context, hd));
                }
                else Guard(cam.PlainRender);
                Guard(() => RenderPipelineManager.endCameraRendering?.Invoke(context, cam));
                RenderOps.End();
            }
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime => 1f / Host.Engine.FrameRate;
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)frameCount / Host.Engine.FrameRate;
        public static float unscaledTime => time;
    }

    public static class Application
    {
        public static bool isFocused => Host.Engine.Focused;
        public static int targetFrameRate { get; set; } = -1;

        // As in Unity, the player quits at the end of the frame.
        public static void Quit() => Host.Engine.QuitRequested = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Host.Engine.GraphicsApi;
    }

    public static class Screen
    {
        public static int width => Host.Engine.ScreenWidth;
        public static int height => Host.Engine.ScreenHeight;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public sealed class WaitForEndOfFrame { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, PlayStation4 = 13, XboxOne = 14, Metal = 16,
        OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23,
    }
}
