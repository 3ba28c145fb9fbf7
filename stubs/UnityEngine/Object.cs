// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and transforms, with no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

public class Object
{
    internal bool destroyed;

    public virtual string name { get; set; } = "";

    /// <summary>False for null and for a destroyed object, as in the engine.</summary>
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so arrays and lists stay shared with the original.
    /// Unity's Instantiate gives the copy its own serialized data.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)original.Copy(parent, worldPositionStays);

    internal virtual Object Copy(Transform parent, bool worldPositionStays)
    {
        var copy = (Object)MemberwiseClone();
        copy.name = name + "(Clone)";
        return copy;
    }

    /// <summary>
    /// Destruction takes effect at once here. Unity delays the actual destruction until after the
    /// current update loop.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            gameObject.DestroyTree();
        }
        else if (obj is Component component)
        {
            component.Call("OnDestroy");
            component.gameObject.components.Remove(component);
        }

        obj.destroyed = true;
    }

    /// <summary>The active components of type T on the scene's game objects; loaded assets are not in the scene.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

    public override string ToString() => name;
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> scene = [];

    internal readonly List<Component> components = [];

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        scene.Add(this);
    }

    public Transform transform { get; }

    public int layer { get; set; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>Activating an object wakes the components that have not woken yet, as the engine does.</summary>
    public void SetActive(bool value)
    {
        // Only Awake is sent, and only on activation. Unity also sends OnEnable on activation,
        // OnDisable on deactivation, and later Start.
        activeSelf = value;
        if (activeInHierarchy)
        {
            Wake();
        }
    }

    private void Wake()
    {
        foreach (Component component in components.ToArray())
        {
            component.Wake();
        }

        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf)
            {
                child.gameObject.Wake();
            }
        }
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type)!;
        Attach(component);
        if (activeInHierarchy)
        {
            component.Wake();
        }

        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component is not null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
        {
            return;
        }

        found.AddRange(components.OfType<T>());
        foreach (Transform child in transform)
        {
            child.gameObject.Collect(found, includeInactive);
        }
    }

    internal override Object Copy(Transform parent, bool worldPositionStays)
    {
        GameObject copy = CopyTree();
        copy.name = name + "(Clone)";
        copy.transform.SetParent(parent, worldPositionStays);
        copy.SetActive(activeSelf);
        return copy;
    }

    private GameObject CopyTree()
    {
        var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localRotation = transform.localRotation;
        copy.transform.localScale = transform.localScale;
        foreach (Component component in components.Where(c => c is not Transform))
        {
            copy.Attach(component.CopyFor());
        }

        foreach (Transform child in transform)
        {
            child.gameObject.CopyTree().transform.SetParent(copy.transform, false);
        }

        return copy;
    }

    /// <summary>Takes this object and its children out of the scene, as a loaded asset.</summary>
    internal void MakeAsset()
    {
        scene.Remove(this);
        foreach (Transform child in transform)
        {
            child.gameObject.MakeAsset();
        }
    }

    internal void DestroyTree()
    {
        foreach (Transform child in transform)
        {
            child.gameObject.DestroyTree();
        }

        // OnDestroy runs on every component here, even one whose object was never active. Unity
        // sends it only to objects that were active at some point.
        foreach (Component component in components.ToArray())
        {
            component.Call("OnDestroy");
            component.destroyed = true;
        }

        transform.SetParent(null, false);
        scene.Remove(this);
        destroyed = true;
    }
}

public class Component : Object
{
    private bool awake;

    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal void Wake()
    {
        if (!awake)
        {
            awake = true;
            Call("Awake");
        }
    }

    /// <summary>Runs the engine message of that name, declared on this type or the nearest base type.</summary>
    internal void Call(string message)
    {
        for (Type type = GetType(); type != typeof(Component); type = type.BaseType!)
        {
            MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method != null)
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    /// <summary>
    /// The clone keeps the original's field values, so references to objects in the copied tree
    /// still point into the original. Unity's Instantiate points them at the matching copies
    /// instead.
    /// </summary>
    internal virtual Component CopyFor()
    {
        var copy = (Component)MemberwiseClone();
        copy.awake = false;
        return copy;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> children = [];

    private Transform _parent;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public int childCount => children.Count;

    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
        set => localPosition = _parent is null ? value : Vector3.Unscale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        _parent?.children.Remove(this);
        _parent = parent;
        _parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
    }

    public Transform GetChild(int index) => children[index];

    /// <summary>Finds a descendant by a path of child names, such as "A/B/C".</summary>
    public Transform Find(string path)
    {
        Transform found = this;
        foreach (string part in path.Split('/'))
        {
            found = found.children.FirstOrDefault(child => child.name == part);
            if (found is null)
            {
                return null;
            }
        }

        return found;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        this.localPosition = localPosition;
        this.localRotation = localRotation;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
}
