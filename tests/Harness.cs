using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The plug-in loads once per process (its statics and the one import resolver per assembly), so the
// tests share one loaded plug-in and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRisingVR.Tests;

/// <summary>Plays the hosts around the plug-in as the start does: BepInEx loads it, the game runs frames,
/// the player presses keys and moves the headset.</summary>
internal static class Harness
{
    public static readonly List<string> Log = new();
    private static bool s_loaded;

    public static VRRig Rig => UnityEngine.Object.FindObjectsOfType<VRRig>().Single();

    /// <summary>Loads the plug-in once, then puts the state every test starts from in place: default
    /// settings, keys up, a tracked headset looking ahead, VR running in the main menu.</summary>
    public static void Fresh()
    {
        if (!s_loaded)
        {
            s_loaded = true;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), $"vrisingvr-tests-{Environment.ProcessId}");
            Directory.CreateDirectory(Paths.ConfigPath);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Paths.BepInExRootPath, true);
            Native.Load(AppContext.BaseDirectory);
            ManualLogSource.LineWritten += line => { lock (Log) Log.Add(line); };
            Game.BuildMenu();
            new Plugin().Load();
        }
        Desktop.Reset();
        Headset.SetPresent(true);
        Headset.SetPoseValid(true);
        Headset.SetPose(0f, 0f);
        Engine.GraphicsApi = GraphicsDeviceType.Direct3D11;
        Engine.Focused = true;
        foreach (var field in typeof(Settings).GetFields())
            if (field.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        if (Game.Client != null) Game.BuildMenu();
        Frames(1);
        if (!Headset.State.Initialized) Press("F8");
        Frames(50);
        Log.Clear();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Headset.SetClock(Time.unscaledTime);
            Engine.Frame();
        }
    }

    public static void Press(string key)
    {
        Desktop.KeyDown(key);
        Frames(1);
        Desktop.KeyUp(key);
    }

    /// <summary>Loads the world and runs until the plug-in has seen it: it checks the scenes twice a second
    /// and looks the game's client world up at most once a second.</summary>
    public static void World()
    {
        Game.LoadWorld();
        Frames(100);
    }

    public static bool Logged(string text) => Log.Any(line => line.Contains(text));

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

    public static object Call(Type type, string name, params object[] args) =>
        type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(null, args);
}
