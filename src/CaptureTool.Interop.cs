using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace VRisingVR;

internal static partial class CaptureTool
{
    /// <summary>The PNG bytes the engine hands back as an interop array, copied into a managed array for File.WriteAllBytes.</summary>
    private static byte[] ToManaged(Il2CppStructArray<byte> bytes) => bytes.AsSpan().ToArray();
}
