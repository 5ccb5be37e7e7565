// Stand-in for the Unity player loop (stand-in only API): the host runs frames with Engine.Frame and
// empties the world with Engine.Clear; messages (Awake, Start, Update, ...) are found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine;

public static class Engine
{
    internal static readonly List<(Object obj, float due)> Doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    // One frame: time moves on; Start (once), Update, LateUpdate, FixedUpdate on every active, enabled
    // MonoBehaviour in creation order; then the objects passed to Object.Destroy that are due go.
    public static void Frame(float deltaTime)
    {
        Time.frameCount++;
        Time.unscaledTime += deltaTime;
        Time.realtimeSinceStartupAsDouble += deltaTime;
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.time += Time.deltaTime;
        foreach (var b in Behaviours())
            if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
        // FixedUpdate runs exactly once per frame, after LateUpdate, unlike Unity, which runs it
        // zero or more times per frame at fixedDeltaTime steps before Update.
        foreach (var message in new[] { "Update", "LateUpdate", "FixedUpdate" })
            foreach (var b in Behaviours())
                if (b.started && b.isActiveAndEnabled) Send(b, message);
        var due = Doomed.Where(d => d.due <= Time.time).ToList();
        Doomed.RemoveAll(d => d.due <= Time.time);
        foreach (var (obj, _) in due) Retire(obj);
        Object.Live.RemoveAll(o => o.destroyed);
    }

    // Destroys every live object at once.
    public static void Clear()
    {
        Doomed.Clear();
        foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform?.parent == null).ToList()) Retire(go);
        foreach (var o in Object.Live.ToList()) Retire(o);
        Object.Live.RemoveAll(o => o.destroyed);
    }

    static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>().Where(b => !b.destroyed).ToArray();

    internal static void Send(Component target, string message)
    {
        var type = target.GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != null && t != typeof(Component); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        if (method == null) return;
        // The return value is discarded, so a Start written as an IEnumerator is never run as a
        // coroutine here, unlike Unity.
        try { method.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static Component Attach(GameObject go, Type type)
    {
        var previous = Component.Owner;
        Component.Owner = go;
        Component c;
        try { c = (Component)Activator.CreateInstance(type, true); }
        finally { Component.Owner = previous; }
        c.gameObject = go;
        if (c is Transform t)
        {
            var old = go.transformField;
            if (old != null)
            {
                t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
                t.parentField = old.parentField;
                if (old.parentField != null) old.parentField.children[old.parentField.children.IndexOf(old)] = t;
                foreach (var child in old.children) { child.parentField = t; t.children.Add(child); }
                go.components.Remove(old);
                old.destroyed = true;
            }
            go.transformField = t;
            go.components.Insert(0, t);
        }
        else go.components.Add(c);
        return c;
    }

    // Awake, then OnEnable when enabled.
    internal static void Wake(Component c)
    {
        if (c.awake || c.destroyed) return;
        c.awake = true;
        Send(c, "Awake");
        if (c is Behaviour { enabledField: true } && !c.destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
    }

    // The effective activity of go's subtree changed.
    internal static void Activate(GameObject go, bool active)
    {
        foreach (var c in go.components.ToArray())
        {
            if (c.destroyed) continue;
            if (!active) { if (c is Behaviour { awake: true, enabledField: true }) Send(c, "OnDisable"); }
            else if (!c.awake) Wake(c);
            else if (c is Behaviour { enabledField: true }) Send(c, "OnEnable");
        }
        foreach (var child in go.transform.children.ToArray())
            if (child.gameObject.activeSelf) Activate(child.gameObject, active);
    }

    internal static void Retire(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        switch (obj)
        {
            case GameObject go:
                if (go.activeInHierarchy) Activate(go, false);
                Bury(go);
                go.transform.parentField?.children.Remove(go.transform);
                go.transform.parentField = null;
                break;
            case Transform:
                Debug.LogError("Destroying the Transform component is not allowed.");
                break;
            case Component c:
                if (c is Behaviour { awake: true, enabledField: true } && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                if (c.awake) Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                break;
            default:
                obj.destroyed = true;
                break;
        }
    }

    static void Bury(GameObject go)
    {
        foreach (var c in go.components.ToArray())
            if (c.awake) Send(c, "OnDestroy");
        foreach (var child in go.transform.children.ToArray()) Bury(child.gameObject);
        foreach (var c in go.components) c.destroyed = true;
        go.destroyed = true;
    }

    // Object.Instantiate: copies the hierarchy (or a plain object), remapping references inside it.
    internal static Object Copy(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var source = original as GameObject ?? (original as Component)?.gameObject;
        var map = new Dictionary<Object, Object>();
        if (source == null)
        {
            var clone = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            CopyFields(original, clone, map, true);
            clone.Register();
            clone.name = original.name + "(Clone)";
            return clone;
        }
        var root = Shell(source, map);
        foreach (var (from, to) in map)
            if (from is Component) CopyFields(from, to, map, false);
        root.name = source.name + "(Clone)";
        var t = root.transform;
        if (pose is { } p) { t.localPosition = p.position; t.localRotation = p.rotation; }
        else if (worldPositionStays) { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; t.localScale = source.transform.lossyScale; }
        if (parent != null)
        {
            t.SetParent(parent, worldPositionStays);
            if (pose is { } q) t.SetPositionAndRotation(q.position, q.rotation);
        }
        if (root.activeInHierarchy) Activate(root, true);
        return original is GameObject ? root : map[original];
    }

    static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
        if (!source.activeSelf) go.SetActive(false);
        if (source.transform is RectTransform) Attach(go, typeof(RectTransform));
        map[source] = go;
        map[source.transform] = go.transform;
        foreach (var c in source.components)
            if (c is not Transform && !c.destroyed) map[c] = Attach(go, c.GetType());
        foreach (var child in source.transform.children)
        {
            var copy = Shell(child.gameObject, map).transform;
            copy.parentField = go.transform;
            go.transform.children.Add(copy);
        }
        return go;
    }

    // Instance fields of the type chain; the scene model's own bookkeeping is not copied.
    static void CopyFields(Object from, Object to, Dictionary<Object, Object> map, bool all)
    {
        for (var type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
        {
            if (!all && (type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour))) continue;
            bool hierarchy = type == typeof(Transform) || type == typeof(RectTransform);
            // All instance fields are copied, private and non-serialized ones included, and other
            // reference values such as plain classes or dictionaries are shared with the original,
            // unlike Unity's Instantiate, which copies only serialized data and gives the clone
            // its own copies of serialized objects.
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!hierarchy || f.FieldType.IsValueType) f.SetValue(to, Remap(f.GetValue(from), map));
        }
        if (from is Behaviour b) ((Behaviour)to).enabledField = b.enabledField;
    }

    // Runtime listeners and delegates stay with the original, as they are not serialized.
    static object Remap(object value, Dictionary<Object, Object> map) => value switch
    {
        Object o => map.TryGetValue(o, out var copy) ? copy : o,
        UnityEventBase e => Activator.CreateInstance(e.GetType(), true),
        Delegate => null,
        Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()) => RemapArray(a, map),
        IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                        && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]) => RemapList(list, map),
        _ => value,
    };
    static Array RemapArray(Array a, Dictionary<Object, Object> map)
    {
        var copy = (Array)a.Clone();
        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
        return copy;
    }
    static IList RemapList(IList list, Dictionary<Object, Object> map)
    {
        var copy = (IList)Activator.CreateInstance(list.GetType());
        foreach (var item in list) copy.Add(Remap(item, map));
        return copy;
    }
}
