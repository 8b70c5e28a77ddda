// Stand-in for the game's content, built on the host side: the main menu with the game's isometric
// camera and cursor images, and the world scene with the client world "Client_0" (the top-down camera
// entity, the cursor entity, three characters with overhead HUD entries on the game's HUD canvases),
// all kept consistent with the Unity camera. A behaviour in the world scene plays the game's HUD
// systems each frame: it projects each character's bar point into its entry and its Data record.
using System;
using System.Collections.Generic;
using System.Text;
using ProjectM;
using ProjectM.UI;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host;

public static class Game
{
    public const string MenuScene = "MainMenu", WorldScene = "VRisingWorld", ClientWorld = "Client_0";
    public const float Zoom = 14f, PitchRad = 0.8f, YawRad = Mathf.PI / 4f, LookAtHeight = 1.5f, HealthBarHeight = 2.2f;
    public const float FieldOfView = 40f;

    public sealed class Character
    {
        public string Name;
        public int Level;
        public CharacterHUDEntryType Type;
        public Entity Entity;
        public float Health, RecentDamage, Cast;   // fills; Cast -1 when not casting
        public CharacterHUDEntry Entry;
        public Vector3 Position;                   // Translation, as of the last update
        public Vector2 BarPixel;                   // where the game camera sees the bar point
        public bool Visible;
    }

    private static readonly List<Character> s_characters = new();

    public static Camera Camera { get; private set; }
    public static World Client { get; private set; }
    public static Entity CursorEntity { get; private set; }
    public static IReadOnlyList<Character> Characters => s_characters;

    // The pose of the game's camera: the pivot is the player's feet (the origin) plus the look-at height.
    public static Vector3 Pivot => Vector3.up * LookAtHeight;
    public static Quaternion CameraRotation => Quaternion.Euler(PitchRad * Mathf.Rad2Deg, YawRad * Mathf.Rad2Deg, 0f);
    public static Vector3 CameraPosition => Pivot - CameraRotation * Vector3.forward * Zoom;

    public static void BuildMenu()
    {
        UnloadWorld();
        if (Camera == null)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            Object.DontDestroyOnLoad(go);
            Camera = go.AddComponent<Camera>();
            Camera.fieldOfView = FieldOfView;
            Camera.nearClipPlane = 0.3f;
            Camera.farClipPlane = 1000f;
            Camera.depth = 0f;
            go.AddComponent<HDAdditionalCameraData>();
        }
        Camera.transform.SetPositionAndRotation(CameraPosition, CameraRotation);

        var cursors = CursorController._CursorDatas;
        if (cursors == null || Array.Exists(cursors, c => c.Texture == null))
            CursorController._CursorDatas = new[]
            {
                CursorImage(CursorType.Default, new Vector2(1f, 1f), Arrow),
                CursorImage(CursorType.Normal, new Vector2(16f, 16f), Ring),
            };
        CursorController._CursorType = CursorType.Default;

