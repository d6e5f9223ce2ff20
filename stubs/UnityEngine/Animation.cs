// Stand-in for UnityEngine's animation: AnimationCurve and Keyframe (evaluated by Hermite
// interpolation between keys), WrapMode, AnimationClip (curves bound to properties of an
// object's hierarchy, which SampleAnimation writes), RuntimeAnimatorController (the clips) and
// Animator, which plays one clip of its controller as its state: its time runs with the frame
// loop at its speed, and each update samples the clip onto its object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    /// <summary>A key of a curve: its time and value and the slopes on either side.</summary>
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        /// <summary>Set for keys AddKey(time, value) made, whose slopes follow their neighbours.</summary>
        internal bool smooth;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent) : this()
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>
    /// A curve through keys. Between two keys it follows the cubic Hermite spline of their values
    /// and tangents (an infinite tangent holds the earlier value); before the first key and past
    /// the last it clamps, loops or ping-pongs after its wrap modes.
    /// </summary>
    public class AnimationCurve
    {
        readonly List<Keyframe> list = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) foreach (var k in keys) Insert(k);
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int length => list.Count;
        public Keyframe this[int index] => list[index];

        public Keyframe[] keys
        {
            get => list.ToArray();
            set
            {
                list.Clear();
                if (value != null) foreach (var k in value) Insert(k);
            }
        }

        /// <summary>A straight line between the two points.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>An S between the two points, flat at both ends.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        /// <summary>Adds a key with smooth slopes (through its neighbours); -1 when a key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            int i = Insert(new Keyframe(time, value) { smooth = true });
            Smooth();
            return i;
        }

        /// <summary>Adds the key; -1 when a key already sits at that time.</summary>
        public int AddKey(Keyframe key)
        {
            int i = Insert(key);
            Smooth();
            return i;
        }

        /// <summary>Replaces key <paramref name="index"/>, keeping the keys in time order; returns its new index.</summary>
        public int MoveKey(int index, Keyframe key)
        {
            var old = list[index];
            list.RemoveAt(index);
            key.smooth = false;
            int i = Insert(key);
            if (i < 0) { list.Insert(index, old); return index; }
            Smooth();
            return i;
        }

        public void RemoveKey(int index)
        {
            list.RemoveAt(index);
            Smooth();
        }

        int Insert(Keyframe key)
        {
            int i = 0;
            while (i < list.Count && list[i].time < key.time) i++;
            if (i < list.Count && list[i].time == key.time) return -1;
            list.Insert(i, key);
            return i;
        }

        /// <summary>Gives each smooth key the slope from its previous neighbour to its next one.</summary>
        void Smooth()
        {
            for (int i = 0; i < list.Count; i++)
            {
                var k = list[i];
                if (!k.smooth) continue;
                float slope = 0f;
                if (i > 0 && i < list.Count - 1) slope = (list[i + 1].value - list[i - 1].value) / (list[i + 1].time - list[i - 1].time);
                else if (i > 0) slope = (k.value - list[i - 1].value) / (k.time - list[i - 1].time);
                else if (i < list.Count - 1) slope = (list[i + 1].value - k.value) / (list[i + 1].time - k.time);
                k.inTangent = k.outTangent = slope;
                list[i] = k;
            }
        }

        public float Evaluate(float time)
        {
            if (list.Count == 0) return 0f;
            if (list.Count == 1) return list[0].value;
            float start = list[0].time, end = list[list.Count - 1].time, span = end - start;
            if (time < start) time = Wrap(preWrapMode, time, start, span);
            else if (time > end) time = Wrap(postWrapMode, time, start, span);
            if (time <= start) return list[0].value;
            if (time >= end) return list[list.Count - 1].value;
            int i = 1;
            while (list[i].time < time) i++;
            var a = list[i - 1];
            var b = list[i];
            float dt = b.time - a.time;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }

        static float Wrap(WrapMode mode, float time, float start, float span)
        {
            if (span <= 0f) return start;
            float off = time - start;
            switch (mode)
            {
                case WrapMode.Loop:
                    off %= span;
                    return start + (off < 0f ? off + span : off);
                case WrapMode.PingPong:
                    {
                        float p = off % (2f * span);
                        if (p < 0f) p += 2f * span;
                        return start + (p <= span ? p : 2f * span - p);
                    }
                default: return time < start ? start : start + span;
            }
        }
    }

    /// <summary>
    /// A clip: curves bound to properties of objects under the one it is sampled on. SampleAnimation
    /// writes the curves' values at a time: Transform's m_LocalPosition and m_LocalScale (.x .y .z),
    /// GameObject's m_IsActive, SpriteRenderer's m_Color (.r .g .b .a) and m_Enabled of a Behaviour
    /// or Renderer.
    /// </summary>
    public class AnimationClip : Object
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> curves =
            new List<(string, Type, string, AnimationCurve)>();

        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;
        public bool empty => curves.Count == 0;

        /// <summary>Seconds: the last key time of its curves.</summary>
        public float length => curves.Count == 0 ? 0f : curves.Max(c => c.curve.length > 0 ? c.curve[c.curve.length - 1].time : 0f);

        /// <summary>Binds a curve to a property of the object at <paramref name="relativePath"/> (child names joined by '/'); a null curve removes the binding.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == (relativePath ?? "") && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath ?? "", type, propertyName, curve));
        }

        public void ClearCurves() => curves.Clear();

        /// <summary>Writes every curve's value at <paramref name="time"/> into the objects under <paramref name="go"/>.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go is null) throw new ArgumentNullException(nameof(go));
            foreach (var (path, type, property, curve) in curves)
            {
                var target = Find(go.transform, path);
                if (target == null) continue;
                float v = curve.Evaluate(time);
                Apply(target, type, property, v);
            }
        }

        static Transform Find(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            var at = root;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < at.childCount && next == null; i++)
                    if (at.GetChild(i).gameObject.name == part) next = at.GetChild(i);
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        static void Apply(Transform t, Type type, string property, float v)
        {
            int dot = property.LastIndexOf('.');
            string field = dot >= 0 ? property.Substring(0, dot) : property, axis = dot >= 0 ? property.Substring(dot + 1) : "";
            if (type == typeof(Transform))
            {
                if (field == "m_LocalPosition" || field == "localPosition") t.localPosition = With(t.localPosition, axis, v);
                else if (field == "m_LocalScale" || field == "localScale") t.localScale = With(t.localScale, axis, v);
            }
            else if (type == typeof(GameObject))
            {
                if (field == "m_IsActive") t.gameObject.SetActive(v > 0.5f);
            }
            else if (type == typeof(SpriteRenderer) && field == "m_Color")
            {
                var r = t.gameObject.GetComponent<SpriteRenderer>();
                if (r == null) return;
                var c = r.color;
                switch (axis)
                {
                    case "r": c.r = v; break;
                    case "g": c.g = v; break;
                    case "b": c.b = v; break;
                    case "a": c.a = v; break;
                }
                r.color = c;
            }
            else if (field == "m_Enabled")
            {
                foreach (var component in t.gameObject.components.ToArray())
                {
                    if (!type.IsInstanceOfType(component)) continue;
                    if (component is Behaviour b) b.enabled = v > 0.5f;
                    else if (component is Renderer r) r.enabled = v > 0.5f;
                }
            }
        }

        static Vector3 With(Vector3 vector, string axis, float v)
        {
            switch (axis)
            {
                case "x": vector.x = v; break;
                case "y": vector.y = v; break;
                case "z": vector.z = v; break;
            }
            return vector;
        }
    }

    /// <summary>An animator's controller: the clips it plays, one state each, named after the clip.</summary>
    public class RuntimeAnimatorController : Object
    {
        /// <summary>A controller of these clips (the engine loads them from assets; the host makes them here).</summary>
        public RuntimeAnimatorController(params AnimationClip[] clips) { animationClips = clips ?? new AnimationClip[0]; }

        public AnimationClip[] animationClips { get; }
    }

    /// <summary>Where an animator's layer is: its state and how far through it.</summary>
    public struct AnimatorStateInfo
    {
        internal string name;

        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        /// <summary>Times through the state: 0.5 halfway, 1 at the end of the first pass.</summary>
        public float normalizedTime { get; internal set; }
        /// <summary>Seconds of one pass.</summary>
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }

        public bool IsName(string name) =>
            Animator.StringToHash(name) == fullPathHash || Animator.StringToHash(name) == shortNameHash;
    }

    /// <summary>
    /// Plays the clips of its controller, one at a time, as its state (the first clip to start
    /// with). Each update moves the state's time on by the time step times its speed and samples
    /// the clip onto its object. The frame loop calls <see cref="TickAll"/>.
    /// </summary>
    public class Animator : Behaviour
    {
        const string Layer = "Base Layer.";
        static readonly List<Animator> all = new List<Animator>();

        RuntimeAnimatorController controller;
        AnimationClip state;
        float seconds;

        public Animator() { all.Add(this); }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                state = value != null && value.animationClips.Length > 0 ? value.animationClips[0] : null;
                seconds = 0f;
            }
        }

        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }

        /// <summary>The hash the engine gives a name: the CRC-32 of its UTF-8 bytes.</summary>
        public static int StringToHash(string name) => unchecked((int)Png.Crc32(Encoding.UTF8.GetBytes(name ?? "")));

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex != 0) throw new ArgumentOutOfRangeException(nameof(layerIndex), "The stand-in animator has one layer");
            if (state == null) return new AnimatorStateInfo();
            float length = state.length;
            return new AnimatorStateInfo
            {
                name = state.name,
                fullPathHash = StringToHash(Layer + state.name),
                shortNameHash = StringToHash(state.name),
                length = length,
                normalizedTime = length > 0f ? seconds / length : 0f,
                speed = speed,
                loop = state.isLooping,
            };
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>
        /// Switches to the state of that hash (full path or short name) at the normalized time; no
        /// time keeps the time when it is the current state and starts a new one from 0.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var clip = controller?.animationClips.FirstOrDefault(c => c != null
                && (StringToHash(c.name) == stateNameHash || StringToHash(Layer + c.name) == stateNameHash));
            if (clip == null)
            {
                Console.WriteLine($"[Warning:     Unity] Animator.Play: state {stateNameHash} could not be found on {name}");
                return;
            }
            if (!ReferenceEquals(clip, state) || !float.IsNegativeInfinity(normalizedTime))
                seconds = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * clip.length;
            state = clip;
        }

        /// <summary>Moves the state on by <paramref name="deltaTime"/> times the speed and samples its clip onto the object.</summary>
        public void Update(float deltaTime)
        {
            if (state == null || owner == null) return;
            seconds += deltaTime * speed;
            float length = state.length, at = seconds;
            if (length > 0f)
            {
                if (state.wrapMode == WrapMode.Loop) at = ((seconds % length) + length) % length;
                else if (state.wrapMode == WrapMode.PingPong)
                {
                    float p = ((seconds % (2f * length)) + 2f * length) % (2f * length);
                    at = p <= length ? p : 2f * length - p;
                }
                else at = Math.Clamp(seconds, 0f, length);
            }
            state.SampleAnimation(gameObject, at);
        }

        /// <summary>Updates every enabled animator on an active object by the frame's time (the frame loop calls this).</summary>
        public static void TickAll(float deltaTime, float unscaledDeltaTime)
        {
            all.RemoveAll(a => a.destroyed);
            foreach (var a in all.ToArray())
                if (!a.destroyed && a.owner != null && a.enabled && a.gameObject.activeInHierarchy)
                    a.Update(a.updateMode == AnimatorUpdateMode.UnscaledTime ? unscaledDeltaTime : deltaTime);
        }
    }
}
