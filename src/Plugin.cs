using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VRisingVR
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("VRising.exe")]
    public class Plugin : BasePlugin
    {
        public const string Guid = "vrisingvr.tabletop";
        public const string Name = "VRisingVR Passthrough";
        public const string Version = "1.1.1";

        internal static new BepInEx.Logging.ManualLogSource Logger;

        public override void Load()
        {
            // Assigned first because Settings and the loader may log.
            Logger = base.Log;
            Settings.Bind(Config);

            // Load openvr_api.dll from this plugin's folder before anything calls OpenVR.System.
            if (!OpenVRLoader.Setup(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location)))
                return;

            // The VRRig MonoBehaviour must be visible to both Mono code and Il2Cpp.
            ClassInjector.RegisterTypeInIl2Cpp<VRRig>();

            // Must live on a GameObject — MonoBehaviour.Update/OnGUI aren't invoked otherwise.
            AddComponent<VRRig>();

            Logger.LogInfo($"{Name} {Version} loaded. Press {Settings.ToggleKey.Value} to toggle VR.");
        }
    }
}
