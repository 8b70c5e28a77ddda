// Stand-in for Unity's SceneManager: the scenes the host has loaded, in load order. Unloading a scene
// destroys its objects, except those kept with DontDestroyOnLoad.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal Scene(string name) => this.name = name;

    public string name { get; }
    public bool isLoaded => name != null && SceneManager.Loaded.Contains(name);
}

public static class SceneManager
{
    internal static readonly List<string> Loaded = new();

    // New objects belong to the scene loaded last.
    internal static string ActiveSceneName => Loaded.Count > 0 ? Loaded[Loaded.Count - 1] : null;

    public static int sceneCount => Loaded.Count;

    public static Scene GetSceneAt(int index) => new(Loaded[index]);

    // Host side: a scene is loaded (objects made afterwards belong to it) or unloaded.
    public static void HostLoad(string name)
    {
        if (!Loaded.Contains(name)) Loaded.Add(name);
    }

    public static void HostUnload(string name)
    {
        Loaded.Remove(name);
        foreach (var go in GameObject.All.ToArray())
            if (go != null && go.SceneName == name && !go.transform.root.gameObject.Persistent && go.transform.parent == null)
                Object.Destroy(go);
    }
}
