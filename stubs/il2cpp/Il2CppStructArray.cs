// Stand-in for Il2CppInterop's Il2CppStructArray<T>: an Il2Cpp array of unmanaged values, here a
// managed array underneath. The conversions to and from T[] share that array (no copy).
using System;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
{
    private readonly T[] _items;

    public Il2CppStructArray(long length) => _items = new T[length];

    public Il2CppStructArray(T[] items) => _items = items;

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public Span<T> AsSpan() => _items;

    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);

    public static implicit operator T[](Il2CppStructArray<T> array) => array?._items;
}
