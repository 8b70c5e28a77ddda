// Stand-in for Il2CppSystem's Delegate, Action<T1,T2> and List<T>: an Il2Cpp delegate holds an
// invocation list (kept as a managed multicast delegate); Combine/Remove and +/- build new ones.
namespace Il2CppSystem
{
    public abstract class Delegate : Object
    {
        private protected Delegate(System.Delegate invocations) => Invocations = invocations;

        internal System.Delegate Invocations { get; }

        // A delegate of this one's runtime type over another invocation list.
        private protected abstract Delegate With(System.Delegate invocations);

        public static Delegate Combine(Delegate a, Delegate b) =>
            a is null ? b : b is null ? a : a.With(System.Delegate.Combine(a.Invocations, b.Invocations));

        // Removes the last occurrence of value's list; null when nothing is left.
        public static Delegate Remove(Delegate source, Delegate value)
        {
            if (source is null || value is null) return source;
            var rest = System.Delegate.Remove(source.Invocations, value.Invocations);
            return rest is null ? null : ReferenceEquals(rest, source.Invocations) ? source : source.With(rest);
        }
    }

    public sealed class Action<T1, T2> : Delegate
    {
        private Action(System.Delegate invocations) : base(invocations) { }

        public void Invoke(T1 arg1, T2 arg2) => ((System.Action<T1, T2>)Invocations)(arg1, arg2);

        private protected override Delegate With(System.Delegate invocations) => new Action<T1, T2>(invocations);

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => action is null ? null : new(action);

        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Combine(a, b);

        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b) => (Action<T1, T2>)Remove(a, b);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public void Add(T item) => _items.Add(item);
    }
}
