// Stand-in for the Unity engine (namespace UnityEngine): object trees, copying and destroying them,
// components, transforms (translation only), values, textures decoded from PNG, and Resources read from a
// folder beside the running program. No renderer, no layout engine, no asset pipeline.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        private bool destroyed;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>A destroyed GameObject leaves its parent; its whole tree is destroyed with it.</summary>
        public static void Destroy(Object obj)
        {
            if (Gone(obj)) return;
            if (obj is Component component) component.gameObject.components.Remove(component);
            if (obj is GameObject go) go.transform.parent = null;
            foreach (Object o in obj is GameObject tree ? tree.Tree() : new[] { obj }) o.destroyed = true;
        }

        /// <summary>
        /// Copies the whole object tree of <paramref name="original"/> with a shallow copy of each
        /// component, points every field that referred to an object inside the tree at its copy, and
        /// returns the copy of <paramref name="original"/> under <paramref name="parent"/>.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(copies);
            foreach (Object o in copies.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(o) is Object v && copies.TryGetValue(v, out Object c)) f.SetValue(o, c);
            Vector3 world = source.transform.Position;
            copy.transform.parent = parent;
            if (worldPositionStays) copy.transform.localPosition = parent == null ? world : parent.InverseTransformPoint(world);
            return (T)copies[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().OfType<GameObject>().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();

        /// <summary>Calls the named method, private or not, on each component.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) component.Call(methodName);
        }

        /// <summary>This object, its components and all its descendants with theirs, depth first.</summary>
        internal IEnumerable<Object> Tree() =>
            new Object[] { this }.Concat(components).Concat(transform.children.ToArray().SelectMany(child => child.gameObject.Tree()));

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)Copy();
            copies[this] = copy;
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                var c = (Component)component.Copy();
                copies[component] = c;
                copy.components.Add(c);
            }
            var children = ((Transform)copies[transform]).children = new List<Transform>();
            foreach (Transform child in transform.children)
            {
                child.gameObject.CopyTree(copies);
                children.Add((Transform)copies[child]);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Call(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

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

        public void SetAsLastSibling() { parent = parentTransform; }

        /// <summary>True for this transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x.parent) if (x == t) return true;
            return false;
        }

        internal Vector3 Position => parentTransform == null ? localPosition : parentTransform.Position + localPosition;
        public Vector3 TransformPoint(Vector3 position) => Position + position;
        public Vector3 InverseTransformPoint(Vector3 position) => position - Position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Real seconds since start.</summary>
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Trilinear }

    public sealed class Texture2D : Object
    {
        private Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }

        /// <summary>Nothing to upload: there is no GPU here, and the pixels stay readable.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes a PNG and takes its size; false when the bytes are no image.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3]);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public static class Resources
    {
        /// <summary>The game's built-in assets: the PNG file Resources/&lt;path&gt;.png beside the running program, as a sprite.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", path + ".png");
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (typeof(T) != typeof(Sprite) || !File.Exists(file) || !texture.LoadImage(File.ReadAllBytes(file))) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) as T;
        }
    }
}
