// Stand-in for Unity's event types: UnityEvent and UnityEvent<T0> (listeners added as System delegates,
// as Il2CppInterop converts them), and UIBehaviour, the base of the UI components.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new();

        public void AddListener(Action call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _listeners = new();

        public void AddListener(Action<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg)
        {
            foreach (var call in _listeners.ToArray()) call(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
