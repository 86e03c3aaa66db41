// Stand-in for the Unity engine's UnityEvent and UnityAction (not the real engine): runtime listeners only; a throwing listener is logged and the rest still run.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> _calls = new List<Delegate>();

        public void RemoveAllListeners() => _calls.Clear();

        protected void Add(Delegate call) => _calls.Add(call);

        protected void Remove(Delegate call) => _calls.RemoveAll(c => c.Equals(call));

        protected void Each<T>(Action<T> invoke) where T : Delegate
        {
            foreach (Delegate call in _calls.ToArray())
            {
                try
                {
                    invoke((T)call);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke() => Each<UnityAction>(c => c());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(c => c(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1) => Each<UnityAction<T0, T1>>(c => c(arg0, arg1));
    }
}
