// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent<T0> with runtime listeners only.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) lock (m_listeners) m_listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { lock (m_listeners) m_listeners.Remove(call); }
        public void RemoveAllListeners() { lock (m_listeners) m_listeners.Clear(); }
        public void Invoke(T0 arg0)
        {
            UnityAction<T0>[] listeners;
            lock (m_listeners) listeners = m_listeners.ToArray();
            foreach (var l in listeners) l(arg0);
        }
    }
}
