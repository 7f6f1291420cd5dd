// Stand-in for Unity's events (not Unity's code): listeners kept in order, removed by delegate
// equality, invoked in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.RemoveAll(l => l.Equals(call));

        public void Invoke()
        {
            foreach (UnityAction l in listeners.ToArray())
                l();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.RemoveAll(l => l.Equals(call));

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> l in listeners.ToArray())
                l(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerDown = 2, PointerUp = 3 }

    public class BaseEventData { }

    public class EventTrigger : Behaviour
    {
        public List<Entry> triggers { get; set; } = new List<Entry>();

        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
    }
}
