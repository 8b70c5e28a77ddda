// Stand-in for Unity's Mesh: keeps copies of the vertex data it is given, which the renderer stand-in
// records when the mesh is drawn. Attribute arrays must match the vertex count, as Unity requires.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Mesh : Object
{
    internal Vector3[] Vertices = Array.Empty<Vector3>();
    internal Vector2[] Uv = Array.Empty<Vector2>();
    internal Color32[] Colors32 = Array.Empty<Color32>();
    internal int[] Triangles = Array.Empty<int>();
    internal bool Dynamic;

    public int vertexCount => Vertices.Length;

    public void MarkDynamic() => Dynamic = true;

    public Il2CppStructArray<Vector3> vertices
    {
        get => (Vector3[])Vertices.Clone();
        set => Vertices = value.AsSpan().ToArray();
    }

    public Il2CppStructArray<Vector2> uv
    {
        get => (Vector2[])Uv.Clone();
        set => Uv = CheckCount(value.AsSpan().ToArray(), "uv");
    }

    public Il2CppStructArray<Color32> colors32
    {
        get => (Color32[])Colors32.Clone();
        set => Colors32 = CheckCount(value.AsSpan().ToArray(), "colors32");
    }

    public Il2CppStructArray<int> triangles
    {
        get => (int[])Triangles.Clone();
        set
        {
            var indices = value.AsSpan().ToArray();
            // Here a count that is not a multiple of 3, or an index past the vertex count, throws
            // ArgumentException, where Unity logs an error instead.
            if (indices.Length % 3 != 0) throw new ArgumentException("Mesh.triangles: the index count must be a multiple of 3.");
            foreach (var i in indices)
                if ((uint)i >= (uint)Vertices.Length)
                    throw new ArgumentException($"Mesh.triangles: index {i} is out of bounds of {Vertices.Length} vertices.");
            Triangles = indices;
        }
    }

    /// <summary>
    /// A count that differs from the vertex count throws here, where Unity logs an error instead.
    /// </summary>
    private T[] CheckCount<T>(T[] values, string what) => values.Length == Vertices.Length ? values
        : throw new ArgumentException($"Mesh.{what} is out of bounds: {values.Length} values for {Vertices.Length} vertices.");
}
