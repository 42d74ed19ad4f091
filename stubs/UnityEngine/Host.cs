// Not Unity API: the stand-in engine's frame loop, driven by the host (the example or a test).
// A frame runs posted async continuations, Start and Update, UI geometry events, coroutines,
// due UI schedule items, then advances AudioSource playback by FrameTime.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Seconds of game time, and of audio playback, that one frame stands for.</summary>
        public const float FrameTime = 0.02f;
        public static float Time { get; private set; }

        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> Started = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<ScheduledItem> Scheduled = new List<ScheduledItem>();
        private static readonly FrameContext Context = new FrameContext();
        private static int _frame;

        /// <summary>Makes awaits on this thread come back to the frame loop, as on Unity's main thread.</summary>
        internal static void Install()
        {
            if (SynchronizationContext.Current != Context)
            {
                SynchronizationContext.SetSynchronizationContext(Context);
            }
        }

        public static void Frame()
        {
            Install();
            _frame++;
            Context.RunPosted();
            foreach (var behaviour in PendingStart.ToList())
            {
                PendingStart.Remove(behaviour);
                Started.Add(behaviour);
                behaviour.SendMessage("Start");
            }
            foreach (var behaviour in Started.ToList())
            {
                behaviour.SendMessage("Update");
            }
            foreach (var doc in Components<UIDocument>())
            {
                doc.rootVisualElement.SendGeometryIfChanged();
            }
            foreach (var routine in Coroutines.ToList())
            {
                if (routine.StartFrame < _frame && !routine.Step())
                {
                    Coroutines.Remove(routine);
                }
            }
            foreach (var item in Scheduled.Where(s => s.Due <= Time).ToList())
            {
                Scheduled.Remove(item);
                item.Action();
            }
            foreach (var source in Components<AudioSource>())
            {
                source.Advance(FrameTime);
            }
            Time += FrameTime;
        }

        /// <summary>Runs frames until done() holds; false if timeoutMs of real time pass first.</summary>
        public static bool RunUntil(Func<bool> done, int timeoutMs = 60000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                Frame();
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Destroys every GameObject and drops pending work, for a fresh scene.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.Scene.ToList())
            {
                Destroy(go);
            }
            Scheduled.Clear();
            Context.Clear();
            if (SynchronizationContext.Current == Context)
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        /// <summary>
        /// The object leaves the scene at once. Unity's Object.Destroy waits until after the
        /// current frame's Update loop.
        /// </summary>
        internal static void Destroy(GameObject go)
        {
            foreach (var behaviour in go.Components.OfType<MonoBehaviour>().ToList())
            {
                behaviour.SendMessage("OnDisable");
                behaviour.SendMessage("OnDestroy");
                PendingStart.Remove(behaviour);
                Started.Remove(behaviour);
                StopCoroutines(behaviour);
            }
            GameObject.Scene.Remove(go);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            Coroutines.RemoveAll(c => c.Owner == owner);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine, _frame);
            if (coroutine.Step())
            {
                Coroutines.Add(coroutine);
            }
            return coroutine;
        }

        internal static void Schedule(ScheduledItem item)
        {
            item.Due = Time;
            Scheduled.Add(item);
        }

        internal static List<T> Components<T>()
        {
            return GameObject.Scene.SelectMany(go => go.Components).OfType<T>().ToList();
        }

        private sealed class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _posted.Enqueue((d, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal void RunPosted()
            {
                for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var work); n--)
                {
                    try
                    {
                        work.callback(work.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.ToString());
                    }
                }
            }

            internal void Clear()
            {
                _posted.Clear();
            }
        }
    }
}
