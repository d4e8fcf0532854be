// Stand-in for UnityEngine's Random: a seeded generator (Engine.Reset re-seeds it, so runs repeat).

namespace UnityEngine;

public static class Random
{
    private const int DefaultSeed = 12345;
    private static System.Random _rng = new System.Random(DefaultSeed);

    internal static void Reset() => _rng = new System.Random(DefaultSeed);

    public static float value => (float)_rng.NextDouble();

    // Inclusive of both ends, as Unity's float Range.
    public static float Range(float minInclusive, float maxInclusive) =>
        minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);

    // Max exclusive, as Unity's int Range; returns min when max <= min.
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
}
