// Stand-in for the Unity engine's player loop, Time and UnitySynchronizationContext (not the real engine): frames are run on demand on a simulated clock.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>The stand-in's player loop (not a Unity API).</summary>
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly UnitySynchronizationContext context = new UnitySynchronizationContext();
        internal static int frame;

        public static float FrameTime { get; set; } = 1f / 60f;

        public static IEnumerable<GameObject> AllRootObjects => SceneObjects().Where(g => g.transform.parentRaw is null).ToArray();

        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed && !g.asset).ToArray();

        internal static void EnsureContext()
        {
            if (SynchronizationContext.Current != context)
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }

            context.mainThread = Environment.CurrentManagedThreadId;
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy as a scene unload), clears the clock, coroutines, posted work and registered resources, and reloads PlayerPrefs.</summary>
        public static void Reset()
        {
            EnsureContext();
            DestroyAll();
            objects.Clear();
            coroutines.Clear();
            context.Clear();
            Resources.Clear();
            PlayerPrefs.Unload();
            RenderTexture.active = null;
            EventSystem.current = null;
            Application.LastOpenedUrl = null;
            Time.now = 0;
            frame = 0;
        }

        public static void Frame()
        {
            EnsureContext();
            frame++;
            context.Run();
            Behaviour[] live = SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>()
                .OrderBy(b => Messages.Of(b).Order).ToArray();
            foreach (Behaviour b in live)
            {
                if (b.enabledState && !b.destroyed && !b.started)
                {
                    b.started = true;
                    Messages.Call(b, Messages.Of(b).Start);
                }
            }

            // Only Update and LateUpdate are sent each frame, while Unity also calls FixedUpdate
            // on its fixed timestep.
            Tick(live, m => m.Update);
            RunCoroutines(false);
            Tick(live, m => m.LateUpdate);
            RunCoroutines(true);
            DestroyPending();
            Time.now += FrameTime;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        public static void RunFor(float seconds)
        {
            double end = Time.now + seconds - 1e-6;
            while (Time.now < end)
            {
                Frame();
            }
        }

        /// <summary>Runs frames until the condition holds (true) or maxSeconds of simulated time pass (false).</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
        {
            double end = Time.now + maxSeconds;
            while (!condition())
            {
                if (Time.now >= end)
                {
                    return false;
                }

                Frame();
            }

            return true;
        }

        public static void Quit()
        {
            EnsureContext();
            foreach (GameObject g in SceneObjects().Where(g => g.activeInHierarchy))
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.awoken && !c.destroyed)
                    {
                        Messages.Call(c, Messages.Of(c).OnApplicationQuit);
                    }
                }
            }

            DestroyAll();
        }

        private static void Tick(Behaviour[] live, Func<Messages, System.Reflection.MethodInfo> pick)
        {
            foreach (Behaviour b in live)
            {
                if (b.enabledState && !b.destroyed && b.started)
                {
                    Messages.Call(b, pick(Messages.Of(b)));
                }
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Ready(endOfFrame))
                {
                    c.Step();
                }
            }

            coroutines.RemoveAll(c => c.done);
        }

        private static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    Object.DestroyNow(o);
                }
            }
        }

        private static void DestroyAll()
        {
            pendingDestroy.AddRange(objects.Where(g => g.transform.parentRaw is null));
            DestroyPending();
        }
    }

    public static class Time
    {
        internal static double now;

        /// <summary>
        /// time, unscaledTime and realtimeSinceStartup all read the one simulated clock, which
        /// moves only at the end of Player.Frame. In Unity, time follows Time.timeScale and
        /// unscaledTime does not, while realtimeSinceStartup keeps advancing in real time, even
        /// within a frame.
        /// </summary>
        public static float time => (float)now;

        public static float unscaledTime => (float)now;

        public static float realtimeSinceStartup => (float)now;

        /// <summary>
        /// This is always the fixed Player.FrameTime, while Unity's deltaTime is the measured
        /// length of the previous frame scaled by Time.timeScale.
        /// </summary>
        public static float deltaTime => Player.FrameTime;
    }

    /// <summary>Queues posted work (await continuations) and runs it at the start of the next frame on the player's thread.</summary>
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal int mainThread;

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == mainThread)
            {
                d(state);
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Run()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out (SendOrPostCallback d, object state) work); n--)
            {
                try
                {
                    work.d(work.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear() => _queue.Clear();
    }
}
