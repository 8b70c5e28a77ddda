using System;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using Vector2 = System.Numerics.Vector2;

namespace VRisingVR;

/// <summary>
/// The per-frame read: ties the game's overhead entries to their characters and turns each shown one
/// into a Bar and the cuts that move it from the flat HUD to 3D.
/// </summary>
internal sealed partial class GameHud
{
    private sealed partial class EntryRefs
    {
        /// <summary>The child of content that holds the bar: the frame's ancestor right under content,
        /// or the fill's when the frame lies elsewhere; null when neither is under content.</summary>
        private static Transform BarNode(Transform bar, Transform fill, Transform content)
        {
            var node = ChildOf(bar, content);
            return node != null ? node : ChildOf(fill, content);
        }

        // Transforms are compared by Pointer, as interop may hand out more than one wrapper for one
        // object.
        private static Transform ChildOf(Transform t, Transform content)
        {
            for (var parent = t != null ? t.parent : null; parent != null; t = parent, parent = parent.parent)
            {
                if (parent.Pointer == content.Pointer)
                {
                    return t;
                }
            }

            return null;
        }

        private static bool Under(Transform t, Transform node)
        {
            if (node == null)
            {
                return false;
            }

            for (; t != null; t = t.parent)
            {
                if (t.Pointer == node.Pointer)
                {
                    return true;
                }
            }

            return false;
        }
    }

