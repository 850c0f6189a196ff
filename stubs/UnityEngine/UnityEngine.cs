// Stand-in for the Unity engine, which can't be had here: only what LanroRia and its host call.
// Nothing is drawn; everything lives in memory, and the host runs the frames through Engine.Step.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Not Unity: the clock and frame loop that the engine runs, driven by the host and the tests.
    public static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();
        private static readonly List<(IEnumerator routine, float resumeAt)> coroutines = new List<(IEnumerator, float)>();
        internal static readonly List<Object> destroyed = new List<Object>();
        private static float time;

        // One frame: the time advances, due coroutines resume, then the frame's Destroy calls are carried out.
        public static void Step(float deltaTime)
        {
            time += deltaTime;

            foreach (var due in coroutines.Where(c => c.resumeAt <= time).ToList())
            {
                coroutines.Remove(due);
                Run(due.routine);
            }

            foreach (Object obj in destroyed)
            {
                objects.Remove(obj);
                (obj as Component)?.gameObject.components.Remove((Component)obj);
            }

            destroyed.Clear();
        }

        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            destroyed.Clear();
            time = 0f;
        }

        // After WaitForSeconds the coroutine resumes once that much time has passed, else on the next frame.
        internal static void Run(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                float wait = routine.Current is WaitForSeconds delay ? delay.seconds : 0f;
                coroutines.Add((routine, time + wait));
            }
        }
    }

    public class Object
    {
        // Every object is remembered, so FindObjectsOfTypeAll finds scene objects and loaded assets alike.
        public Object() => Engine.objects.Add(this);
        public virtual string name { get; set; }
        public static void Destroy(Object obj) => Engine.destroyed.Add(obj);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.objects.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = new Scene(true);
            transform = AddComponent<Transform>();
        }

        public Scene scene { get; internal set; }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Unity sends Awake as soon as a component is added; this is how BepInEx's loader starts a plug-in.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? Engine.objects.OfType<Transform>()
                .Where(child => child.parent == transform)
                .Select(child => child.gameObject.GetComponentInChildren<T>())
                .FirstOrDefault(found => found != null);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // Positions and rotations are kept in world space here, so a new parent leaves them as they are.
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Run(routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool ownCopies;

        // World-space and set by the host, as there are no meshes to measure.
        public Bounds bounds { get; set; }

        public Material[] sharedMaterials
        {
            get => shared;
            set
            {
                shared = value;
                ownCopies = false;
            }
        }

        // The first read gives the renderer its own copies, so changing them leaves the shared materials alone.
        public Material[] materials
        {
            get
            {
                if (!ownCopies)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    ownCopies = true;
                }

                return shared;
            }
        }

        public Material material
        {
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Collider : Component
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            values = new Dictionary<string, object>(source.values);
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object value) ? (Color)value : default;
        public void SetInt(string name, int value) => values[name] = value;
    }

    public class Shader : Object
    {
        internal readonly string[] properties;

        // Not in Unity: the host creates the shaders that the game holds, with the properties they declare.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        internal Sprite(Texture2D texture, Rect rect)
        {
            this.texture = texture;
            this.rect = rect;
        }

        public Texture2D texture { get; }
        public Rect rect { get; }
    }

    // Here a zip archive; a real bundle is built in the Unity editor.
    public class AssetBundle : Object
    {
        private ZipArchive archive;

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                return new AssetBundle { archive = ZipFile.OpenRead(path) };
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        public string[] GetAllAssetNames() => archive.Entries.Select(entry => entry.FullName.ToLower()).ToArray();

        // A GameObject outside any scene; a PNG gives it a sprite of the size in the PNG's header.
        public T LoadAsset<T>(string name) where T : Object
        {
            ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => e.FullName.ToLower() == name.ToLower());

            if (entry == null)
            {
                return null;
            }

            GameObject asset = new GameObject(Path.GetFileNameWithoutExtension(name));
            asset.scene = new Scene(false);
            byte[] header = new BinaryReader(entry.Open()).ReadBytes(24);

            if (header.Length == 24 && header[1] == 'P' && header[2] == 'N' && header[3] == 'G')
            {
                Texture2D texture = new Texture2D(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
                asset.AddComponent<SpriteRenderer>().sprite = new Sprite(texture, new Rect(0f, 0f, texture.width, texture.height));
            }

            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects) => archive.Dispose();
    }

    public enum PrimitiveType
    {
        Quad
    }

    public struct Rect
    {
        public float width, height;

        // The sprite's place in its texture is not kept, as nothing reads it.
        public Rect(float x, float y, float width, float height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        // Kept as Euler angles, as nothing here turns a vector.
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Bounds
    {
        public Vector3 center, min, max;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            min = new Vector3(center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f);
            max = new Vector3(center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool loaded;

        internal Scene(bool loaded) => this.loaded = loaded;

        public bool IsValid() => loaded;
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off,
        Front,
        Back
    }
}
