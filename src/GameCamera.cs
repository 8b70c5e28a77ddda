using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using ProjectM;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace VRisingVR;

/// <summary>
/// The numbers behind the top-down camera. The game owns an isometric rig: the camera sits high
/// on a carriage above the player (LocalUser.CameraEntity -> TopdownCameraState: LookAtRootPos is
/// the pivot, the look-at height above the player's feet, zoom is the arm length, pitch and yaw
/// are the rotation). This supplies the pivot, the feet, the yaw and the rig position.
///
/// The HUD wants to read it every frame; anything that throws disables it for the rest of the
/// session, so every read here is safe when the world or the entity isn't there.
/// </summary>
internal static class GameCamera
{
    private const float RetrySeconds = 1f;
    private static World _client;
    private static int _worldGeneration;
    private static LocalUserSystem _localUsers;
    private static bool _typesReady;
    private static ComponentType _stateType, _configType, _translationType;
    private static float _worldRetryAt;
    private static bool _loggedFound;
    private static bool _cameraErrorLogged;
    private static bool _aimErrorLogged;
    private static float _cameraRetryAt, _aimRetryAt;

    // The aim point comes from the game's own cursor entity (CursorPosition). Its query is cached
    // per client world, so this is cheap. WorldPosition holds the game's own pick, and the
    // player-plane projection is the fallback for when the pick is not yet computed (all zeros).
    private static ComponentType _cursorType;
    private static EntityQuery _cursorQuery;
    /// <summary>
    /// Starts at -1 so the first call builds the query, because the world generation is never
    /// negative.
    /// </summary>
    private static int _cursorQueryGeneration = -1;
    private static bool _loggedAim, _loggedAimCount;

    /// <summary>
    /// This clears only the world and system references. The component types, the cursor query
    /// generation and the one-time log flags are left as they are.
    /// </summary>
    public static void Reset()
    {
        _client = null;
        _localUsers = null;
    }

    public static bool TryRead(out GameCameraState state)
    {
        state = default;
        // A throwing read waits a second before the next try: the query interops allocate on the
        // C#->IL2CPP boundary, and at 90 Hz that would be megabytes of garbage a second.
        if (Time.unscaledTime < _cameraRetryAt)
        {
            return false;
        }

        try
        {
            if (!EnsureWorld())
            {
                return false;
            }
            // The component types are built once and kept across worlds; only the cursor query is
            // tied to a world.
            if (!_typesReady)
            {
                _stateType = new ComponentType(Il2CppType.Of<TopdownCameraState>(), ComponentType.AccessMode.ReadOnly);
                _configType = new ComponentType(Il2CppType.Of<TopdownCamera>(), ComponentType.AccessMode.ReadOnly);
                _translationType = new ComponentType(Il2CppType.Of<Translation>(), ComponentType.AccessMode.ReadOnly);
                _typesReady = true;
            }
            if (_localUsers == null)
            {
                _localUsers = _client.GetExistingSystemManaged<LocalUserSystem>();
            }
            // Only the top-down camera carries the isometric rig numbers; any other camera type
            // reports nothing.
            if (_localUsers == null || _localUsers._CameraType != CameraType.Topdown)
            {
                return false;
            }

            var em = _client.EntityManager;
            var camera = _localUsers._CameraEntity;
            if (camera == Entity.Null || !em.Exists(camera) ||
                !em.HasComponent(camera, _stateType) || !em.HasComponent(camera, _configType))
            {
                return false;
            }

            var cs = Read<TopdownCameraState>(em, camera, _stateType);
            var cfg = Read<TopdownCamera>(em, camera, _configType);
            // A zoom at or below 0.01 means the camera has no usable arm yet, so no state is
            // reported.
            if (cs.Current.Zoom <= 0.01f)
            {
                return false;                                 // no arm length, nothing to fit to
            }

            state.Pivot = ToVector(cs.Current.LookAtRootPos);
            // The feet sit LookAtHeight below the pivot. With a pivot at y = 3.5 and a look-at
            // height of 1.5, the feet are at y = 2.
            state.Feet = state.Pivot - new Vector3(0f, cfg.LookAtHeight, 0f);
            state.Zoom = cs.Current.Zoom;
            state.PitchRad = cs.Current.Pitch;
            state.YawRad = cs.Yaw;
            // The camera entity's own position; VRRig anchors the HUD on it when the Unity camera
            // is only shaken away from it.
            if (em.HasComponent(camera, _translationType))
            {
                state.CameraPos = ToVector(Read<Translation>(em, camera, _translationType).Value);
                // A zero translation is taken to mean the rig has not been placed yet, so it does
                // not count as a position.
                state.HaveCameraPos = state.CameraPos != Vector3.zero;
            }

            if (!_loggedFound)
            {
                _loggedFound = true;
                Plugin.Logger.LogInfo(
                    $"Game camera state found: feet {state.Feet}, zoom {state.Zoom:F1}, pitch {state.PitchRad * Mathf.Rad2Deg:F1}, " +
                    $"look-at height {cfg.LookAtHeight:F2}, camera entity position {(state.HaveCameraPos ? state.CameraPos.ToString() : "n/a")}.");
            }
            return true;
        }
        catch (Exception e)
        {
            if (!_cameraErrorLogged)
            {
                _cameraErrorLogged = true;
                Plugin.Logger.LogWarning($"Reading the game camera state failed (HUD falls back to camera pitch): {e.Message}");
            }
            // The system is looked up again after a failure, in case the cached reference went
            // stale.
            _localUsers = null;
            // Failures are rate-limited here as well, so repeated throws cost one attempt a second
            // instead of one a frame.
            _cameraRetryAt = Time.unscaledTime + RetrySeconds;
            return false;
        }
    }

