// Stand-in for Unity's UnityEngine objects (Object, GameObject, Component, MonoBehaviour,
// ScriptableObject); not the Unity engine. Lifecycle messages are called by name, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Inactive GameObjects are searched too, while Unity's FindFirstObjectByType skips
        /// inactive objects by default.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            return Host.Components<T>().FirstOrDefault();
        }

        /// <summary>A GameObject gets OnDisable and OnDestroy on its components; assets have nothing to free here.</summary>
        public static void DestroyImmediate(Object obj)
        {
            // In this stub, DestroyImmediate on anything but a GameObject, such as a Component,
            // does nothing, while Unity removes that component.
            if (obj is GameObject go)
            {
                Host.Destroy(go);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Host.Install();
            Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds what [RequireComponent] asks for first, then calls Awake and OnEnable at once.</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }

            var component = (Component)Activator.CreateInstance(type);
            // The name is copied once, so a later rename of the GameObject does not reach it,
            // unlike Unity, where a component's name is its GameObject's name.
            component.name = name;
            component.gameObject = this;
            Components.Add(component);
            // Awake and OnEnable run even when the GameObject is inactive, while Unity waits until
            // the object is active.
            if (component is MonoBehaviour behaviour)
            {
                behaviour.SendMessage("Awake");
                behaviour.SendMessage("OnEnable");
                Host.PendingStart.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }

        /// <summary>Deactivating sends OnDisable and stops the behaviours' coroutines; activating sends OnEnable.</summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            // Only OnEnable and OnDisable follow the flag here: Host still sends Start and Update
            // to behaviours of an inactive object, while Unity stops both.
            _active = value;
            foreach (var behaviour in Components.OfType<MonoBehaviour>())
            {
                behaviour.SendMessage(value ? "OnEnable" : "OnDisable");
                if (!value) Host.StopCoroutines(behaviour);
            }
        }

        public Component GetComponent(Type type)
        {
            return Components.FirstOrDefault(type.IsInstanceOfType);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Host.StartCoroutine(this, routine);
        }

        internal void SendMessage(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException?.ToString());
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // The instance is only constructed, with no Awake or OnEnable as Unity sends.
            return Activator.CreateInstance<T>();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal readonly int StartFrame;
        private AsyncOperation _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, int startFrame)
        {
            Owner = owner;
            Stack.Push(routine);
            StartFrame = startFrame;
        }

        /// <summary>Runs to the next yield; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (_waitFor != null && !_waitFor.isDone) return true;
            _waitFor = null;
            while (Stack.Count > 0)
            {
                var top = Stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        Stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    return false;
                }
                if (top.Current is IEnumerator nested)
                {
                    Stack.Push(nested);
                    continue;
                }
                // A yielded Coroutine or wait object other than an AsyncOperation holds for one
                // frame only, while Unity waits until it is done.
                _waitFor = top.Current as AsyncOperation;
                return true;
            }
            return false;
        }
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        public override bool keepWaiting => _predicate();
    }
}
