using System.Collections;
using UnityEngine;

namespace VRisingVR;

/// <summary>Runs a callback at the end of every frame and logs its failures.</summary>
internal static class EndOfFrame
{
    public static IEnumerator Loop(System.Action callback)
    {
        // A single wait object is reused for every frame.
        var wait = new WaitForEndOfFrame();
        while (true)
        {
            yield return wait;
            // A failing callback is logged and the loop keeps going, so one error does not stop
            // the later frames.
            try { callback(); }
            catch (System.Exception e) { Plugin.Logger.LogError($"End-of-frame callback failed: {e}"); }
        }
    }
}
