// Stand-in for Unity.Mathematics (float3, float4, quaternion) and Unity.Transforms (Translation): plain
// unmanaged structs with the real field layouts, as the game's component data holds them.
namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new(v.x, v.y, v.z);
    }

    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct quaternion
    {
        public float4 value;

        public quaternion(float x, float y, float z, float w) => value = new float4(x, y, z, w);

        public static quaternion identity => new(0f, 0f, 0f, 1f);
    }
}

namespace Unity.Transforms
{
    public struct Translation
    {
        public Unity.Mathematics.float3 Value;
    }
}