        // The game starts in the menu and applies its own frame pacing for it.
        SettingsManager._ClientSettings ??= new ClientSettings();
        SettingsManager._ClientSettings.GraphicSettings.SetFPSLimit(false);
    }

    public static void LoadWorld()
    {
        if (Camera == null) BuildMenu();
        else if (Client != null) UnloadWorld();   // loading again starts a fresh world
        SceneManager.HostUnload(MenuScene);
        SceneManager.HostLoad(WorldScene);
        Client = new World(ClientWorld);
        var em = Client.EntityManager;

        Camera.transform.SetPositionAndRotation(CameraPosition, CameraRotation);
        var camera = em.CreateEntity();
        em.AddComponentData(camera, new TopdownCameraState
        {
            Current = new() { LookAtRootPos = Pivot, Zoom = Zoom, Pitch = PitchRad },
            Yaw = YawRad,
        });
        em.AddComponentData(camera, new TopdownCamera { LookAtHeight = LookAtHeight });
        em.AddComponentData(camera, new Translation { Value = CameraPosition });
        Client.AddSystemManaged(new LocalUserSystem { _CameraType = ProjectM.CameraType.Topdown, _CameraEntity = camera });

        // The aim point: on the ground 4 m ahead of the player, along the camera's heading.
        Vector3 aim = Quaternion.Euler(0f, YawRad * Mathf.Rad2Deg, 0f) * Vector3.forward * 4f;
        CursorEntity = em.CreateEntity();
        em.AddComponentData(CursorEntity, new CursorPosition
        {
            WorldPosition = aim, WorldPositionPlayerPlane = aim, WorldPositionPlayerPlaneTerrainProjection = aim,
        });
        CursorController._CursorType = CursorType.Normal;

        // The HUD: a plain root holding the overhead entries' canvas and the SCT canvas beside it.
        var hud = new GameObject("HUDCanvas").transform;
        var entries = OverlayCanvas("CharacterHUDEntries", hud, 10);
        OverlayCanvas("SCTWindow", hud, 11);
        Spawn(em, entries, "Alucard", 30, CharacterHUDEntryType.LocalPlayer, Vector3.zero, 1f, 1f, -1f);
        Spawn(em, entries, "Mina", 28, CharacterHUDEntryType.Player, new Vector3(-3f, 0f, 3f), 0.6f, 0.75f, -1f);
        Spawn(em, entries, "Bandit Thug", 16, CharacterHUDEntryType.Unit, new Vector3(6f, 0f, 2f), 0.3f, 0.45f, 0.4f);

        var get = Client.AddSystemManaged(new GetCharacterHUDSystem
        {
            Entries = new NativeArray<CharacterHUDEntry.Data>(new CharacterHUDEntry.Data[s_characters.Count], Allocator.Persistent),
        });
        Client.AddSystemManaged(new SetCharacterHUDSystem { EntriesParent = entries, _CharacterHUDSystem = get });
        new GameObject("GameSystems").AddComponent<GameSystems>();
        UpdateHud();
    }

    // Back to the main menu: the client world is disposed and the world scene unloaded.
    public static void UnloadWorld()
    {
        Client?.Dispose();
        Client = null;
        CursorEntity = Entity.Null;
        s_characters.Clear();
        SceneManager.HostUnload(WorldScene);
        SceneManager.HostLoad(MenuScene);
        CursorController._CursorType = CursorType.Default;
    }

    public static string Describe()
    {
        var text = new StringBuilder(Client == null ? "game: main menu" : $"game: world {ClientWorld}");
        if (Camera != null)
            text.Append($", camera at {Camera.transform.position} pitch {PitchRad * Mathf.Rad2Deg:F1} yaw {YawRad * Mathf.Rad2Deg:F1} zoom {Zoom}");
        text.Append($", cursor {CursorController._CursorType}");
        if (Client != null)
        {
            text.Append($", aim {(Vector3)Client.EntityManager.GetComponentData<CursorPosition>(CursorEntity).WorldPosition}");
            foreach (var c in s_characters)
                text.Append($"\n  {c.Name} (level {c.Level}, {c.Type}) at {c.Position}, health {c.Health:F2}" +
                            (c.Cast >= 0f ? $", casting {c.Cast:F2}" : "") +
                            (c.Visible ? $", bar at pixel {c.BarPixel}" : ", off screen"));
        }
        return text.ToString();
    }

    // The game's HUD systems: each character's bar point (Translation + up * HealthBarHeight) as the
    // game camera sees it, in overlay-canvas pixels, into its entry and its Data record.
    internal static void UpdateHud()
    {
        if (Client == null || !Client.IsCreated || Camera == null) return;
        var em = Client.EntityManager;
        var entries = Client.GetExistingSystemManaged<GetCharacterHUDSystem>().Entries;
        Matrix4x4 view = Camera.worldToCameraMatrix, projection = Camera.projectionMatrix;
        for (int i = 0; i < s_characters.Count; i++)
        {
            var c = s_characters[i];
            if (c.Entry == null || !em.Exists(c.Entity)) continue;
            c.Position = em.GetComponentData<Translation>(c.Entity).Value;
            Vector3 eye = view.MultiplyPoint3x4(c.Position + Vector3.up * em.GetComponentData<CharacterHUD>(c.Entity).HealthBarHeight);
            Vector3 ndc = projection.MultiplyPoint(eye);
            c.BarPixel = new Vector2((ndc.x + 1f) * 0.5f * Screen.width, (ndc.y + 1f) * 0.5f * Screen.height);
            c.Visible = eye.z < -Camera.nearClipPlane && Mathf.Abs(ndc.x) <= 1.1f && Mathf.Abs(ndc.y) <= 1.1f;

            c.Entry.gameObject.SetActive(c.Visible);
            c.Entry.GetComponent<RectTransform>().anchoredPosition = c.BarPixel;
            c.Entry.Health.Image.fillAmount = c.Health;
            c.Entry.Health.RecentDamageTakenImage.fillAmount = c.RecentDamage;
            if (c.Entry.CastBar != null)
            {
                c.Entry.CastBar.gameObject.SetActive(c.Cast >= 0f);
                c.Entry.CastBar.CastBarFill.fillAmount = Mathf.Max(c.Cast, 0f);
            }

            entries[i] = new CharacterHUDEntry.Data
            {
                Entity = c.Entity,
                LastFrame = Time.frameCount,
                Rotation = Unity.Mathematics.quaternion.identity,
                Position = c.Position,
                HealthFill = c.Health,
                RecentDamageFill = c.RecentDamage,
                CastFill = c.Entry.CastBar != null && c.Cast >= 0f ? c.Cast : -1f,
                PrefabType = (int)c.Type,
                Entry = c.Entry.Pointer,
                Visible = c.Visible,
            };
        }
    }

    private static void Spawn(EntityManager em, Transform parent, string name, int level, CharacterHUDEntryType type,
                              Vector3 feet, float health, float recentDamage, float cast)
    {
        var entity = em.CreateEntity();
        em.AddComponentData(entity, new Translation { Value = feet });
        em.AddComponentData(entity, new CharacterHUD { HealthBarHeight = HealthBarHeight });

        // The entry sits at the bar point (anchored at the canvas's bottom-left corner, in pixels);
        // the health bar is centred on it, the name above, the level to its left, the cast bar below.
        var root = Node("CharacterHUDEntry", parent, Vector2.zero, Vector2.zero);
        root.anchorMin = root.anchorMax = Vector2.zero;
        var entry = root.gameObject.AddComponent<CharacterHUDEntry>();
        entry.EntryType = type;
        var content = Node("Content", root, Vector2.zero, Vector2.zero);
        entry.RootCanvasGroup = content.gameObject.AddComponent<CanvasGroup>();

        var size = new Vector2(294f, 16f);   // the frame is 300 px wide, the game's normal bar
        var bar = Node("HealthBar", content, Vector2.zero, size);
        entry.Health = bar.gameObject.AddComponent<HealthBar>();
        entry.Health.FrameImage = Picture("Frame", bar, size + new Vector2(6f, 6f), new Color(0.08f, 0.05f, 0.05f, 0.9f));
        entry.Health.RecentDamageTakenImage = Picture("RecentDamage", bar, size, new Color(1f, 0.85f, 0.6f, 1f));
        entry.Health.Image = Picture("Fill", bar, size, type switch
        {
            CharacterHUDEntryType.LocalPlayer => new Color(0.35f, 0.8f, 0.3f, 1f),
            CharacterHUDEntryType.Player => new Color(0.3f, 0.55f, 0.95f, 1f),
            _ => new Color(0.85f, 0.15f, 0.1f, 1f),
        });
        Label("Name", content, new Vector2(0f, 28f), new Vector2(300f, 28f), 20f, TextAlignmentOptions.Center, name);
        Label("Level", content, new Vector2(-172f, 0f), new Vector2(36f, 22f), 18f, TextAlignmentOptions.Right, level.ToString());
        if (cast >= 0f)
        {
            var castNode = Node("CastBar", content, new Vector2(0f, -22f), new Vector2(200f, 10f));
            entry.CastBar = castNode.gameObject.AddComponent<CastBar>();
            entry.CastBar.CastBarFill = Picture("CastBarFill", castNode, new Vector2(200f, 10f), new Color(1f, 0.7f, 0.2f, 1f));
        }

        s_characters.Add(new Character
        {
            Name = name, Level = level, Type = type, Entity = entity, Position = feet,
            Health = health, RecentDamage = recentDamage, Cast = cast, Entry = entry,
        });
    }

    private static RectTransform Node(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static Image Picture(string name, Transform parent, Vector2 size, Color color)
    {
        var image = Node(name, parent, Vector2.zero, size).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private static void Label(string name, Transform parent, Vector2 position, Vector2 size, float fontSize,
                              TextAlignmentOptions alignment, string content)
    {
        var text = Node(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.alignment = alignment;
        text.color = Color.white;
        text.raycastTarget = false;
        text.text = content;
    }

    private static Transform OverlayCanvas(string name, Transform parent, int sortingOrder)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;
        return go.transform;
    }

    // A 32x32 cursor image drawn by shape(x, y) with y counted from the top, as cursor hotspots are.
    private static CursorData CursorImage(CursorType type, Vector2 hotspot, Func<int, int, Color32> shape)
    {
        const int size = 32;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[(size - 1 - y) * size + x] = shape(x, y);
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = $"Cursor{type}", hideFlags = HideFlags.DontUnloadUnusedAsset };
        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return new CursorData { CursorType = type, Texture = texture, Hotspot = hotspot };
    }

    // The menu pointer: a white wedge with a black outline, its tip at (1, 1).
    private static Color32 Arrow(int x, int y)
    {
        float edge = 1f + (y - 1) * 0.55f;
        if (y < 1 || y > 22 || x < 1 || x > edge + 1f) return default;
        bool outline = x <= 1 || x >= edge || y >= 21;
        return outline ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
    }

    // The in-world cursor: a red ring with a centre dot around (16, 16).
    private static Color32 Ring(int x, int y)
    {
        float r = MathF.Sqrt((x - 16f) * (x - 16f) + (y - 16f) * (y - 16f));
        return r is > 10f and < 13.5f || r < 2.5f ? new Color32(200, 30, 30, 240) : default;
    }
}

// The world scene's game systems, run each frame by the player loop.
internal sealed class GameSystems : MonoBehaviour
{
    private void Update() => Game.UpdateHud();
}
