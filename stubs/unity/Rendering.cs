// Stand-in for Unity's scriptable rendering API: RenderPipelineManager's callbacks, ScriptableRenderContext,
// CommandBuffer, RenderTargetIdentifier, Graphics and GL. Nothing is rasterised: clears, Blit and
// CopyTexture act on the textures' pixel buffers; mesh and UI overlay draws are written to the host's
// per-frame draw record (Host.Engine.CurrentFrame).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock { }

    public static class Graphics
    {
        // Runs at once, on the active render texture (the window when none is).
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Run(RenderOps.Fresh());
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            RenderOps.Clear(RenderTexture.ActiveOrScreen(), clearColor, backgroundColor);
        }

        // Queued for the "render thread": run after the frame, or when GetNativeTexturePtr flushes.
        public static void IssuePluginEvent(IntPtr callback, int eventID) => Host.Engine.QueuePluginEvent(callback, eventID);
    }
}

namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }

    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Il2CppSystem.Collections.Generic.List<Camera>> beginContextRendering { get; set; }
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering { get; set; }
    }

    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType _type;
        private readonly Texture _texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { _type = type; _texture = null; }
        public RenderTargetIdentifier(Texture texture) { _type = BuiltinRenderTextureType.None; _texture = texture; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new(type);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new(texture);

        // CameraTarget is the target of the camera being rendered (the window outside a camera render).
        internal Texture Resolve(RenderOps state)
        {
            if (_texture is not null)
            {
                if (_texture is RenderTexture rt && rt != null) rt.Create(); // a render texture is created when first used
                return _texture;
            }
            return _type == BuiltinRenderTextureType.CameraTarget ? RenderOps.CameraTarget() : state.Target;
        }
    }

    // The render context HDRP hands to callbacks. Its commands run at once, so Submit has nothing left to do.
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Run(RenderOps.Context ?? RenderOps.Fresh());
        public void Submit() { }

        public void SetupCameraProperties(Camera camera, bool stereoSetup = false)
        {
            var state = RenderOps.Context ?? RenderOps.Fresh();
            state.Target = camera.Target;
            state.View = camera.worldToCameraMatrix;
            state.Projection = camera.projectionMatrix;
        }

        // The overlay canvases shown on the camera's display, drawn into the context's current target.
        public void DrawUIOverlay(Camera camera)
        {
            var target = RenderOps.Context?.Target ?? camera.Target;
            Host.Engine.Record(new Host.DrawEntry
            {
                Kind = "overlay", Target = RenderOps.Name(target), Camera = camera.name,
                Canvases = Canvas.OverlayCanvases(camera.targetDisplay).Select(c => c.name).ToArray(),
            });
        }
    }

    public class CommandBuffer
    {
        private readonly List<Action<RenderOps>> _commands = new();

        public string name { get; set; } = "";

        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();

        public void SetRenderTarget(RenderTargetIdentifier rt) => _commands.Add(s => s.Target = rt.Resolve(s));

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            _commands.Add(s => RenderOps.Clear(s.Target, clearColor, backgroundColor));

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) =>
            _commands.Add(s => { s.View = view; s.Projection = proj; });

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            if (material is null) throw new ArgumentNullException(nameof(material));
            _commands.Add(s => Host.Engine.Record(new Host.DrawEntry
            {
                Kind = "mesh", Target = RenderOps.Name(s.Target), Mesh = mesh.name, Vertices = mesh.vertexCount,
                Material = material.name, Texture = material.mainTexture != null ? material.mainTexture.name : null,
                View = s.View, Projection = s.Projection,
            }));
        }

        // Dest pixel (x, y) takes the source texel nearest uv = ((x, y) + 0.5) / size * scale + offset.
        // As in Unity, dest becomes the current target.
        public void Blit(Texture source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) => _commands.Add(s =>
        {
            var dst = dest.Resolve(s);
            s.Target = dst;
            Host.Engine.Record(new Host.DrawEntry
            {
                Kind = "blit", Target = RenderOps.Name(dst), Texture = RenderOps.Name(source), Detail = $"scale {scale} offset {offset}",
            });
            if (source == null || dst == null || source.Pixels == null || dst.Pixels == null) return;
            for (int y = 0; y < dst.height; y++)
            {
                float v = (y + 0.5f) / dst.height * scale.y + offset.y;
                int sy = Mathf.Clamp((int)MathF.Floor(v * source.height), 0, source.height - 1);
                for (int x = 0; x < dst.width; x++)
                {
                    float u = (x + 0.5f) / dst.width * scale.x + offset.x;
                    int sx = Mathf.Clamp((int)MathF.Floor(u * source.width), 0, source.width - 1);
                    dst.Pixels[y * dst.width + x] = source.Pixels[sy * source.width + sx];
                }
            }
        });

        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            RenderTargetIdentifier dst, int dstElement, int dstMip, int dstX, int dstY) => _commands.Add(s =>
        {
            Texture from = src.Resolve(s), to = dst.Resolve(s);
            Host.Engine.Record(new Host.DrawEntry
            {
                Kind = "copy", Target = RenderOps.Name(to), Texture = RenderOps.Name(from),
                Detail = $"{srcWidth}x{srcHeight} ({srcX},{srcY}) -> ({dstX},{dstY})",
            });
            if (from != null && to != null) Texture.CopyPixels(from, srcX, srcY, srcWidth, srcHeight, to, dstX, dstY);
        });

        internal void Run(RenderOps state)
        {
            foreach (var command in _commands.ToArray()) command(state);
        }
    }

    // The state commands run against: the bound target and the view and projection set. During a camera
    // render the context's state is shared by everything executed through it.
    internal sealed class RenderOps
    {
        internal static RenderOps Context;   // set while a camera renders
        internal static Camera Camera;       // the camera being rendered

        internal Texture Target;
        internal Matrix4x4 View = Matrix4x4.identity, Projection = Matrix4x4.identity;

        internal static RenderOps Fresh() => new() { Target = RenderTexture.ActiveOrScreen() };

        internal static Texture CameraTarget() => (Camera != null ? Camera.Target : null) ?? RenderTexture.GetScreenBuffer();

        internal static void Begin(Camera camera)
        {
            Camera = camera;
            Context = new RenderOps { Target = camera.Target, View = camera.worldToCameraMatrix, Projection = camera.projectionMatrix };
        }

        internal static void End()
        {
            Camera = null;
            Context = null;
        }

        internal static string Name(Texture t) => t is null ? "(none)" : t.name;

        internal static void Clear(Texture target, bool clearColor, Color color)
        {
            Host.Engine.Record(new Host.DrawEntry { Kind = "clear", Target = Name(target), Detail = clearColor ? ((Color32)color).ToString() : "depth" });
            if (clearColor && target != null) Fill(target, color, 0, 0, target.width, target.height);
        }

        internal static void Fill(Texture target, Color color, int x0, int y0, int w, int h)
        {
            if (target.Pixels == null) return;
            Color32 c = color;
            int left = Math.Max(0, x0), right = Math.Min(target.width, x0 + w);
            for (int y = Math.Max(0, y0); y < Math.Min(target.height, y0 + h) && right > left; y++)
                target.Pixels.AsSpan(y * target.width + left, right - left).Fill(c);
        }
    }
}
