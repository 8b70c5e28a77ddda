using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VRisingVR;

// Loads the openvr_api build shipped in the plugin directory and routes this assembly's openvr_api
// imports to it.
internal static class OpenVRLoader
{
    private static IntPtr s_handle;

    public static bool Setup(string pluginDir)
    {
        string path = Path.Combine(pluginDir, "openvr_api.dll");
        // Loaded by full path from the plugin directory rather than by search, so this build is
        // the one used.
        if (!NativeLibrary.TryLoad(path, out s_handle))
        {
            Plugin.Logger.LogError($"Could not load {path}. VR disabled.");
            return false;
        }

        // Bind this assembly's "openvr_api" P/Invokes to the build loaded above.
        NativeLibrary.SetDllImportResolver(typeof(OpenVRLoader).Assembly, Resolve);
        return true;
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        => name == "openvr_api" ? s_handle : IntPtr.Zero;
}
