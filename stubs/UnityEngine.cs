/*
 * Stand-in for the Unity engine: objects, components and behaviours with Unity's null rules,
 * a clock, coroutines, and a driver (Engine) that plays frames the way the engine's loop does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public enum FindObjectsSortMode { None }

public record struct Vector3(float x, float y, float z);

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0, 0, 0, 1);
}

public static class Time
{
    public static float realtimeSinceStartup { get; internal set; }
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
}

public static class Random
{
    static readonly System.Random Source = new();

    public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float Seconds = seconds;
}

public class Object
{
    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    internal bool destroyed;

    // A destroyed object reads as null, as in Unity.
    public static implicit operator bool(Object? exists) => exists is not null && !exists.destroyed;
    public static bool operator ==(Object? x, Object? y) => x ? ReferenceEquals(x, y) : !y;
    public static bool operator !=(Object? x, Object? y) => !(x == y);
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            foreach (var component in gameObject.components.ToArray()) Destroy(component);
            gameObject.destroyed = true;
            GameObject.all.Remove(gameObject);
        }
        else if (obj is Component component && !component.destroyed)
        {
            component.destroyed = true;
            component.gameObject.components.Remove(component);
            (component as MonoBehaviour)?.Call("OnDestroy");
        }
    }

    public static void DontDestroyOnLoad(Object target) =>
        ((target as Component)?.gameObject ?? (GameObject) target).kept = true;

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.all.SelectMany(o => o.components).OfType<T>().ToArray();
}

public class ScriptableObject : Object;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool kept;

    public GameObject(string name)
    {
        this.name = name;
        all.Add(this);
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

    // Awake runs at once, as Unity runs it when a component is added.
    public Component AddComponent(Type componentType)
    {
        var component = (Component) Activator.CreateInstance(componentType)!;
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
}

public class MonoBehaviour : Component
{
    internal bool started;

    public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    // Unity finds its messages (Awake, Start, Update, OnDestroy) by name, private ones too.
    internal void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
            .Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
}

/// <summary>Driver: plays the engine's loop for the host's part (the example and the tests).</summary>
public static class Engine
{
    sealed class Routine(MonoBehaviour owner, IEnumerator body)
    {
        internal readonly MonoBehaviour Owner = owner;
        internal float Until;

        // Runs to the next yield; false once the routine has ended.
        internal bool Step()
        {
            if (!body.MoveNext()) return false;
            Until = body.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.Seconds : 0f;
            return true;
        }
    }

    static readonly List<Routine> Routines = new();

    // A coroutine runs at once up to its first yield, then resumes in later frames.
    internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
    {
        var routine = new Routine(owner, body);
        if (routine.Step()) Routines.Add(routine);
    }

    /// <summary>One frame: the clock moves on, new behaviours get Start, all get Update, coroutines resume.</summary>
    public static void Frame(float seconds)
    {
        Time.realtimeSinceStartup += seconds;
        var waiting = Routines.ToArray();
        foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!behaviour || behaviour.started) continue;
            behaviour.started = true;
            behaviour.Call("Start");
        }
        foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (behaviour) behaviour.Call("Update");
        }
        foreach (var routine in waiting)
        {
            if (!routine.Owner || Time.realtimeSinceStartup >= routine.Until && !routine.Step()) Routines.Remove(routine);
        }
    }

    /// <summary>For tests: destroys every object that DontDestroyOnLoad does not keep.</summary>
    public static void Reset()
    {
        foreach (var gameObject in GameObject.all.Where(o => !o.kept).ToArray()) Object.Destroy(gameObject);
        Routines.RemoveAll(routine => !routine.Owner);
    }
}
