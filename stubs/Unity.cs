// Stand-in for the Unity engine: plain objects with only the members that the plug-in, its dynamic skin manager and the
// example call. It renders and simulates nothing; an asset bundle is a text file naming the assets it holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A null or destroyed Object is false, as in Unity.
        public static implicit operator bool(Object obj) => (object)obj != null && !obj.destroyed;

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be cloned in this stub, and any other original fails here;
            // Unity's Instantiate also copies other Object types such as components.
            GameObject copy = (original as GameObject).Copy(parent);
            copy.name = original.name + "(Clone)";
            return copy as T;
        }

        /// <summary>
        /// Destruction takes effect at once here, marking the object and detaching it; Unity defers
        /// the actual destruction of an object passed to Destroy until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
        }

        // Runs an event method such as Awake or Start as Unity does: an exception is written to the console, and the
        // caller goes on.
        internal static void SendMessage(object target, string methodName)
        {
            try
            {
                target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error:Unity] " + e.InnerException);
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Start runs here inside AddComponent, right after Awake; in Unity, Awake runs when
            // the component is added but Start waits until just before the component's first frame
            // update.
            if (component is MonoBehaviour)
            {
                SendMessage(component, "Awake");
                SendMessage(component, "Start");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
                return Array.Empty<T>();
            return components.OfType<T>()
                .Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal void Remove(Component component) => components.Remove(component);

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.SetParent(parent);
            copy.components.AddRange(components.Skip(1).Select(component => component.CopyTo(copy)));
            foreach (Transform child in transform)
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal override void OnDestroy()
        {
            transform.SetParent(null);
            foreach (Transform child in transform)
                Destroy(child.gameObject);
            components.ForEach(component => component.destroyed = true);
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

        internal Component CopyTo(GameObject copy)
        {
            var component = (Component)MemberwiseClone();
            component.gameObject = copy;
            return component;
        }

        internal override void OnDestroy() => gameObject.Remove(this);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        // The children as they are now, so that a loop may move or destroy them.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class ScriptableObject : Object
    {
        // Unity runs the new object's Awake inside CreateInstance.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class AnimationCurve
    {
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

    public class AssetBundle : Object
    {
        private readonly HashSet<string> assetNames;

        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle(IEnumerable<string> assetNames)
        {
            this.assetNames = new HashSet<string>(assetNames);
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return new AssetBundle(reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // A held asset is a blank object named after its file, the same one on every load.
        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assetNames.Contains(name))
                return null;
            if (!loaded.TryGetValue(name, out Object asset))
                loaded[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's asset at that key, here a blank object named by the key.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new AsyncOperationHandle<T>(new T { name = key.ToString() });
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
