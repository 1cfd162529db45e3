// Plain stand-in for the Unity engine, which does not run here: only the UnityEngine members that the
// plugin and the example call. Objects live in memory; nothing is rendered.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // The engine wakes a new component or scriptable object by calling its Awake, public or not.
        internal static T Wake<T>(T created) where T : Object
        {
            created.GetType().GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(created, null);
            return created;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return Wake(component);
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // The object itself and every object below it.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => Wake(new T());
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        // The game loading one of its shaders.
        public Shader(string name)
        {
            this.name = name;
            loaded[name] = this;
        }

        // A shader the game has loaded, or null.
        public static Shader Find(string name) => loaded.TryGetValue(name, out Shader shader) ? shader : null;
    }

    // The bundle is a text file of asset names, one a line; an asset is made, named after its file, on its
    // first load, and the same object is returned on every later load of that name.
    public class AssetBundle : Object
    {
        private readonly HashSet<string> assetNames;
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        private AssetBundle(IEnumerable<string> assetNames) => this.assetNames = new HashSet<string>(assetNames);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using StreamReader reader = new StreamReader(stream);
            return new AssetBundle(reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assetNames.Contains(name)) return null;
            if (!assets.TryGetValue(name, out Object asset))
                assets[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
