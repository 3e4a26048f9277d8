// Stand-in for the Unity engine (UnityEngine.*), which can't be had here: plain objects,
// components and a frame step, vector maths on System.Numerics, JsonUtility on Newtonsoft.Json,
// a one-peer network layer and a small Addressables. Written from the plugin's calls, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>False when null or destroyed.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void DontDestroyOnLoad(Object target) { } // the stand-in never unloads a scene

        /// <summary>
        /// Only components on objects active in the hierarchy are found, so asking for GameObject
        /// or ScriptableObject types always gives an empty array here, unlike Unity, which finds
        /// those as well.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>
        /// Destruction happens at once, with OnDestroy called immediately, unlike Unity, which
        /// waits until after the current Update loop before destroying the object.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in go.components.ToArray()) Destroy(component);
                GameObject.live.Remove(go);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component component)
            {
                component.Message("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>Copies a prefab with its components and children; references inside the prefab point at the copies.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // No Awake is called on the copy's behaviours here, unlike Unity, which calls Awake on
            // an instantiated active object's scripts.
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Object o in map.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(o) is Object value && map.TryGetValue(value, out Object mapped)) f.SetValue(o, mapped);
            return copy;
        }

        static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components)
                if (component is not Transform)
                {
                    var clone = (Component)component.MemberwiseClone();
                    clone.gameObject = copy;
                    copy.components.Add(clone);
                    map[component] = clone;
                }
            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            live.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Calls the behaviour's Awake when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) component.Message("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        IEnumerable<GameObject> Tree() => transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);
    }

    public class Component : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        /// <summary>Calls a Unity message (Awake, Update, ...) when the behaviour declares it.</summary>
        internal void Message(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out MethodInfo method))
                messages[(GetType(), message)] = method = GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class MonoBehaviour : Component
    {
        List<IEnumerator> routines;

        /// <summary>Runs the routine to its first yield now, then one step a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // The value each step yields is ignored, so a WaitForSeconds or a nested routine lasts
            // one frame here, unlike Unity; the method also returns nothing, where Unity returns a
            // Coroutine.
            if (routine.MoveNext()) (routines ??= new List<IEnumerator>()).Add(routine);
        }

        internal void StepRoutines()
        {
            if (routines != null)
                foreach (IEnumerator routine in routines.ToArray())
                    if (!routine.MoveNext()) routines.Remove(routine);
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Only the parents' positions are summed, unlike Unity, which also applies the
            // parents' rotation and scale.
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        /// <summary>
        /// The second argument is ignored and localPosition is kept, unlike Unity, where true
        /// adjusts the local values so the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    /// <summary>The engine's frame: one call delivers network messages, then runs FixedUpdate, Update and coroutines.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Only FixedUpdate, Update and coroutines run, once each per call, unlike Unity, which
        /// also calls Start, OnEnable and LateUpdate and may run FixedUpdate zero or several times
        /// a frame.
        /// </summary>
        public static void Step()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            // unscaledTime advances by the fixed step on each call here, unlike Unity, where it
            // follows real time.
            Time.unscaledTime += Time.fixedDeltaTime;
            while (Networking.NetworkClient.incoming.Count > 0) Run(Networking.NetworkClient.incoming.Dequeue());
            MonoBehaviour[] behaviours = GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in behaviours)
                    if (behaviour) Run(() => behaviour.Message(message));
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour) Run(behaviour.StepRoutines);
        }

        // As in Unity, an exception is logged and the frame goes on.
        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Console.WriteLine("[Error: Unity Log] " + e); }
        }
    }

    public static class Time
    {
        public const float fixedDeltaTime = 0.02f;
        public static float fixedTime, unscaledTime;
    }

    public static class Application
    {
        /// <summary>
        /// The value is always this fixed text, unlike Unity, which gives the engine's version.
        /// </summary>
        public static string unityVersion => "stand-in";
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info: Unity Log] " + message);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also reads and writes public properties and dictionaries, unlike Unity's
        /// JsonUtility, which handles only serializable fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj, bool prettyPrint) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        internal N.Vector3 N => new N.Vector3(x, y, z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => a.N + b.N;
        public static Vector3 operator -(Vector3 a, Vector3 b) => a.N - b.N;
        public static Vector3 operator -(Vector3 a) => -a.N;
        public static Vector3 operator *(Vector3 a, float d) => a.N * d;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion { q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.N), angle * MathF.PI / 180f) };
        /// <summary>Unity's order: Z first, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => N.Vector3.Transform(point.N, rotation.q);
    }

    public struct Matrix4x4
    {
        N.Matrix4x4 m;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        { m = N.Matrix4x4.CreateScale(s.N) * N.Matrix4x4.CreateFromQuaternion(q.q) * N.Matrix4x4.CreateTranslation(pos.N) };
        public Vector3 MultiplyPoint3x4(Vector3 point) => N.Vector3.Transform(point.N, m);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public void Encapsulate(Bounds bounds)
        {
            N.Vector3 min = N.Vector3.Min((center - size * 0.5f).N, (bounds.center - bounds.size * 0.5f).N);
            N.Vector3 max = N.Vector3.Max((center + size * 0.5f).N, (bounds.center + bounds.size * 0.5f).N);
            center = (min + max) * 0.5f;
            size = max - min;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        /// <summary>The colour in sRGB gamma space.</summary>
        public Color gamma => new Color(Gamma(r), Gamma(g), Gamma(b), a);
        static float Gamma(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { } // nothing to upload: the stand-in has no GPU
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Checks the PNG signature and sizes the texture from the IHDR header; pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and the sprite takes the texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Bounds bounds;
        public void RecalculateNormals() { } // no renderer in the stand-in reads normals

        public void RecalculateBounds()
        {
            N.Vector3 min = vertices.Length > 0 ? vertices[0].N : default, max = min;
            foreach (Vector3 v in vertices) { min = N.Vector3.Min(min, v.N); max = N.Vector3.Max(max, v.N); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// A new shader is always returned, unlike Unity, which gives null for a name it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { name = shader.name; }
        public Color color;
        public void SetTexture(string name, Texture value) { } // no renderer in the stand-in reads textures
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    /// <summary>
    /// The bounds here are the mesh's local bounds, unlike Unity, where Renderer.bounds is a
    /// world-space box.
    /// </summary>
    public class Renderer : Component
    {
        public Material sharedMaterial;
        /// <summary>Its mesh's bounds; empty while its object is inactive.</summary>
        public Bounds bounds => gameObject.activeInHierarchy ? GetComponent<MeshFilter>().sharedMesh.bounds : default;
    }

    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour { public bool raycastTarget; }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active; }

    public static class NetworkClient
    {
        public static bool active;
        /// <summary>Messages on their way to this peer, read on the next frame.</summary>
        internal static readonly Queue<Action> incoming = new Queue<Action>();
    }

    public class NetworkWriter : BinaryWriter
    {
        public NetworkWriter() : base(new MemoryStream()) { }
        public void WriteBytesFull(byte[] buffer) { Write((ushort)buffer.Length); Write(buffer); }
        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    }

    public class NetworkReader : BinaryReader
    {
        public NetworkReader(byte[] buffer) : base(new MemoryStream(buffer)) { }
        public byte[] ReadBytesAndSize() => ReadBytes(ReadUInt16());
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        string InternalId { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    using UnityEngine.AddressableAssets;

    public struct AsyncOperationHandle<T>
    {
        readonly ResourceLocation location;
        internal AsyncOperationHandle(ResourceLocation location) { this.location = location; }

        public T WaitForCompletion() => location.asset
            ? (T)(object)location.asset
            : throw new InvalidOperationException("Asset at " + location.PrimaryKey + " could not be loaded");
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.ResourceManagement.ResourceLocations;

    public static class Addressables
    {
        public static readonly List<IResourceLocator> ResourceLocators = new List<IResourceLocator>();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location) => new AsyncOperationHandle<T>((ResourceLocation)location);
    }

    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>A locator over assets that the host registers under their keys.</summary>
    public sealed class ResourceLocationMap : IResourceLocator
    {
        readonly Dictionary<string, ResourceLocation> locations = new Dictionary<string, ResourceLocation>();
        public IEnumerable<object> Keys => locations.Keys;
        public void Add(string key, Object asset) => locations[key] = new ResourceLocation(key, asset);

        public bool Locate(object key, Type type, out IList<IResourceLocation> found)
        {
            found = locations.TryGetValue(key as string ?? "", out ResourceLocation l) && type.IsInstanceOfType(l.asset)
                ? new List<IResourceLocation> { l } : null;
            return found != null;
        }
    }

    internal sealed class ResourceLocation : IResourceLocation
    {
        internal readonly Object asset;
        public ResourceLocation(string key, Object asset) { PrimaryKey = InternalId = key; this.asset = asset; }
        public string PrimaryKey { get; }
        public string InternalId { get; }
    }
}
