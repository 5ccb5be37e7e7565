// Stand-in for UnityEngine (Unity engine): the scene model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, Debug and Time. Plain state; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideAndDontSave = 61 }

/// <summary>
/// The numeric values differ from Unity's LogType, which also has Assert and Log, so Warning and
/// Exception are 1 and 2 here rather than Unity's 2 and 4.
/// </summary>
public enum LogType { Error, Warning, Exception }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent(Type type) : Attribute { public Type m_Type0 = type; }

public class Object
{
    internal static readonly List<Object> Live = new();
    static int nextId;
    internal int id;
    internal bool destroyed;
    string objectName = "";

    public Object() => Register();
    internal void Register() { id = ++nextId; destroyed = false; Live.Add(this); }

    public virtual string name { get => objectName; set => objectName = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
    public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && destroyed;
    public override int GetHashCode() => id;

    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (Dead(obj)) return;
        Engine.Doomed.Add((obj, Time.time + Math.Max(0f, t)));
    }
    public static void DestroyImmediate(Object obj) => Engine.Retire(obj);
    /// <summary>
    /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene loads;
    /// Engine.Clear still destroys it here.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Copy(original, parent, false, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Engine.Copy(original, null, true, (position, rotation));

    // Live objects of the type; components of inactive GameObjects only with includeInactive.
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        Live.OfType<T>().Where(o => !o.destroyed && (includeInactive || o is not Component c || c.gameObject == null || c.gameObject.activeInHierarchy)).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal Transform transformField;
    bool active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Engine.Attach(this, components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (var type in components) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
    }

    public Transform transform => transformField;
    /// <summary>
    /// Any int is kept here, unlike Unity, which accepts only layers 0 to 31 and logs an error
    /// otherwise.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transformField?.parentField == null || transformField.parentField.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value || destroyed) return;
        bool was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Engine.Activate(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform) && transformField is not RectTransform) { Engine.Attach(this, type); return transformField; }
        if (typeof(Transform).IsAssignableFrom(type)) return transformField;
        foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
        var component = Engine.Attach(this, type);
        if (activeInHierarchy) Engine.Wake(component);
        return component;
    }

    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

    internal IEnumerable<GameObject> Below(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transformField.children.ToArray())
            foreach (var go in child.gameObject.Below(includeInactive)) yield return go;
    }
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

    internal IEnumerable<GameObject> Above(bool includeInactive)
    {
        for (var t = transformField; t != null; t = t.parentField)
            if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
    }
    public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Above(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

    public static GameObject Find(string name) =>
        Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && (g.name == name || g.transformField.Path().EndsWith("/" + name.TrimStart('/'))));
}

public class Component : Object
{
    [ThreadStatic] internal static GameObject Owner;
    internal bool awake;
    public Component() { gameObject = Owner; }

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transformField;
    public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
    public bool CompareTag(string tag) => gameObject.CompareTag(tag);

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
}

public class Behaviour : Component
{
    internal bool enabledField = true;
    public bool enabled
    {
        get => enabledField;
        set
        {
            if (enabledField == value || destroyed) return;
            enabledField = value;
            if (awake && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => awake && enabledField && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Needs a parameterless constructor and sends no Awake or OnEnable, unlike Unity, whose
    /// CreateInstance has only the ScriptableObject constraint and calls Awake on the new instance.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class Transform : Component, IEnumerable
{
    internal Transform parentField;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentField; set => SetParent(value, true); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parentField) if (t == parent) return true; return false; }
    public int GetSiblingIndex() => parentField?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index)
    {
        if (parentField == null) return;
        parentField.children.Remove(this);
        parentField.children.Insert(Math.Clamp(index, 0, parentField.children.Count), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentField || p != null && p.IsChildOf(this)) return;
        Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        parentField?.children.Remove(this);
        parentField = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = pos; rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
    }
    static float Div(float a, float b) => b == 0f ? a : a / b;

    public Vector3 position
    {
        get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
        set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentField == null ? localRotation : parentField.rotation * localRotation;
        set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
    }
    // Rotation is ignored when scales are combined.
    public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

    public Vector3 TransformPoint(Vector3 p)
    {
        var q = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parentField == null ? q : parentField.TransformPoint(q);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var q = Quaternion.Inverse(localRotation) * ((parentField == null ? p : parentField.InverseTransformPoint(p)) - localPosition);
        return new Vector3(Div(q.x, localScale.x), Div(q.y, localScale.y), Div(q.z, localScale.z));
    }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
    internal string Path() => parentField == null ? "/" + name : parentField.Path() + "/" + name;
}

public sealed class RectTransform : Transform
{

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }

    // A RectTransform without a RectTransform parent spans the screen.
    Vector2 ParentSize => parentField is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
    public Rect rect
    {
        get
        {
            var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }
}

public static class Screen
{
    /// <summary>
    /// Width and height are fixed defaults with public setters here, unlike Unity, where they are
    /// read-only and report the real screen or window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class Debug
{
    // Stand-in only: every message logged, for the host to print.
    public static event Action<LogType, string> Logged;
    static void Emit(LogType type, object message) => Logged?.Invoke(type, message?.ToString() ?? "Null");
    public static void LogWarning(object message) => Emit(LogType.Warning, message);
    public static void LogError(object message) => Emit(LogType.Error, message);
    public static void LogException(Exception exception) => Emit(LogType.Exception, exception);
}

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    public static double realtimeSinceStartupAsDouble { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
}
