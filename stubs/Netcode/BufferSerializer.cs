// Stand-in for Unity Netcode's BufferSerializer<T>, IReaderWriter and its reader and writer sides:
// one SerializeValue call reads or writes, depending on which side the serializer is.
namespace Unity.Netcode;

public interface IReaderWriter
{
    bool IsReader { get; }
    bool IsWriter { get; }
    void SerializeValue<T>(ref T value) where T : unmanaged;
}

public struct BufferSerializerReader : IReaderWriter
{
    readonly FastBufferReader m_Reader;

    public BufferSerializerReader(FastBufferReader reader) { m_Reader = reader; }

    public bool IsReader => true;
    public bool IsWriter => false;
    public void SerializeValue<T>(ref T value) where T : unmanaged => m_Reader.ReadValueSafe(out value);
}

public struct BufferSerializerWriter : IReaderWriter
{
    readonly FastBufferWriter m_Writer;

    public BufferSerializerWriter(FastBufferWriter writer) { m_Writer = writer; }

    public bool IsReader => false;
    public bool IsWriter => true;
    public void SerializeValue<T>(ref T value) where T : unmanaged => m_Writer.WriteValueSafe(value);
}

public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
{
    TReaderWriter m_Implementation;

    internal BufferSerializer(TReaderWriter implementation) { m_Implementation = implementation; }

    public bool IsReader => m_Implementation.IsReader;
    public bool IsWriter => m_Implementation.IsWriter;
    /// <summary>
    /// Only unmanaged values serialize here, copied as raw bytes, whereas Netcode's
    /// BufferSerializer also has overloads for strings, arrays and INetworkSerializable values.
    /// </summary>
    public void SerializeValue<T>(ref T value) where T : unmanaged => m_Implementation.SerializeValue(ref value);
}
