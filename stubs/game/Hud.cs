// Stand-in for the game's overhead HUD (ProjectM.UI): the entry behaviour each character's bar is shown
// by, its native Data record (276 bytes as in the game's 1.1.13) and the two systems that hold the
// entries' canvas and the per-character records.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectM.UI;

public enum CharacterHUDEntryType { LocalPlayer, Player, Unit }

public class HealthBar : MonoBehaviour
{
    public Image Image;                     // the fill
    public Image FrameImage;
    public Image RecentDamageTakenImage;
}

public class CastBar : MonoBehaviour
{
    public Image CastBarFill;
}

public class CharacterHUDEntry : MonoBehaviour
{
    public CharacterHUDEntryType EntryType;
    public HealthBar Health;
    public CastBar CastBar;
    public CanvasGroup RootCanvasGroup;

    [StructLayout(LayoutKind.Explicit, Size = 276)]
    public struct Data
    {
        [FieldOffset(0)] public Entity Entity;
        [FieldOffset(8)] public int LastFrame;
        [FieldOffset(12)] public quaternion Rotation;
        [FieldOffset(28)] public float3 Position;
        [FieldOffset(40)] public float HealthFill;
        [FieldOffset(44)] public float RecentDamageFill;
        [FieldOffset(48)] public float AbsorbFill;
        [FieldOffset(52)] public float CastFill;        // -1 when not casting
        [FieldOffset(56)] public int PrefabType;
        [FieldOffset(264)] public IntPtr Entry;         // Pointer of the CharacterHUDEntry showing it
        [FieldOffset(272)] public bool Visible;
    }
}

public class GetCharacterHUDSystem : SystemBase
{
    public NativeArray<CharacterHUDEntry.Data> Entries;

    protected override void OnDestroy() => Entries.Dispose();
}

public class SetCharacterHUDSystem : SystemBase
{
    public Transform EntriesParent;
    public GetCharacterHUDSystem _CharacterHUDSystem;
}
