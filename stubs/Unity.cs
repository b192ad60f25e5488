// Stand-in for Unity (UnityEngine): objects, components and their messages, and the application's quit.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Destroying a GameObject destroys its components; each gets Unity's OnDestroy message.
    public static void Destroy(Object obj)
    {
        // Unity delays destruction until after the current frame's update loop. This stub sends
        // OnDestroy at once, before Destroy returns.
        if (obj is GameObject gameObject)
        {
            gameObject.Components.ForEach(Destroy);
            return;
        }
        Send(obj, "OnDestroy");
    }

    internal static void Send(Object target, string message)
    {
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class MonoBehaviour : Object
{
}

public sealed class GameObject : Object
{
    internal readonly List<MonoBehaviour> Components = new();

    public MonoBehaviour AddComponent(Type type)
    {
        var component = (MonoBehaviour)Activator.CreateInstance(type)!;
        Components.Add(component);
        Send(component, "Awake");
        return component;
    }
}

public static class Application
{
    public static event Action? quitting;

    public static void Quit() => quitting?.Invoke();
}
