// Stand-in for the Il2CppInterop bridge and Il2CppSystem: managed objects with a pointer, as far as the mod calls them.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_next;
        internal IntPtr _ptr;

        public IntPtr Pointer => _ptr != IntPtr.Zero ? _ptr : _ptr = (IntPtr)(++s_next);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>What Il2Cpp calls hand back in place of a managed array.</summary>
    public sealed class Il2CppArrayBase<T> : List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public string FullName { get; init; }
    }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        /// <summary>The game-side type: the managed name without the "Il2Cpp" prefix that the bridge adds.</summary>
        public Type GetIl2CppType() => new() { FullName = GetType().FullName!.StartsWith("Il2Cpp") ? GetType().FullName![6..] : GetType().FullName };
    }
}
