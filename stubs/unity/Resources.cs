// Stand-in for Unity's Resources: the engine's built-in resources by path, of which the one asked for is
// the legacy runtime font. An unknown path or a type that does not match gives null.
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace UnityEngine;

public static class Resources
{
    private static readonly Dictionary<string, Object> s_builtin = new();

    public static Object GetBuiltinResource(Il2CppSystem.Type type, string path)
    {
        if (!s_builtin.TryGetValue(path, out var found) || found == null)
        {
            found = path switch
            {
                "LegacyRuntime.ttf" => new Font { name = "LegacyRuntime" },
                _ => null,
            };
            if (found is null) return null;
            s_builtin[path] = found;
        }
        return type.Managed.IsInstanceOfType(found) ? found : null;
    }

    public static T GetBuiltinResource<T>(string path) where T : Object => GetBuiltinResource(Il2CppType.Of<T>(), path) as T;
}