    /// The ground point under the game's cursor, from the entity the game fills for
    /// cursor-position readers. False until it is computed.
    public static bool TryReadAim(out Vector3 ground)
    {
        ground = default;
        if (Time.unscaledTime < _aimRetryAt)
        {
            return false;
        }
        try
        {
            if (!EnsureWorld())
            {
                return false;
            }
            var em = _client.EntityManager;
            if (_cursorQueryGeneration != _worldGeneration)
            {
                _cursorType = new ComponentType(Il2CppType.Of<CursorPosition>(), ComponentType.AccessMode.ReadOnly);
                _cursorQuery = em.CreateEntityQuery(new[]
                {
                    new EntityQueryDesc
                    {
                        All = new[] { _cursorType },
                        Options = EntityQueryOptions.IncludeSystems,
                    },
                });
                _cursorQueryGeneration = _worldGeneration;
            }
            var count = _cursorQuery.CalculateEntityCount();
            // Zero matches means the game has not made the cursor entity yet; more than one would
            // make GetSingletonEntity throw, so both cases stop here.
            if (count != 1)
            {
                if (!_loggedAimCount)
                {
                    _loggedAimCount = true;
                    Plugin.Logger.LogWarning(
                        $"The game's aim point (CursorPosition) matched {count} entities instead of 1; no ground cursor yet.");
                }
                return false;
            }

            var e = _cursorQuery.GetSingletonEntity();
            var cp = Read<CursorPosition>(em, e, _cursorType);
            // The actual pick; when it is all zeros, the player plane.
            var hit = cp.WorldPosition;
            // Any nonzero component counts as a real pick. Only the exact all-zero vector, the
            // not-yet-computed marker, falls back to the player plane.
            ground = hit.x != 0f || hit.y != 0f || hit.z != 0f ? ToVector(hit) : ToVector(cp.WorldPositionPlayerPlane);
            if (!_loggedAim)
            {
                _loggedAim = true;
                Plugin.Logger.LogInfo(
                    $"Game aim point found: {ground} (hit {ToVector(cp.WorldPosition)}, " +
                    $"player plane {ToVector(cp.WorldPositionPlayerPlane)}, " +
                    $"terrain under the character {ToVector(cp.WorldPositionPlayerPlaneTerrainProjection)}).");
            }
            return true;
        }
        catch (Exception e)
        {
            if (!_aimErrorLogged)
            {
                _aimErrorLogged = true;
                Plugin.Logger.LogWarning($"Reading the game's aim point failed (no ground cursor): {e.Message}");
            }
            // The aim read keeps its own retry time, so a failing cursor does not hold back the
            // camera read, and the camera does not hold back the cursor.
            _aimRetryAt = Time.unscaledTime + RetrySeconds;
            return false;
        }
    }

    private static bool EnsureWorld()
    {
        if (_client != null && _client.IsCreated)
        {
            return true;
        }
        // A dead or missing world drops the cached system too, since a LocalUserSystem belongs to
        // the world it came from.
        Reset();
        if (Time.unscaledTime < _worldRetryAt)
        {
            return false;
        }
        // The retry time is set before the search, so a missing client world is looked up at most
        // once a second rather than every frame.
        _worldRetryAt = Time.unscaledTime + RetrySeconds;
        _client = FindClientWorld();
        if (_client == null)
        {
            return false;
        }
        // Bumping the generation makes the cached cursor query rebuild against the new world's
        // EntityManager; a query from a destroyed world must not be reused.
        _worldGeneration++;
        // A fresh world gets one new warning for each kind of failed read, instead of staying
        // silent for the rest of the session.
        _cameraErrorLogged = false;
        _aimErrorLogged = false;
        return true;
    }

    private static World FindClientWorld()
    {
        // Scans every world by name and takes the first live one called "Client_0"; null when none
        // exists yet, so the caller waits out the retry window before scanning again.
        var worlds = World.All;
        for (var i = 0; i < worlds.Count; i++)
        {
            var world = worlds[i];
            if (world != null && world.IsCreated && world.Name == "Client_0")
            {
                return world;
            }
        }
        return null;
    }

    // Component data, read as a copy through the raw pointer.
    private static unsafe T Read<T>(EntityManager em, Entity entity, ComponentType type) where T : unmanaged
        => *(T*)em.GetComponentDataRawRO(entity, type.TypeIndex);

    private static Vector3 ToVector(float3 f) => new Vector3(f.x, f.y, f.z);
}
