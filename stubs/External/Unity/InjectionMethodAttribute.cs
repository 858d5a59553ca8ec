// Stand-in for the attribute of the old Microsoft.Practices.Unity container, which the Unity 5 package no longer ships.
// BravaRex.Common.IoC reads it and has Unity 5 call the marked method after construction.
namespace Microsoft.Practices.Unity
{
    using System;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InjectionMethodAttribute : Attribute
    {
    }
}

namespace Microsoft.Practices.Unity.Utility
{
    /// <summary>
    /// Stand-in for the old Unity utility pair of two values.
    /// </summary>
    public class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }

        public TSecond Second { get; }
    }
}
