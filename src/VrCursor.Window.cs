using System;
using System.Text;

namespace VRisingVR;

internal sealed partial class VrCursor
{
    /// <summary>
    /// The game's own window: the top-level window that belongs to this process and has Unity's window
    /// class. IntPtr.Zero when there is none (yet).
    /// </summary>
    private static IntPtr FindUnityWindow()
    {
        var found = IntPtr.Zero;
        uint process = (uint)Environment.ProcessId;
        var className = new StringBuilder(64);
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out uint owner);
            if (owner != process) return true;
            className.Clear();
            GetClassName(window, className, className.Capacity);
            if (className.ToString() != "UnityWndClass") return true;
            found = window;
            // Returning false stops the enumeration at the first match.
            return false;
        }, IntPtr.Zero);
        return found;
    }
}
