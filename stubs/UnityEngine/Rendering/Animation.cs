// Stand-in for UnityEngine's animation types: Animator, RuntimeAnimatorController, AnimatorOverrideController,
// AnimationClip, AnimatorControllerParameter(Type), AnimatorStateInfo, AnimatorCullingMode, AnimationCurve and
// Keyframe. Nothing moves: a controller is plain data (parameters, layers, states with clips) that a test or the
// game stand-in fills, and the Animator keeps each parameter's value, each layer's weight and state, the
// triggers it was given and the parameter writes asked of it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int fullPathHash, int shortNameHash, float normalizedTime, float length, float speed)
        {
            this.fullPathHash = fullPathHash;
            this.shortNameHash = shortNameHash;
            this.normalizedTime = normalizedTime;
            this.length = length;
            this.speed = speed;
        }

        public int fullPathHash { get; }
        public int shortNameHash { get; }
        public float normalizedTime { get; }
        public float length { get; }
        public float speed { get; }

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash != 0 && (hash == fullPathHash || hash == shortNameHash);
        }
    }

    public class AnimationClip : Object
    {
        // Stand-in: a blank clip is a second long unless the filler says otherwise.
        public float length { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in: what the controller asset holds. A controller with no layers has one empty "Base Layer".
        public readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public readonly List<Layer> layers = new List<Layer>();

        public virtual AnimationClip[] animationClips => Clips().ToArray();

        // The controller the animator reads parameters and layers from (an override's base).
        internal virtual RuntimeAnimatorController Definition => this;

        internal List<AnimationClip> Clips()
        {
            var clips = new List<AnimationClip>();
            foreach (Layer layer in layers)
                foreach (State state in layer.states)
                    if (state.clip != null && !clips.Contains(state.clip))
                        clips.Add(state.clip);
            return clips;
        }

        public sealed class Layer
        {
            public Layer(string name, float defaultWeight = 0f, params State[] states)
            {
                this.name = name;
                this.defaultWeight = defaultWeight;
                this.states.AddRange(states);
            }

            public string name;
            public float defaultWeight;
            public readonly List<State> states = new List<State>();
        }

        public sealed class State
        {
            public State(string name, AnimationClip clip = null)
            {
                this.name = name;
                this.clip = clip;
            }

            public string name;
            public AnimationClip clip;
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();
        private RuntimeAnimatorController _base;

        public AnimatorOverrideController() { }

        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _base;
            set
            {
                _base = value;
                _overrides.Clear();
            }
        }

        internal override RuntimeAnimatorController Definition => _base != null ? _base.Definition : this;

        private List<AnimationClip> Originals() => _base != null ? new List<AnimationClip>(_base.animationClips) : new List<AnimationClip>();

        // The base's clips with each override in place of its original.
        public override AnimationClip[] animationClips
        {
            get
            {
                List<AnimationClip> clips = Originals();
                for (int i = 0; i < clips.Count; i++)
                    if (_overrides.TryGetValue(clips[i], out AnimationClip o) && o != null)
                        clips[i] = o;
                return clips.ToArray();
            }
        }

        public AnimationClip this[AnimationClip clip]
        {
            get => clip != null && _overrides.TryGetValue(clip, out AnimationClip o) ? o : null;
            set
            {
                if (clip == null) return;
                if (value == null) _overrides.Remove(clip);
                else _overrides[clip] = value;
            }
        }

        public AnimationClip this[string name]
        {
            get => this[Original(name)];
            set => this[Original(name)] = value;
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in Originals())
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this[original]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
                this[pair.Key] = pair.Value;
        }

        private AnimationClip Original(string name) => Originals().Find(c => c != null && c.name == name);
    }

    public sealed class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;

        // The animator's state is not serialized: a clone starts from its controller's defaults when it wakes.
        [System.NonSerialized] private bool _bound;
        [System.NonSerialized] private readonly List<AnimatorControllerParameter> _params = new List<AnimatorControllerParameter>();
        [System.NonSerialized] private readonly Dictionary<int, float> _values = new Dictionary<int, float>();
        [System.NonSerialized] private readonly List<LayerState> _layers = new List<LayerState>();

        // Stand-in: every trigger set, by name, in order (a reader checks what fired).
        [System.NonSerialized] public readonly List<string> Triggered = new List<string>();
        // Stand-in: the id (name hash) of every parameter write asked for, in order, whether the controller has it or not.
        [System.NonSerialized] public readonly List<int> Writes = new List<int>();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public bool keepAnimatorStateOnDisable { get; set; }

        // Assigning a controller resets the animator to the controller's defaults, as Unity does.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                Rebind();
            }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var copy = new AnimatorControllerParameter[_params.Count];
                for (int i = 0; i < copy.Length; i++)
                {
                    AnimatorControllerParameter p = _params[i];
                    copy[i] = new AnimatorControllerParameter
                    {
                        name = p.name,
                        type = p.type,
                        defaultBool = p.defaultBool,
                        defaultFloat = p.defaultFloat,
                        defaultInt = p.defaultInt
                    };
                }
                return copy;
            }
        }

        public int layerCount => _layers.Count;

        public static int StringToHash(string name)
        {
            // CRC-32 of the UTF-8 bytes, as Unity's hash.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f, AnimatorControllerParameterType.Bool);

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value, AnimatorControllerParameterType.Float);

        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value, AnimatorControllerParameterType.Int);

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void SetTrigger(int id)
        {
            Writes.Add(id);
            AnimatorControllerParameter p = Param(id);
            if (p == null || p.type != AnimatorControllerParameterType.Trigger || !Live) return;
            // The trigger stays at 1 until ResetTrigger clears it, because no transition ever
            // consumes it. In Unity, a transition that uses a trigger resets it.
            _values[id] = 1f;
            Triggered.Add(p.name);
        }

        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Set(id, 0f, AnimatorControllerParameterType.Trigger);

        public int GetLayerIndex(string layerName) => _layers.FindIndex(l => l.Name == layerName);
        public float GetLayerWeight(int layerIndex) => _layers[layerIndex].Weight;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            // The base layer always weighs 1.
            if (layerIndex > 0 && layerIndex < _layers.Count && Live) _layers[layerIndex].Weight = weight;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState layer = _layers[layerIndex];
            if (layer.State == null) return default;
            float length = layer.State.clip != null ? layer.State.clip.length : 0f;
            return new AnimatorStateInfo(StringToHash(layer.Name + "." + layer.State.name), StringToHash(layer.State.name), layer.Time, length, 1f);
        }

        // No transitions are run, so there is never a next state.
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(StringToHash(stateName), layer, normalizedTime);

        // The state is found by its full path hash ("Layer.State") or its short name hash.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!Live) return;
            for (int i = 0; i < _layers.Count; i++)
            {
                if (layer >= 0 && i != layer) continue;
                LayerState ls = _layers[i];
                RuntimeAnimatorController.State found = ls.States.Find(s =>
                    StringToHash(s.name) == stateNameHash || StringToHash(ls.Name + "." + s.name) == stateNameHash);
                // A state that no layer has is ignored without any message, while Unity logs a
                // warning that the state could not be found.
                if (found == null) continue;
                if (float.IsNegativeInfinity(normalizedTime))
                    ls.Time = found == ls.State ? ls.Time : 0f;
                else
                    ls.Time = normalizedTime;
                // The switch happens at once, so GetCurrentAnimatorStateInfo reports the new state
                // straight away. Unity changes the state only at the animator's next update.
                ls.State = found;
                return;
            }
        }

        // Back to the controller's defaults: parameter values, layer weights, each layer's first state.
        public void Rebind()
        {
            _bound = true;
            _params.Clear();
            _values.Clear();
            _layers.Clear();
            RuntimeAnimatorController def = _controller != null ? _controller.Definition : null;
            if (def == null) return;
            foreach (AnimatorControllerParameter p in def.parameters)
            {
                _params.Add(p);
                _values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt
                    : p.defaultBool ? 1f : 0f;
            }
            if (def.layers.Count == 0)
            {
                _layers.Add(new LayerState("Base Layer", 1f, new List<RuntimeAnimatorController.State>()));
                return;
            }
            for (int i = 0; i < def.layers.Count; i++)
            {
                RuntimeAnimatorController.Layer l = def.layers[i];
                _layers.Add(new LayerState(l.name, i == 0 ? 1f : l.defaultWeight, l.states));
            }
        }

        // Moves every layer's state on by deltaTime, in clip lengths.
        public void Update(float deltaTime)
        {
            foreach (LayerState layer in _layers)
            {
                AnimationClip clip = layer.State?.clip;
                if (clip != null && clip.length > 0f)
                    layer.Time += deltaTime * speed / clip.length;
            }
        }

        private void OnEnable()
        {
            if (!_bound) Rebind();
        }

        private void LateUpdate()
        {
            // Time advances here in LateUpdate by Time.deltaTime, whatever the cullingMode. Unity
            // updates the animator between Update and LateUpdate, and with CullCompletely it stops
            // the animator while its renderers are not visible.
            if (_controller != null) Update(Time.deltaTime);
        }

        // Unity drops an animator's state when it is disabled, unless told to keep it.
        private void OnDisable()
        {
            if (!keepAnimatorStateOnDisable) Rebind();
        }

        private bool Live => isActiveAndEnabled && _controller != null;

        private AnimatorControllerParameter Param(int id) => _params.Find(p => p.nameHash == id);

        /// <summary>
        /// A parameter the controller lacks reads as 0, false or 0f with no message. Unity returns
        /// the same value but logs that the parameter does not exist.
        /// </summary>
        private float Get(int id) => _values.TryGetValue(id, out float v) ? v : 0f;

        // Writes go only to a parameter of that type, and only while the animator plays.
        private void Set(int id, float value, AnimatorControllerParameterType type)
        {
            Writes.Add(id);
            AnimatorControllerParameter p = Param(id);
            // A write to a parameter the controller lacks is dropped silently, though it is still
            // listed in Writes. Unity logs that the parameter does not exist.
            if (p == null || p.type != type || !Live) return;
            _values[id] = value;
        }

        private sealed class LayerState
        {
            public LayerState(string name, float weight, List<RuntimeAnimatorController.State> states)
            {
                Name = name;
                Weight = weight;
                States = states;
                State = states.Count > 0 ? states[0] : null;
            }

            public readonly string Name;
            public readonly List<RuntimeAnimatorController.State> States;
            public float Weight;
            public RuntimeAnimatorController.State State;
            public float Time;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys ?? new Keyframe[0];

        public Keyframe[] keys { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
