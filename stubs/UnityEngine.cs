/*
 * Stand-in for the Unity engine and its UI (UnityEngine, UnityEngine.UI, UnityEngine.Events,
 * UnityEngine.EventSystems), which cannot be had here. It holds only what PocketCalc, the loader
 * and game stand-ins and the example call: a scene of GameObjects with components, the key
 * queries answering from an input state that the host sets each frame, and Engine.Frame, which
 * runs one frame: Update on every enabled behaviour of an active object, then deferred destroys.
 * Nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Unity's numbers: IsBlocked compares ranges, so RightShift..AltGr and Mouse0 sit where Unity puts them.
    public enum KeyCode
    {
        /// <summary>
        /// Where this stub does less than Unity: Object has no == overload, so a destroyed object
        /// does not compare equal to null, as it does in Unity.
        /// </summary>
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        KeypadEnter = 271, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        AltGr = 313, Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = held, up = held;

        public static string inputString { get; private set; } = "";

        // NoInlining, so that a patch on these takes wherever they are called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }

        // The keys held this frame: those not held before went down, those no longer held went up.
        internal static void Advance(IEnumerable<KeyCode> keys, string typed)
        {
            HashSet<KeyCode> now = new HashSet<KeyCode>(keys);
            down = new HashSet<KeyCode>(now.Except(held));
            up = new HashSet<KeyCode>(held.Except(now));
            held = now;
            inputString = typed;
        }
    }

    // The host's part: one call a frame.
    public static class Engine
    {
        /// <summary>
        /// Only Update runs here. Unity also calls Start once before a behaviour's first Update and
        /// LateUpdate after every Update, and this stub never does either.
        /// </summary>
        public static void Frame(IEnumerable<KeyCode> keys, string typed)
        {
            Input.Advance(keys, typed);
            foreach (GameObject go in GameObject.all.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.enabled && go.activeInHierarchy) b.Call("Update");
            Object.Flush();
        }
    }

    public class Object
    {
        static readonly List<Object> doomed = new List<Object>();

        public virtual string name { get; set; }

        // Copies the whole hierarchy with its components; references inside it point into the copy.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Unlike Unity, the copies get no Awake call, and the copied root keeps the original's
            // name where Unity appends "(Clone)".
            GameObject root = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (Transform t in root.transform.Hierarchy())
            {
                map[t.gameObject] = Shallow(t.gameObject);
                foreach (Component c in t.gameObject.components) map[c] = Shallow(c);
            }
            foreach (KeyValuePair<object, object> pair in map) Fill(pair.Key, pair.Value, map);
            GameObject copy = (GameObject)map[root];
            GameObject.all.AddRange(copy.transform.Hierarchy().Select(t => t.gameObject));
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        static object Shallow(object o)
        {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
        }

        static void Fill(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Copy(f.GetValue(from), map));
        }

        // Objects of the hierarchy map to their copies and others stay shared; arrays and plain
        // objects are copied deeply, as Unity's serializer does.
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (v is Object) return map.TryGetValue(v, out object c) ? c : v;
            object copy = Shallow(v);
            if (v is Array a)
                for (int i = 0; i < a.Length; i++) ((Array)copy).SetValue(Copy(a.GetValue(i), map), i);
            else Fill(v, copy, map);
            return copy;
        }

        public static void Destroy(Object o) { doomed.Add(o); }

        /// <summary>
        /// Unity calls OnDisable on an enabled behaviour before its OnDestroy. This stub calls only
        /// OnDestroy.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.Call("OnDestroy");
                return;
            }
            GameObject go = (GameObject)o;
            go.transform.SetParent(null, false);
            foreach (Transform t in go.transform.Hierarchy())
            {
                GameObject.all.Remove(t.gameObject);
                foreach (Component b in t.gameObject.components) (b as MonoBehaviour)?.Call("OnDestroy");
            }
        }

        internal static void Flush()
        {
            foreach (Object o in doomed.ToArray()) DestroyImmediate(o);
            doomed.Clear();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        // A RectTransform among the types takes the place of the plain Transform, as in a UI.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        /// <summary>
        /// Only the flag changes. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.Hierarchy().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity calls a behaviour's Awake, Update and OnDestroy by name, private or not.
        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored and no position is kept or recomputed, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
        public void SetAsFirstSibling() { parent.children.Remove(this); parent.children.Insert(0, this); }
        public void SetAsLastSibling() { parent.children.Remove(this); parent.children.Add(this); }

        // A path of names joined by '/', each a child of the one before.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string n in path.Split('/')) if ((t = t?.children.FirstOrDefault(c => c.name == n)) == null) return null;
            return t;
        }

        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }

        // This transform and all below it, depth first.
        internal IEnumerable<Transform> Hierarchy() { return new[] { this }.Concat(children.SelectMany(c => c.Hierarchy())); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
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
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public class Material { }
    public class Sprite { }
    public enum TextAnchor { MiddleCenter = 4, MiddleRight = 5 }
    public enum HorizontalWrapMode { Wrap, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only the object is recorded. Unity's SetSelectedGameObject also sends deselect and
        /// select events to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class RectMask2D : MonoBehaviour { }
}
