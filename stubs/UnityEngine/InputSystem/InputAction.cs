// Stand-in for the Input System's InputAction (with its CallbackContext): bindings to control paths,
// press state per frame, and started/performed/canceled callbacks while enabled.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public class InputAction
{
    private readonly List<InputBinding> bindingList = new List<InputBinding>();
    private FrameEdge pressEdge;
    private float startTime;

    public InputAction(string name = null, InputActionType type = default, string binding = null,
        string interactions = null, string processors = null, string expectedControlType = null)
    {
        this.name = name;
        this.type = type;
        // Interactions and processors are only stored and never applied here, while in Unity
        // interactions such as hold or tap change when performed fires, and processors change the
        // values read.
        this.interactions = interactions;
        this.processors = processors;
        this.expectedControlType = expectedControlType;
        if (binding != null)
            AddBinding(binding);
        InputSystem.Register(this);
    }

    public string name { get; }
    public InputActionType type { get; }
    public string interactions { get; }
    public string processors { get; }
    public string expectedControlType { get; }
    public InputActionMap actionMap { get; internal set; }
    public bool enabled { get; private set; }
    public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
    public InputControl activeControl { get; private set; }

    public event Action<CallbackContext> started;
    public event Action<CallbackContext> performed;
    public event Action<CallbackContext> canceled;

    public IReadOnlyList<InputBinding> bindings => bindingList.AsReadOnly();

    // The controls every simple binding and composite part resolves to, overrides applied.
    public IReadOnlyList<InputControl> controls
    {
        get
        {
            var list = new List<InputControl>();
            for (int i = 0; i < bindingList.Count; i++)
            {
                InputControl c = ControlOf(i);
                if (c != null && !list.Contains(c))
                    list.Add(c);
            }
            return list;
        }
    }

    public void Enable()
    {
        if (enabled)
            return;
        enabled = true;
        phase = InputActionPhase.Waiting;
    }

    public void Disable()
    {
        if (!enabled)
            return;
        if (activeControl != null)
        {
            InputControl control = activeControl;
            activeControl = null;
            Fire(canceled, InputActionPhase.Canceled, control);
        }
        enabled = false;
        phase = InputActionPhase.Disabled;
    }

    public bool WasPressedThisFrame() => enabled && pressEdge.IsNow();
    /// <summary>
    /// True only in the frame the action leaves idle. In Unity a Value or PassThrough action is
    /// performed on each value change, so this can also be true in later frames.
    /// </summary>
    public bool WasPerformedThisFrame() => WasPressedThisFrame();

    /// <summary>
    /// Only a held ButtonControl counts, whatever its value. Unity compares each control's
    /// actuation with the press point, so sticks and analogue triggers can count too.
    /// </summary>
    public bool IsPressed()
    {
        if (!enabled)
            return false;
        foreach (InputControl c in controls)
            if (c is ButtonControl b && b.isPressed)
                return true;
        return false;
    }

    public bool ReadValueAsButton() => activeControl != null && Value(activeControl).scalar >= 0.5f;

    /// <summary>
    /// Any action gives float, bool, int, double or Vector2, and any other T reads as default.
    /// Unity throws when T does not match the control's or composite's value type.
    /// </summary>
    public T ReadValue<T>() where T : struct => activeControl == null ? default : Convert<T>(Value(activeControl));

    public void AddBinding(string path, string interactions = null, string processors = null, string groups = null)
    {
        bindingList.Add(new InputBinding(path, name, groups, processors, interactions));
    }

    // A composite ("2DVector" with parts up/down/left/right, "1DAxis" with negative/positive).
    internal void AddCompositeBinding(string composite, string groups, params (string part, string path)[] parts)
    {
        bindingList.Add(new InputBinding(composite, name, null, null, null, composite) { isComposite = true });
        foreach (var (part, path) in parts)
            bindingList.Add(new InputBinding(path, name, groups, null, null, part) { isPartOfComposite = true });
    }

    public void ApplyBindingOverride(int bindingIndex, string path)
    {
        if (bindingIndex < 0 || bindingIndex >= bindingList.Count)
            throw new ArgumentOutOfRangeException(nameof(bindingIndex));
        InputBinding b = bindingList[bindingIndex];
        b.overridePath = path;
        bindingList[bindingIndex] = b;
        ForgetUnboundControl();
    }

    public void RemoveAllBindingOverrides()
    {
        for (int i = 0; i < bindingList.Count; i++)
        {
            InputBinding b = bindingList[i];
            b.overridePath = null;
            bindingList[i] = b;
        }
        ForgetUnboundControl();
    }

    public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name;

    // Called by InputSystem.Press for every enabled action bound to the control.
    internal void OnPress(InputControl control)
    {
        bool wasIdle = activeControl == null;
        if (type == InputActionType.Button && !wasIdle)
            return;
        activeControl = control;
        if (wasIdle)
        {
            startTime = Time.time;
            pressEdge.Mark();
            if (type != InputActionType.PassThrough)
                Fire(started, InputActionPhase.Started, control);
        }
        Fire(performed, InputActionPhase.Performed, control);
    }

    internal void OnRelease(InputControl control)
    {
        if (activeControl != control && type != InputActionType.PassThrough)
            return;
        InputControl other = null;
        foreach (InputControl c in controls)
            if (c != control && c is ButtonControl b && b.isPressed)
            {
                other = c;
                break;
            }

        if (other != null)
        {
            activeControl = other;
            if (type != InputActionType.Button)
                Fire(performed, InputActionPhase.Performed, type == InputActionType.PassThrough ? control : other);
            return;
        }

        activeControl = null;
        if (type == InputActionType.PassThrough)
            Fire(performed, InputActionPhase.Performed, control);
        else
            Fire(canceled, InputActionPhase.Canceled, control);
        if (enabled)
            phase = InputActionPhase.Waiting;
    }

    internal bool Binds(InputControl control)
    {
        for (int i = 0; i < bindingList.Count; i++)
            if (ControlOf(i) == control)
                return true;
        return false;
    }

    internal void ResetState()
    {
        activeControl = null;
        pressEdge.Clear();
        if (enabled)
            phase = InputActionPhase.Waiting;
    }

    private InputControl ControlOf(int bindingIndex)
    {
        InputBinding b = bindingList[bindingIndex];
        return b.isComposite ? null : InputControlPath.Resolve(b.effectivePath);
    }

    private void ForgetUnboundControl()
    {
        if (activeControl != null && !Binds(activeControl))
            ResetState();
    }

    private void Fire(Action<CallbackContext> handlers, InputActionPhase newPhase, InputControl control)
    {
        phase = newPhase;
        if (handlers == null)
            return;
        // Times come from the game clock Time.time, while Unity stamps time and startTime with the
        // input event's time on the realtimeSinceStartup timeline.
        var context = new CallbackContext(this, control, newPhase, Time.time, startTime);
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try
            {
                ((Action<CallbackContext>)d)(context);
            }
            catch (Exception e)
            {
                // Unity logs a throwing callback and goes on with the others.
                Console.Error.WriteLine($"Exception thrown in callback of action '{this}': {e}");
            }
        }
    }

    // The value the control gives this action: 1/0 for a button, or the composite it belongs to.
    internal (float scalar, Vector2 vector) Value(InputControl control)
    {
        for (int i = 0; i < bindingList.Count; i++)
        {
            if (ControlOf(i) != control)
                continue;
            if (!bindingList[i].isPartOfComposite)
            {
                float v = control is ButtonControl button ? button.ReadValue() : 0f;
                return (v, new Vector2(v, 0f));
            }
            int head = i;
            while (head > 0 && !bindingList[head].isComposite)
                head--;
            return CompositeValue(head);
        }
        return (0f, new Vector2(0f, 0f));
    }

    private (float, Vector2) CompositeValue(int head)
    {
        float up = 0f, down = 0f, left = 0f, right = 0f, positive = 0f, negative = 0f;
        for (int i = head + 1; i < bindingList.Count && bindingList[i].isPartOfComposite; i++)
        {
            float v = ControlOf(i) is ButtonControl b ? b.ReadValue() : 0f;
            switch (bindingList[i].name?.ToLowerInvariant())
            {
                case "up": up = Math.Max(up, v); break;
                case "down": down = Math.Max(down, v); break;
                case "left": left = Math.Max(left, v); break;
                case "right": right = Math.Max(right, v); break;
                case "positive": positive = Math.Max(positive, v); break;
                case "negative": negative = Math.Max(negative, v); break;
            }
        }
        string kind = bindingList[head].path ?? "";
        if (kind.StartsWith("1DAxis", StringComparison.OrdinalIgnoreCase))
        {
            float axis = positive - negative;
            return (axis, new Vector2(axis, 0f));
        }
        float x = right - left, y = up - down;
        float length = (float)Math.Sqrt(x * x + y * y);
        if (length > 1f)
        {
            x /= length;
            y /= length;
            length = 1f;
        }
        return (length, new Vector2(x, y));
    }

    private static T Convert<T>((float scalar, Vector2 vector) value) where T : struct
    {
        object boxed;
        if (typeof(T) == typeof(float)) boxed = value.scalar;
        else if (typeof(T) == typeof(bool)) boxed = value.scalar >= 0.5f;
        else if (typeof(T) == typeof(int)) boxed = (int)Math.Round(value.scalar);
        else if (typeof(T) == typeof(double)) boxed = (double)value.scalar;
        else if (typeof(T) == typeof(Vector2)) boxed = value.vector;
        else return default;
        return (T)boxed;
    }

    public struct CallbackContext
    {
        private readonly InputAction m_Action;
        private readonly InputControl m_Control;
        private readonly InputActionPhase m_Phase;
        private readonly double m_Time;
        private readonly double m_StartTime;

        internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase, double time, double startTime)
        {
            m_Action = action;
            m_Control = control;
            m_Phase = phase;
            m_Time = time;
            m_StartTime = startTime;
        }

        public InputAction action => m_Action;
        public InputControl control => m_Control;
        public InputActionPhase phase => m_Phase;
        public bool started => m_Phase == InputActionPhase.Started;
        public bool performed => m_Phase == InputActionPhase.Performed;
        public bool canceled => m_Phase == InputActionPhase.Canceled;
        public double time => m_Time;
        public double startTime => m_StartTime;
        public double duration => m_Time - m_StartTime;

        public T ReadValue<T>() where T : struct =>
            m_Action == null || m_Control == null ? default : Convert<T>(m_Action.Value(m_Control));

        public bool ReadValueAsButton() => m_Action != null && m_Control != null && m_Action.Value(m_Control).scalar >= 0.5f;

        public override string ToString() => $"{{ action={m_Action} phase={m_Phase} control={m_Control} }}";
    }
}
