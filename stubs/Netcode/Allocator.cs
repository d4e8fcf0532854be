// Stand-in for Unity.Collections' Allocator: the allocation kinds the buffer constructors take.
// Memory here is managed, so the kind is only recorded.
namespace Unity.Collections;

public enum Allocator
{
    Invalid = 0,
    None = 1,
    Temp = 2,
    TempJob = 3,
    Persistent = 4,
}
