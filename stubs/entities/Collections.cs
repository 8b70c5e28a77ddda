// Stand-in for Unity.Collections.NativeArray<T>: a length and a buffer in native memory (m_Buffer,
// m_Length, as the interop exposes them), made on the host side from a managed array.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections;

public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
{
    public IntPtr m_Buffer;
    public int m_Length;

    public NativeArray(T[] array, Allocator allocator)
    {
        m_Length = array.Length;
        m_Buffer = Marshal.AllocHGlobal(Math.Max(1, m_Length * sizeof(T)));
        array.AsSpan().CopyTo(new Span<T>((void*)m_Buffer, m_Length));
    }

    public int Length => m_Length;

    public T this[int index]
    {
        get => ((T*)m_Buffer)[Check(index)];
        set => ((T*)m_Buffer)[Check(index)] = value;
    }

    private int Check(int index) =>
        m_Buffer != IntPtr.Zero && (uint)index < (uint)m_Length ? index
            : throw new IndexOutOfRangeException($"Index {index} is out of range of a NativeArray of length {m_Length}.");

    public void Dispose()
    {
        if (m_Buffer != IntPtr.Zero) Marshal.FreeHGlobal(m_Buffer);
        m_Buffer = IntPtr.Zero;
        m_Length = 0;
    }
}
