// The start: does the hosts' part around the plug-in and no more. It lays out nothing the build has
// not (the plug-in sits in BepInEx/plugins/VRisingVR/ beside this program), sets BepInEx's paths,
// builds the game's main menu, loads the [BepInPlugin] class as BepInEx's chainloader does, then runs
// frames and plays the commands read from standard input as the player's keyboard, mouse and headset.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Host;
using UnityEngine;
using UnityEngine.Rendering;

// BepInEx's root is placed beside the executable rather than in the working directory, so the
// folders under it do not depend on where the host is started.
var root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
var pluginDir = Path.Combine(root, "plugins", "VRisingVR");
// This must be set before the next line, because ConfigPath and PluginPath are built from the root
// unless they have been set separately.
Paths.BepInExRootPath = root;
// This makes sure the folder exists so that the "config" command's GetFiles does not throw
// DirectoryNotFoundException before any plug-in has saved.
Directory.CreateDirectory(Paths.ConfigPath);
Native.Load(pluginDir);
// The headset's presence is only set when SteamVR is loaded; passing --no-headset sets it to
// absent.
if (Native.HaveSteamVR) Headset.SetPresent(!args.Contains("--no-headset"));
int api = Array.IndexOf(args, "--graphics-api");
// The flag needs a name after it, which Enum.Parse matches without regard to case.
if (api >= 0) Engine.GraphicsApi = Enum.Parse<GraphicsDeviceType>(args[api + 1], true);
// The menu is built before any plug-in is constructed, so each plug-in's Load runs with the menu
// already in place.
Game.BuildMenu();

// BepInEx's chainloader: every plug-in class in the plug-in folder's assemblies is constructed and loaded.
foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
{
    Assembly assembly;
    try { assembly = Assembly.LoadFrom(file); }
    catch (BadImageFormatException) { continue; }   // the native libraries beside it
    // Each plug-in type is created through its parameterless constructor; the BasePlugin
    // constructor reads [BepInPlugin] and opens <GUID>.cfg before Load is called.
    foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        ((BasePlugin)Activator.CreateInstance(type)).Load();
}

string line;
// Input is read until it runs out or the engine quits; a line read after a quit is dropped without
// being played.
while ((line = Console.ReadLine()) != null && !Engine.HasQuit)
{
    // Runs of spaces give no empty words, so "  press   W" becomes press and W; tabs are not
    // split.
    var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0 || word[0].StartsWith('#')) continue;
    // A missing word gives the default and a bad number throws FormatException. For example,
    // "frames" alone runs 1 frame, while "frames 2.9" runs (int)2.9 = 2.
    float F(int i, float otherwise = 0f) => word.Length > i ? float.Parse(word[i], System.Globalization.CultureInfo.InvariantCulture) : otherwise;
    try
    {
        switch (word[0])
        {
            case "frames": Run((int)F(1, 1)); break;
            // The key is down for one frame and up on the next, so a press takes two frames;
            // "hold" and "release" leave the key state in place until a later command changes it.
            case "press": Desktop.KeyDown(word[1]); Run(1); Desktop.KeyUp(word[1]); Run(1); break;
            case "hold": Desktop.KeyDown(word[1]); break;
            case "release": Desktop.KeyUp(word[1]); break;
            case "mouse": Desktop.SetCursor((int)F(1), (int)F(2)); break;
            case "wheel": Engine.Wheel(F(1)); break;
            case "click": Console.WriteLine("click: " + Ui.Click(F(1), F(2))); break;
            case "ui": foreach (var entry in Ui.List()) Console.WriteLine(entry); break;
            case "world": Game.LoadWorld(); break;
            case "menu": Game.BuildMenu(); break;
            // Any of the five numbers that is left out counts as 0.
            case "head": Headset.SetPose(F(1), F(2), F(3), F(4), F(5)); break;
            // Any word other than "found" marks the pose as not valid.
            case "headset": Headset.SetPoseValid(word[1] == "found"); break;
            case "vr": Headset.QueueEvent(word[1]); break;
            case "status": Status(); break;
            // Single requires exactly one .cfg in the config folder and throws
            // InvalidOperationException otherwise, which this catch does not handle.
            case "config": Console.Write(File.ReadAllText(Directory.GetFiles(Paths.ConfigPath, "*.cfg").Single())); break;
            case "quit": Engine.Quit(); break;
            default: Console.WriteLine($"unknown command '{word[0]}'"); break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        // Only these three exception kinds are reported and skipped; any other exception leaves
        // the loop.
        Console.WriteLine($"bad command '{line}': {e.Message}");
    }
}
// When input ends before a "quit" command, this shuts the engine down once.
if (!Engine.HasQuit) Engine.Quit();

static void Run(int frames)
{
    // The loop stops early when a frame quits the engine.
    for (int i = 0; i < frames && !Engine.HasQuit; i++)
    {
        // The compositor's clock follows the game's simulated time.
        if (Native.HaveSteamVR) Headset.SetClock(Time.unscaledTime);
        Engine.Frame();
    }
}

static void Status()
{
    if (!Native.HaveSteamVR)
    {
        Console.WriteLine("SteamVR: openvr_api.dll is not in the plug-in's folder");
        return;
    }
    var vr = Headset.State;
    Console.WriteLine($"SteamVR: {(vr.Initialized ? "running" : "not running")}, submits left {vr.LeftSubmits} right {vr.RightSubmits}, " +
                      $"presents {vr.Presents}, dropped {vr.Dropped}, submit errors {vr.SubmitErrors}, shutdowns {vr.Shutdowns}");
    if (vr.LeftPose != null)
    {
        var (yaw, pitch) = Headset.YawPitch(vr.LeftPose);
        // Indices 3, 7 and 11 form the last column of a row-major 3×4 pose, which is its position,
        // as in OpenVR's HmdMatrix34_t.
        Console.WriteLine($"last submitted pose: yaw {yaw:F1} pitch {pitch:F1} at ({vr.LeftPose[3]:F2}, {vr.LeftPose[7]:F2}, {vr.LeftPose[11]:F2})");
    }
    foreach (var o in Headset.Overlays)
        Console.WriteLine($"overlay {o.Key}: {(o.Visible ? "visible" : "hidden")}, width {o.Width:F2} m, texture sets {o.TextureSets}" +
                          (o.Transform != null ? $", at ({o.Transform[3]:F2}, {o.Transform[7]:F2}, {o.Transform[11]:F2})" : ", not placed"));
    foreach (var camera in UnityEngine.Object.FindObjectsOfType<Camera>())
        Console.WriteLine($"camera {camera.name}: {(camera.enabled ? "enabled" : "disabled")}, position {camera.transform.position}, " +
                          $"rotation {camera.transform.eulerAngles}, fov {camera.fieldOfView:F1}, near {camera.nearClipPlane:F2}, far {camera.farClipPlane:F1}");
    // GroupBy keeps the order in which each target first appears in the last frame.
    foreach (var target in Engine.LastFrame.GroupBy(e => e.Target))
    {
        Console.WriteLine($"drawn into {target.Key}:");
        foreach (var entry in target) Console.WriteLine("  " + entry);
    }
    Console.WriteLine($"frame cap {Application.targetFrameRate}, VSync {QualitySettings.vSyncCount}");
}
