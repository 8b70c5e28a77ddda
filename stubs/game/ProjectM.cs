// Stand-in for the game's own types (ProjectM): the cursor controller and its cursor images, the graphics
// settings that apply the game's frame cap, the local user system and the top-down camera and cursor
// components the client world's entities carry.
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ProjectM
{
    public enum CursorType { Default, Normal, Interact, Attack }

    public class CursorData : Il2CppSystem.Object
    {
        public CursorType CursorType;
        public Texture2D Texture;
        public Vector2 Hotspot;     // pixels from the image's top-left corner
    }

    public static class CursorController
    {
        public static CursorType _CursorType;
        public static CursorData[] _CursorDatas;
    }

    // The game's own frame pacing preferences, applied per mode.
    public class GraphicsSettings : Il2CppSystem.Object
    {
        public int MenuFrameLimit = 60;
        public int WorldFrameLimit = -1;
        public bool VSync = true;

        public void SetFPSLimit(bool inWorld)
        {
            Application.targetFrameRate = inWorld ? WorldFrameLimit : MenuFrameLimit;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
        }
    }

    public class ClientSettings : Il2CppSystem.Object
    {
        public GraphicsSettings GraphicSettings = new();
    }

    public static class SettingsManager
    {
        public static ClientSettings _ClientSettings;
    }

    public enum CameraType { Topdown, Free }

    public class LocalUserSystem : SystemBase
    {
        public CameraType _CameraType;
        public Entity _CameraEntity;
    }

    public struct TopdownCameraState
    {
        public struct CameraState
        {
            public float3 LookAtRootPos;   // the pivot: the player's feet plus the look-at height
            public float Zoom;             // arm length from the pivot to the camera, metres
            public float Pitch;            // radians, looking down
        }

        public CameraState Current;
        public float Yaw;                  // radians
    }

    public struct TopdownCamera
    {
        public float LookAtHeight;
    }

    public struct CursorPosition
    {
        public float3 WorldPosition;
        public float3 WorldPositionPlayerPlane;
        public float3 WorldPositionPlayerPlaneTerrainProjection;
    }

    public struct CharacterHUD
    {
        public float HealthBarHeight;      // metres above the Translation where the bar is anchored
    }
}
