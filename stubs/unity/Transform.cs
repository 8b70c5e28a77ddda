// Stand-in for Unity's Transform: a hierarchy of local position, rotation and scale, with the
// world pose and matrices worked out from the parents.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Local position, rotation and scale are the only stored pose; world position, rotation, scale and
/// both matrices are recomputed through the parent chain on every read, and SetParent keeps the
/// world pose by rewriting the locals against the new parent.
/// </summary>
public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    public void SetParent(Transform newParent) => SetParent(newParent, true);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 position = this.position;
        Quaternion rotation = this.rotation;
        Vector3 scale = lossyScale;
        DetachFromParent();
        _parent = newParent;
        newParent?.Children.Add(this);
        if (newParent != null) gameObject.SceneName = newParent.gameObject.SceneName;
        if (worldPositionStays)
        {
            this.position = position;
            this.rotation = rotation;
            var ps = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
    }

    private static float Div(float a, float b) => b != 0f ? a / b : a;

    internal void DetachFromParent()
    {
        _parent?.Children.Remove(this);
        _parent = null;
    }

    // A replacement transform (a RectTransform) takes the old one's place in the hierarchy.
    internal virtual void TakeOver(Transform old)
    {
        localPosition = old.localPosition;
        localRotation = old.localRotation;
        localScale = old.localScale;
        _parent = old._parent;
        if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
        foreach (var child in old.Children)
        {
            Children.Add(child);
            child._parent = this;
        }
        old.Children.Clear();
        old._parent = null;
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public virtual Matrix4x4 localMatrix => Matrix4x4.TRS(localPosition, localRotation, localScale);

    public Matrix4x4 localToWorldMatrix => _parent == null ? localMatrix : _parent.localToWorldMatrix * localMatrix;
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    /// <summary>
    /// Only direct children are searched, by exact name; Unity's Find also accepts a
    /// slash-separated path that descends through grandchildren, which here never matches.
    /// </summary>
    public Transform Find(string childName)
    {
        foreach (var child in Children)
            if (child.name == childName) return child;
        return null;
    }
}
