// Stand-in helper (not a Unity API): one hidden object whose Update drives the package stand-ins (tweens, dialogs, BLE callbacks).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class StandInRunner : MonoBehaviour
    {
        private static StandInRunner _current;
        private readonly List<Func<bool>> _jobs = new List<Func<bool>>();

        /// <summary>The runner of the current player session, created on first use (main thread only).</summary>
        internal static StandInRunner Current
        {
            get
            {
                if (_current == null)
                {
                    GameObject go = new GameObject("[StandInRunner]");
                    DontDestroyOnLoad(go);
                    _current = go.AddComponent<StandInRunner>();
                }

                return _current;
            }
        }

        /// <summary>Runs the job every frame, from the next one on, until it returns true. Thread-safe.</summary>
        internal void Add(Func<bool> job)
        {
            lock (_jobs)
            {
                _jobs.Add(job);
            }
        }

        /// <summary>Runs the action once on the next frame. Thread-safe; order is kept.</summary>
        internal void Post(Action action) => Add(() => { action(); return true; });

        private void Update()
        {
            Func<bool>[] jobs;
            lock (_jobs)
            {
                jobs = _jobs.ToArray();
            }

            foreach (Func<bool> job in jobs)
            {
                bool done;
                try
                {
                    done = job();
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    done = true;
                }

                if (done)
                {
                    lock (_jobs)
                    {
                        _jobs.Remove(job);
                    }
                }
            }
        }
    }
}
