// Stand-in for Unity Netcode's FastBufferWriter: a growable byte buffer that really serializes.
// Like the real struct, copies share one buffer (the state lives in a handle), so a writer passed by
// value to a helper keeps what the helper wrote.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    sealed class Handle
    {
        public byte[] Buffer;
        public int Position;
        public int MaxCapacity;
    }

    readonly Handle m_Handle;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        m_Handle = new Handle
        {
            Buffer = new byte[size],
            MaxCapacity = maxSize < size ? size : maxSize,
        };
    }

    public int Position => Live.Position;
    public int Length => Live.Position;

    Handle Live
    {
        get
        {
            if (m_Handle == null) throw new InvalidOperationException("FastBufferWriter was not initialized.");
            if (m_Handle.Buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            return m_Handle;
        }
    }

    public void Dispose()
    {
        if (m_Handle != null) m_Handle.Buffer = null;
    }

    public byte[] ToArray()
    {
        byte[] copy = new byte[Length];
        Array.Copy(Live.Buffer, copy, copy.Length);
        return copy;
    }

    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        T copy = value;
        WriteBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)));
    }

    public void WriteValueSafe(in Vector3 value)
    {
        WriteValueSafe(value.x);
        WriteValueSafe(value.y);
        WriteValueSafe(value.z);
    }

    public void WriteValueSafe(in Quaternion value)
    {
        WriteValueSafe(value.x);
        WriteValueSafe(value.y);
        WriteValueSafe(value.z);
        WriteValueSafe(value.w);
    }

    public void WriteValueSafe(in Color value)
    {
        WriteValueSafe(value.r);
        WriteValueSafe(value.g);
        WriteValueSafe(value.b);
        WriteValueSafe(value.a);
    }

    // As Netcode: the char count as a uint, then each char as one byte or as two.
    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        if (s == null) throw new ArgumentNullException(nameof(s));
        EnsureRoom(sizeof(uint) + s.Length * (oneByteChars ? 1 : sizeof(char)));
        WriteValueSafe((uint)s.Length);
        foreach (char c in s)
        {
            if (oneByteChars) WriteValueSafe((byte)c);
            else WriteValueSafe(c);
        }
    }

    void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        EnsureRoom(bytes.Length);
        Handle h = m_Handle;
        bytes.CopyTo(new Span<byte>(h.Buffer, h.Position, bytes.Length));
        h.Position += bytes.Length;
    }

    // Grows by doubling up to MaxCapacity; past it the write fails as Netcode's does.
    void EnsureRoom(int bytes)
    {
        Handle h = Live;
        int needed = h.Position + bytes;
        if (needed <= h.Buffer.Length) return;
        if (needed > h.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
        int grown = Math.Max(h.Buffer.Length, 1);
        while (grown < needed) grown *= 2;
        grown = Math.Min(grown, h.MaxCapacity);
        Array.Resize(ref h.Buffer, grown);
    }
}
