/*
 * Carries one shot's hit as a kind code, point, surface normal and short surface index, written
 * field by field with Netcode's safe buffer calls.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay;

/// <summary>One shot's hit, written to and read from the network.</summary>
internal struct HitInfo
{
    public const byte World = 0, Enemy = 1, Player = 2, Other = 3;

    public byte Kind;
    public Vector3 Point;
    public Vector3 Normal;
    public short Surface;

    public void Write(FastBufferWriter w)
    {
        w.WriteValueSafe(Kind);
        w.WriteValueSafe(Point);
        w.WriteValueSafe(Normal);
        w.WriteValueSafe(Surface);
    }

    /// <summary>
    /// Fields are read in the same order Write emits them. Reordering either method alone would
    /// misread every field after the first change.
    /// </summary>
    public static HitInfo Read(FastBufferReader r)
    {
        var h = default(HitInfo);
        r.ReadValueSafe(out h.Kind);
        r.ReadValueSafe(out h.Point);
        r.ReadValueSafe(out h.Normal);
        r.ReadValueSafe(out h.Surface);
        return h;
    }
}
