// Stand-in for Unity Netcode's FastBufferReader: reads back what a FastBufferWriter wrote, bounds
// checked (reading past the end throws OverflowException, as Netcode's safe reads do). Copies share
// one read position, as with the real struct.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public struct FastBufferReader : IDisposable
{
    sealed class Handle
    {
        public byte[] Buffer;
        public int Position;
    }

    readonly Handle m_Handle;

    /// <summary>
    /// copyAllocator is ignored in this stub, and the bytes always go into a managed array, whereas
    /// Netcode allocates its native copy with that allocator.
    /// </summary>
    public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (length < 0) length = buffer.Length - offset;
        byte[] copy = new byte[length];
        Array.Copy(buffer, offset, copy, 0, length);
        m_Handle = new Handle { Buffer = copy };
    }

    public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
        : this(writer.ToArray(), copyAllocator, length, offset)
    {
    }

    public int Position => Live.Position;
    public int Length => Live.Buffer.Length;

    Handle Live
    {
        get
        {
            if (m_Handle == null) throw new InvalidOperationException("FastBufferReader was not initialized.");
            if (m_Handle.Buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            return m_Handle;
        }
    }

    public void Dispose()
    {
        if (m_Handle != null) m_Handle.Buffer = null;
    }

    public bool TryBeginRead(int bytes) => Position + bytes <= Length;

    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        T probe = default;
        int size = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref probe, 1)).Length;
        value = MemoryMarshal.Read<T>(Take(size));
    }

    public void ReadValueSafe(out Vector3 value)
    {
        ReadValueSafe(out float x);
        ReadValueSafe(out float y);
        ReadValueSafe(out float z);
        value = new Vector3(x, y, z);
    }

    public void ReadValueSafe(out Quaternion value)
    {
        ReadValueSafe(out float x);
        ReadValueSafe(out float y);
        ReadValueSafe(out float z);
        ReadValueSafe(out float w);
        value = new Quaternion(x, y, z, w);
    }

    public void ReadValueSafe(out Color value)
    {
        ReadValueSafe(out float r);
        ReadValueSafe(out float g);
        ReadValueSafe(out float b);
        ReadValueSafe(out float a);
        value = new Color(r, g, b, a);
    }

    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        ReadValueSafe(out uint count);
        if (!TryBeginRead((int)count * (oneByteChars ? 1 : sizeof(char))))
            throw new OverflowException("Reading past the end of the buffer");
        char[] chars = new char[count];
        for (int i = 0; i < chars.Length; i++)
        {
            if (oneByteChars) { ReadValueSafe(out byte b); chars[i] = (char)b; }
            else ReadValueSafe(out chars[i]);
        }
        s = new string(chars);
    }

    ReadOnlySpan<byte> Take(int bytes)
    {
        Handle h = Live;
        if (h.Position + bytes > h.Buffer.Length) throw new OverflowException("Reading past the end of the buffer");
        var span = new ReadOnlySpan<byte>(h.Buffer, h.Position, bytes);
        h.Position += bytes;
        return span;
    }
}
