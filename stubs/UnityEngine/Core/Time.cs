// Stand-in for UnityEngine's Time: the clock that UnityEngine.Engine advances frame by frame.
namespace UnityEngine;

public static class Time
{
    private static double s_Time;
    private static double s_UnscaledTime;

    public static float time => (float)s_Time;
    public static double timeAsDouble => s_Time;
    public static float deltaTime { get; private set; }
    public static float unscaledTime => (float)s_UnscaledTime;
    public static int frameCount { get; private set; }

    internal static void Reset()
    {
        s_Time = 0;
        s_UnscaledTime = 0;
        deltaTime = 0f;
        frameCount = 0;
    }

    /// <summary>
    /// Both clocks advance by the same dt, as if Unity's Time.timeScale were fixed at 1.
    /// </summary>
    internal static void Advance(float dt)
    {
        frameCount++;
        s_UnscaledTime += dt;
        deltaTime = dt;
        s_Time += dt;
    }
}
