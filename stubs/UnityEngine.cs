// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Networking).
// A plain object model of GameObjects and components, with real vector maths, so that the plug-in
// and the game stand-in run outside the engine. It renders nothing and runs no frame loop: the host
// calls what the engine would call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public string name;

        public int GetInstanceID() => id;

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.destroyed;

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, so the object tests false straight away. Unity
            // waits until after the current update to destroy it and calls OnDestroy, which this
            // stub never does.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.components.ForEach(c => c.destroyed = true);
                gameObject.transform.children.ForEach(t => Destroy(t.gameObject));
            }
        }

        /// <summary>Copies a GameObject with its components and children. References between the
        /// copied objects point at the copies, and each copied component is woken.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here, because a component passed in fails this cast.
            // Unity copies that component's GameObject and returns the copied component.
            var copy = Copy((GameObject)(Object)original, null, map);
            foreach (var component in map.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(component, mapped);
            foreach (var component in map.Values.OfType<Component>().Where(c => !(c is Transform))) component.Wake();
            return (T)(Object)copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.SetParent(parent);
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.id = ++nextId;
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in original.transform.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf { get; internal set; } = true;

        /// <summary>
        /// This only sets the flag. Unity would also run OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake runs here even on an inactive GameObject. Unity holds it back until the object
            // is first activated.
            component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                awake.Invoke(this, null);
                return;
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Position is a plain field, so moving a parent leaves its children in place, unlike
        /// Unity's world-space position.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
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
        public static Vector3 up => new Vector3(0, 1, 0);
        internal N.Vector3 Num => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// A zero normal gives NaN components here, where Unity returns the vector unchanged.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
            From(vector.Num - planeNormal.Num * (N.Vector3.Dot(vector.Num, planeNormal.Num) / planeNormal.Num.LengthSquared()));

        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.Num, b.Num);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        internal static Quaternion From(N.Quaternion q) => new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
        N.Quaternion Num => new N.Quaternion(x, y, z, w);

        public static Quaternion identity => From(N.Quaternion.Identity);

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Num), angle * (float)Math.PI / 180f));

        /// <summary>The rotation that turns (0, 0, 1) to forward, keeping up above.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // A zero forward, or one parallel to up, makes a zero vector to normalize and so gives
            // NaN here. Unity returns the identity for a zero forward.
            var f = N.Vector3.Normalize(forward.Num);
            var r = N.Vector3.Normalize(N.Vector3.Cross(N.Vector3.UnitY, f));
            var u = N.Vector3.Cross(f, r);
            return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1)));
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(N.Vector3.Transform(point.Num, rotation.Num));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public sealed class Random
    {
        static readonly System.Random generator = new System.Random();
        public static float value => (float)generator.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);
    }

    /// <summary>The clock is the host's to set; nothing advances it by itself.</summary>
    public static class Time
    {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Resources
    {
        // The game's prefabs that are loaded by path, made on first load.
        static readonly Dictionary<string, Func<Object>> assets = new Dictionary<string, Func<Object>>
        {
            ["Prefabs/NetworkedObjects/GameOverController"] = () => new GameObject("GameOverController").AddComponent<RoR2.GameOverController>().gameObject,
        };
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            // Making the prefab runs Awake on its component. Unity does not wake a loaded prefab
            // asset, only the instances made from it.
            if (!loaded.ContainsKey(path) && assets.TryGetValue(path, out var make)) loaded[path] = make();
            return loaded.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the texture's size from the PNG's header; false for data that is not PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is accepted, and only its size is read. Unity also takes JPG and decodes
            // the pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(pngSignature)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        static Scene active;
        public static Scene GetActiveScene() => active;
        /// <summary>
        /// This only renames the active scene. Unity loads the scene after the current frame and
        /// destroys the old scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName) => active = new Scene { name = sceneName };
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
        /// <summary>The clients; the first is the host's own.</summary>
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection> { new NetworkConnection(true) };
        public static void Spawn(GameObject obj) => obj.SetActive(true);
    }

    public class NetworkConnection
    {
        /// <summary>What a client does with a message that reaches it; the networking layer sets it.</summary>
        public static Action<NetworkReader> handler;
        public readonly List<byte[]> received = new List<byte[]>();
        readonly bool isHost;

        public NetworkConnection(bool isHost = false) => this.isHost = isHost;

        /// <summary>Hands the bytes to the client. The host's own client handles them at once; a
        /// remote client keeps them to handle in its own process.</summary>
        public void SendBytes(byte[] bytes)
        {
            received.Add(bytes);
            if (isHost) handler?.Invoke(new NetworkReader(bytes));
        }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        public void Write(int value) => stream.Write(BitConverter.GetBytes(value), 0, 4);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));
        public int ReadInt32() => reader.ReadInt32();
    }

    public class NetworkIdentity : Component
    {
        public bool localPlayerAuthority;
        public bool hasAuthority = true;
    }
}
