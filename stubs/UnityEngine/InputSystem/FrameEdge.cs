// Stand-in helper for the Input System's per-frame press/release edges (no Unity counterpart).
namespace UnityEngine.InputSystem;

// Unity processes input at the start of a frame, so a press made between two frames shows in the
// next one. Here an edge counts in the first frame that asks about it, if that frame is the frame
// of the press or the one after, and only in that frame.
internal struct FrameEdge
{
    private bool marked;
    private int stamp;
    private bool seen;
    private int seenFrame;

    public void Mark()
    {
        marked = true;
        stamp = Time.frameCount;
        seen = false;
    }

    public void Clear()
    {
        marked = false;
        seen = false;
    }

    public bool IsNow()
    {
        if (!marked)
            return false;
        int frame = Time.frameCount;
        if (seen)
            return seenFrame == frame;
        if (frame == stamp || frame == stamp + 1)
        {
            seen = true;
            seenFrame = frame;
            return true;
        }
        return false;
    }
}
