// Stand-in for Il2CppInterop's ClassInjector: it records which managed types were injected into
// Il2Cpp, so that BasePlugin.AddComponent can refuse the others as the real runtime does.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        if (!typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T)))
            throw new ArgumentException($"{typeof(T).FullName} does not derive from an Il2Cpp type");
        lock (Registered) Registered.Add(typeof(T));
    }

    // The game's and Unity's own types (the stand-ins in this assembly) are native to Il2Cpp.
    internal static bool IsRegistered(Type type)
    {
        if (type.Assembly == typeof(ClassInjector).Assembly) return true;
        lock (Registered) return Registered.Contains(type);
    }
}
