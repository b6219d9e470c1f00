// Stand-in for the Unity engine: objects that die with their scene, the hierarchy with its transform
// maths, components, the assets and the engine services the mod calls. Nothing is drawn or heard:
// renderers keep their state, sounds are printed.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using N = System.Numerics;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked }

    public static class Cursor { public static CursorLockMode lockState; }
    public static class Time { public static float deltaTime; }

    public class Object : Il2CppSystem.Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags;
        internal virtual bool Alive => true;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => a is null || !a.Alive ? b is null || !b.Alive : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal Object Clone()
        {
            var c = (Object)MemberwiseClone();
            c._ptr = IntPtr.Zero;
            return c;
        }

        /// <summary>
        /// Unity copies the whole GameObject when given a component. This makes a member-wise copy
        /// of just the object passed, with a fresh pointer.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var c = original.Copy();
            c.transform.SetParent(parent, worldPositionStays);
            return c;
        }

        /// <summary>
        /// Only a GameObject is accepted here. Unity also takes a component and keeps its
        /// GameObject, where this cast throws.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;

        /// <summary>
        /// Takes effect at once here. Unity destroys the object after the current Update loop.
        /// </summary>
        public static void Destroy(GameObject o)
        {
            o.transform.SetParent(null, false);
            o.Kill();
        }

        /// <summary>
        /// Inactive objects are found too. Unity's FindObjectOfType skips them by default.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => GameObject.s_all.SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> components = new();
        internal bool dead, keep;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            s_all.Add(this);
        }

        internal override bool Alive => !dead;
        public Transform transform => (Transform)components[0];
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, so inactive objects are always collected. Unity skips them
        /// when it is false.
        /// </summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new Il2CppArrayBase<T>();
            Collect(found);
            return found;
        }

        private void Collect<T>(List<T> found)
        {
            found.AddRange(components.OfType<T>());
            foreach (var c in transform.children) c.gameObject.Collect(found);
        }

        /// <summary>A root object by name, then a child by name for each further part of the path.</summary>
        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            var t = s_all.FirstOrDefault(g => g.transform.parent is null && g.name == names[0])?.transform;
            foreach (var n in names.Skip(1)) t = t?.children.FirstOrDefault(c => c.name == n);
            return t?.gameObject;
        }

        /// <summary>A deep copy of the hierarchy: the same local pose, components and children.</summary>
        internal GameObject Copy()
        {
            var g = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            var t = g.transform;
            (t.localPosition, t.localRotation, t.localScale) = (transform.localPosition, transform.localRotation, transform.localScale);
            foreach (var c in components.Skip(1))
            {
                var k = (Component)c.Clone();
                k.gameObject = g;
                g.components.Add(k);
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Copy().transform.SetParent(t, false);
            return g;
        }

        internal void Kill()
        {
            dead = true;
            s_all.Remove(this);
            foreach (var c in transform.children) c.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => gameObject.Alive;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Transform root => parent is null ? this : parent.root;

        private N.Matrix4x4 World => N.Matrix4x4.CreateScale(localScale) * N.Matrix4x4.CreateFromQuaternion(localRotation)
            * N.Matrix4x4.CreateTranslation(localPosition) * (parent is null ? N.Matrix4x4.Identity : parent.World);
        private N.Matrix4x4 Inverse => N.Matrix4x4.Invert(World, out var i) ? i : default;

        public Matrix4x4 localToWorldMatrix => new(World);
        public Matrix4x4 worldToLocalMatrix => new(Inverse);
        public Vector3 position { get => World.Translation; set => localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
        public Vector3 TransformPoint(Vector3 p) => N.Vector3.Transform(p, World);
        public Vector3 InverseTransformPoint(Vector3 p) => N.Vector3.Transform(p, Inverse);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = World;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            N.Matrix4x4.Decompose(p is null ? world : world * p.Inverse, out var s, out var r, out var t);
            (localScale, localRotation, localPosition) = (s, r, t);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => N.Vector3.Add(a, b);
        public static Vector3 operator -(Vector3 a, Vector3 b) => N.Vector3.Subtract(a, b);
        public static Vector3 operator *(Vector3 a, float k) => N.Vector3.Multiply(a, k);
        public static Vector3 Scale(Vector3 a, Vector3 b) => N.Vector3.Multiply(a, b);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => N.Vector3.Lerp(a, b, Math.Clamp(t, 0f, 1f));
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    public struct Vector2
    {
        /// <summary>
        /// The arguments are dropped. Unity's Vector2 keeps x and y.
        /// </summary>
        public Vector2(float x, float y) { }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
        public static implicit operator N.Quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(N.Quaternion q) => new() { x = q.X, y = q.Y, z = q.Z, w = q.W };
        public static Quaternion operator *(Quaternion a, Quaternion b) => N.Quaternion.Multiply(a, b);
        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => N.Quaternion.Slerp(a, b, Math.Clamp(t, 0f, 1f));
    }

    public struct Matrix4x4
    {
        private readonly N.Matrix4x4 _m;
        internal Matrix4x4(N.Matrix4x4 m) => _m = m;
        // Unity's matrices act on column vectors, so a * b applies b first.
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b._m * a._m);
        public Vector3 MultiplyPoint3x4(Vector3 p) => N.Vector3.Transform(p, _m);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;

        public void Encapsulate(Vector3 p)
        {
            N.Vector3 lo = N.Vector3.Min(min, p), hi = N.Vector3.Max(center + extents, p);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float k) => new(x.r * k, x.g * k, x.b * k, x.a * k);
        public override string ToString() => $"({r:0.##}, {g:0.##}, {b:0.##})";
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped. Unity's Rect keeps its position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Sin(float f) => MathF.Sin(f);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader. Unity's Shader.Find returns null for a name it does not know.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        /// <summary>
        /// color is kept apart from the named properties here. In Unity it is the shader's main
        /// colour property, so SetColor on that property also changes it.
        /// </summary>
        public Color color = new(1f, 1f, 1f);

        public Material(Shader shader) { }
        public Material(Material source) { name = source.name; color = source.color; _props = new(source._props); }

        public void SetColor(string property, Color value) => _props[property] = value;
        public void SetFloat(string property, float value) => _props[property] = value;
        public void EnableKeyword(string keyword) => _props[keyword] = true;
        public override string ToString() => $"{name} {color}" + string.Concat(_props.Select(p => $" {p.Key}={p.Value}"));
    }

    public class Mesh : Object
    {
        private readonly Dictionary<int, int[]> _triangles = new();
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int subMeshCount;
        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = triangles;

        public Bounds bounds
        {
            get
            {
                var b = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from the PNG header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // JPG data, which Unity's LoadImage also accepts, gives false here and leaves the
            // texture's size unchanged.
            if (data.Length < 24 || data[1] != 'P') return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Returns an empty sprite that holds neither the texture nor the rect, unlike Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, data.Length);
            return true;
        }

        public float length => _data.Length / (float)frequency;
    }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[sound] {clip.name} ({clip.length:0.00} s)");
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled = true;

        // Unity hands out, and takes in, a copy of the array.
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class BoxCollider : Component { public Vector3 size; }
    /// <summary>
    /// Any camera counts here. Unity's Camera.main is the first enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Component { public static Camera main => FindObjectOfType<Camera>(); }

    public class LODGroup : Component
    {
        public int forcedLOD = -1;
        public void ForceLOD(int index) => forcedLOD = index;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls) c(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// Unity's sceneLoaded passes a Scene and a LoadSceneMode, not a build index and a name.
        /// </summary>
        public static event Action<int, string> sceneLoaded;

        /// <summary>Destroys every object not kept across loads, makes the new scene's objects, then tells the listeners.</summary>
        public static void LoadScene(int buildIndex, string sceneName, Action build)
        {
            // The load is immediate here. Unity's LoadScene completes in the next frame.
            foreach (var g in GameObject.s_all.ToArray()) if (!g.transform.root.gameObject.keep) g.Kill();
            build?.Invoke();
            sceneLoaded?.Invoke(buildIndex, sceneName);
        }
    }
}
