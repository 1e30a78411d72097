// Stand-in for the Unity engine (UnityEngine and its Rendering, Networking, AddressableAssets and
// ResourceManagement parts): plain objects and components, a placeholder asset bundle and one engine
// frame for the host. It renders nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyPending;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object obj) => (object)obj != null && !obj.destroyed;

        /// <summary>Destroys the object at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object obj) => Engine.MarkDestroyed(obj);

        /// <summary>Clones the object's whole GameObject, pointing the clone's references to parts of the
        /// original at their clones, and puts the clone under the parent.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var clones = new Dictionary<Object, Object>();
            var copy = CloneTree(source, clones);
            copy.name = source.name + "(Clone)";
            copy.transform.parent = parent;
            foreach (var component in clones.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && clones.TryGetValue(value, out var clone)) field.SetValue(component, clone);
                    }
                }
            }
            // Awake runs here on every cloned behaviour, even under an inactive GameObject,
            // whereas Unity delays Awake until the object first becomes active.
            foreach (var behaviour in clones.Values.OfType<MonoBehaviour>()) Engine.Awake(behaviour);
            return (T)clones[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> clones)
        {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            clones[source] = copy;
            clones[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                // MemberwiseClone copies every field and shares arrays and lists with the
                // original. Unity's Instantiate copies only serialized fields, so the clone gets
                // its own arrays and lists and its other fields keep their initial values.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                clones[component] = clone;
            }
            foreach (var child in source.transform.children) CloneTree(child.gameObject, clones).transform.parent = copy.transform;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; internal set; } = true;

        /// <summary>
        /// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable, and Awake on
        /// first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Awake(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return [];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component { }

    /// <summary>The stand-in's own player loop, for the host: each call of RunFrame is one frame.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly List<MonoBehaviour> pendingStart = new();
        private static readonly List<Object> pendingDestroy = new();

        internal static void Awake(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            pendingStart.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void MarkDestroyed(Object obj)
        {
            pendingDestroy.Add(obj);
            IEnumerable<Object> marked = obj is GameObject gameObject ? gameObject.GetComponentsInChildren<Component>(true) : [obj];
            foreach (var part in marked) part.destroyPending = true;
        }

        /// <summary>Sets deltaTime, runs pending Starts, every Update, then the pending destroys with OnDestroy.
        /// A behaviour destroyed before its first frame gets no Start or Update.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in pendingStart.ToArray())
            {
                pendingStart.Remove(behaviour);
                if (!behaviour.destroyPending) Call(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.ToArray())
            {
                // Update also runs here on behaviours of inactive GameObjects, which Unity skips,
                // and there is no FixedUpdate or LateUpdate.
                if (!behaviour.destroyPending) Call(behaviour, "Update");
            }
            foreach (var obj in pendingDestroy.ToArray())
            {
                pendingDestroy.Remove(obj);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) DestroyNow(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour && behaviours.Remove(behaviour)) Call(behaviour, "OnDestroy");
            }
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            try
            {
                behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception from a message leaves the frame here, whereas Unity logs it and
                // carries on with the other behaviours.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = "" };
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static System.Random generator = new();

        /// <summary>
        /// NextDouble never reaches 1, whereas Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)generator.NextDouble();

        public static void InitState(int seed) => generator = new System.Random(seed);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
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

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class AnimationCurve { }

    public class Sprite : Object { }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Mesh : Object { }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class Light : Component { }

    /// <summary>The placeholder bundle is a text list of asset names; each loads as an empty asset of the
    /// asked type, named after the asset, and the same asset on every load.</summary>
    public class AssetBundle : Object
    {
        private HashSet<string> assetNames;
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using var reader = new StreamReader(stream);
            var lines = reader.ReadToEnd().Split('\n').Select(line => line.Trim());
            var bundle = new AssetBundle { assetNames = lines.Where(line => line != "" && !line.StartsWith('#')).ToHashSet(StringComparer.OrdinalIgnoreCase) };
            Console.WriteLine($"[Unity] asset bundle loaded: {bundle.assetNames.Count} assets");
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            // Only a listed name is found here, ignoring case, whereas Unity also accepts the
            // asset's short name.
            if (!assetNames.Contains(name)) return null;
            if (!assets.TryGetValue(name, out var asset)) assets[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<TObject> where TObject : Object { }

    public static class Addressables
    {
        /// <summary>Loads one of the game's addressable assets: an empty asset named after the key.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            Console.WriteLine($"[Unity] addressable loaded: {key}");
            // Each call here gives a new empty asset and never fails, whereas Addressables returns
            // the same loaded asset for a key and fails on an unknown one.
            return new AsyncOperationHandle<T>(new T { name = System.IO.Path.GetFileNameWithoutExtension(key.ToString()) });
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
