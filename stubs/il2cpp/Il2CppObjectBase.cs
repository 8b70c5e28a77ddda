// Stand-in for Il2CppInterop's object base and Il2CppSystem.Object/Type: every interop object has a
// unique native pointer, and casts between interop types check the object's real type.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Pointer comes from a shared counter stepped by 16, not a native object address as in
    /// Il2CppInterop; TryCast and Cast are plain managed as-checks here.
    /// </summary>
    public class Il2CppObjectBase
    {
        private static long s_next;
        private readonly IntPtr _pointer = (IntPtr)(Interlocked.Increment(ref s_next) * 16);

        public IntPtr Pointer => _pointer;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }

    public sealed class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;

        public override bool Equals(object obj) => obj is Type t && t.Managed == Managed;
        public override int GetHashCode() => Managed.GetHashCode();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}