    private unsafe bool RefreshNow()
    {
        Bars.Clear();
        Cuts.Clear();
        if (_disabled)
        {
            return false;
        }

        try
        {
            if (!EnsureSystems())
            {
                return false;
            }

            // Looked up again only while missing: the HUD may be built after the systems, and a
            // destroyed canvas compares equal to null.
            if (OverheadCanvas == null || SctCanvas == null)
            {
                ResolveCanvas();
            }

            var entries = _get.Entries;
            var buffer = (byte*)entries.m_Buffer;
            int count = buffer != null ? entries.m_Length : 0;
            Attach(buffer, count);

            var em = _world.EntityManager;
            for (int i = 0; i < count; i++)
            {
                var data = At(buffer, i);
                var refs = data->Visible ? Attached(Key(data->Entity)) : null;
                if (refs != null && refs.FrameRect != null)
                {
                    AddEntry(em, data, refs);
                }
            }

            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Logger.LogInfo($"3D health bars: reading {count} overhead entries ({Bars.Count} shown in 3D).");
            }

            return true;
        }
        catch (Exception e)
        {
            if (!_errorLogged)
            {
                _errorLogged = true;
                Plugin.Logger.LogError($"3D health bars: reading the game's HUD failed, retrying every second: {e.Message}");
            }

            // Reset drops the systems, so EnsureSystems waits until _retryAt before looking again.
            _retryAt = Time.unscaledTime + 1f;
            Reset();
            return false;
        }
    }

    // The entries are the game's own size apart (_stride), not the interop struct's; the interop
    // fields are a prefix of the game's, so they read correctly through the pointer.
    private unsafe CharacterHUDEntry.Data* At(byte* buffer, int index)
        => (CharacterHUDEntry.Data*)(buffer + (long)index * _stride);

    /// <summary>Ties each active entry under EntriesParent to the character whose data names it.</summary>
    private unsafe void Attach(byte* buffer, int count)
    {
        _attached.Clear();
        var parent = _set.EntriesParent;
        int unmatched = 0;
        for (int i = 0, n = parent != null ? parent.childCount : 0; i < n; i++)
        {
            var child = parent.GetChild(i);
            var entry = child.GetComponent<CharacterHUDEntry>();
            if (entry == null || !child.gameObject.activeInHierarchy)
            {
                continue;
            }

            nint pointer = entry.Pointer;
            int j = 0;
            while (j < count && At(buffer, j)->Entry != pointer)
            {
                j++;
            }

            // An entry no data names can't be placed in the world, so it stays on the flat HUD.
            if (j == count)
            {
                unmatched++;
                continue;
            }

            _attached.Add((Key(At(buffer, j)->Entity), GetRefs(entry)));
        }

        _attachedMatched = _attached.Count;
        if (_attachedMatched > 0 && !_attachLogged)
        {
            _attachLogged = true;
            Plugin.Logger.LogInfo($"3D health bars: {_attachedMatched} overhead entries tied to their characters.");
        }

        if (unmatched > 0 && !_unmatchedLogged)
        {
            _unmatchedLogged = true;
            Plugin.Logger.LogWarning($"3D health bars: {unmatched} overhead entries match no character; they stay on the flat HUD.");
        }
    }

    private EntryRefs Attached(long key)
    {
        foreach (var (k, refs) in _attached)
        {
            if (k == key)
            {
                return refs;
            }
        }

        return null;
    }

    /// <summary>Lays out one entry's parts in its frame's axes and adds its bar and cuts.</summary>
    private unsafe void AddEntry(EntityManager em, CharacterHUDEntry.Data* data, EntryRefs refs)
    {
        var entity = data->Entity;
        // An entry can outlive its character for a frame or two.
        if (!em.Exists(entity) || !em.HasComponent(entity, _translation) || !em.HasComponent(entity, _characterHud))
        {
            return;
        }

        var position = ((Translation*)em.GetComponentDataRawRO(entity, _translation.TypeIndex))->Value;
        float lift = ((CharacterHUD*)em.GetComponentDataRawRO(entity, _characterHud.TypeIndex))->HealthBarHeight;

        // Measured before the corners are taken, since it reuses _corners.
        if (!refs.FrameExtent.Known)
        {
            refs.FrameExtent = MeasureExtent(refs.FrameNode, refs.FrameRect);
        }

        refs.FrameRect.GetWorldCorners(_corners);
        var c = _corners.AsSpan();
        Vector2 bl = V2(c[0]), tl = V2(c[1]), tr = V2(c[2]), br = V2(c[3]);
        _origin = bl;
        _axisX = Direction(br - bl, Vector2.UnitX);
        _axisY = Direction(tl - bl, Vector2.UnitY);

        var fill = refs.Fill;
        float alpha = fill != null ? refs.FillRenderer.GetInheritedAlpha() : 0f;
        bool showHealth = fill != null && fill.isActiveAndEnabled && alpha >= 0.01f;

        _parts.Clear();
        // A hidden health bar leaves no cut, like a hidden cast bar.
        if (showHealth)
        {
            AddBar(bl, tl, tr, br, in refs.FrameExtent);
        }

        bool casting = AddCastBar(refs);
        AddLabels(refs);
        if (_parts.Count == 0)
        {
            return;
        }

        MergeParts();
        PadParts();
        LayOut();

        int owner = Bars.Count;
        int firstCut = Cuts.Count;
        bool label = false;
        foreach (var part in _out)
        {
            AddCut(part, owner);
            label |= !part.Bar;
        }

        float width = (br - bl).Length();
        Bars.Add(new Bar
        {
            Anchor = new System.Numerics.Vector3(position.x, position.y + lift, position.z),
            Health = data->HealthFill, Damage = data->RecentDamageFill, Absorb = data->AbsorbFill,
            Cast = casting ? data->CastFill : -1f,
            HealthColor = ColourOf(fill), DamageColor = ColourOf(refs.Damage), FrameColor = ColourOf(refs.Frame),
            Alpha = alpha, ShowHealth = showHealth, WidthScale = width / NormalBarWidth,
            FrameCentre = 0.5f * (bl + tr), FrameX = _axisX, FrameY = _axisY,
            FrameWidth = width, FrameHeight = (tl - bl).Length(),
            FirstCut = firstCut,
            CutCount = Cuts.Count - firstCut,
        });

        if (label && !_loggedLayout)
        {
            _loggedLayout = true;
            LogLayout(refs, firstCut);
        }
    }

    private static Color ColourOf(Graphic graphic) => graphic != null ? graphic.m_Color : Black;
}
