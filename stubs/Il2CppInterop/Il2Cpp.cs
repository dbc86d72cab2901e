// Stand-in for Il2CppInterop's managed wrappers: an object base whose Pointer plays the native
// handle, and array wrappers that hold a managed copy instead of native memory.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;
        public nint Pointer { get; } = (nint)(Interlocked.Increment(ref _next) * 16);
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Like the real wrapper, construction from a managed array copies it.
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}
