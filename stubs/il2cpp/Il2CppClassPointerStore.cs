// Stand-in for Il2CppInterop's class pointers: each T gets a native class pointer, and
// IL2CPP.il2cpp_class_value_size reads the value size (and alignment) of the type it names.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
    private static readonly Dictionary<IntPtr, (int Size, int Align)> Classes = new();

    public static int il2cpp_class_value_size(IntPtr klass, ref uint align)
    {
        (int size, int alignment) = Lookup(klass);
        align = (uint)alignment;
        return size;
    }

    private static (int, int) Lookup(IntPtr klass)
    {
        lock (Classes)
            return Classes.TryGetValue(klass, out var c) ? c : throw new ArgumentException($"0x{klass:X} is not an Il2Cpp class");
    }

    // Called once per T: a small native block stands for the class, its address is the pointer.
    internal static IntPtr RegisterClass(int size, int align)
    {
        var klass = Marshal.AllocHGlobal(IntPtr.Size);
        lock (Classes) Classes.Add(klass, (size, align));
        return klass;
    }
}

public static class Il2CppClassPointerStore<T>
{
    public static IntPtr NativeClassPtr = IL2CPP.RegisterClass(Unsafe.SizeOf<T>(), AlignOf());

    private struct Padded
    {
        public byte Before;
        public T Value;
    }

    private static int AlignOf()
    {
        var p = default(Padded);
        return (int)Math.Abs((long)Unsafe.ByteOffset(ref p.Before, ref Unsafe.As<T, byte>(ref p.Value)));
    }
}
