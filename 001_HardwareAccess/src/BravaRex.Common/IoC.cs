/*
 * Keeps one Unity container behind static methods. Initializers register types through
 * RegisterSingleton or RegisterInstance, and callers resolve from whichever container is current;
 * Reset swaps in a fresh one.
 */
namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Unity;
    using Unity.Injection;
    using Unity.Lifetime;

    /// <summary>
    /// The service's one IoC container. Each concrete class is built once; every interface and name it is
    /// registered under hands out that one instance. Methods marked [InjectionMethod] run after construction.
    /// </summary>
    public static class IoC
    {
        private static IUnityContainer container = new UnityContainer();

        /// <summary>
        /// The old container is disposed before being replaced, so later resolves build new
        /// singletons. References already handed out keep pointing at the old objects.
        /// </summary>
        internal static void Reset()
        {
            container.Dispose();
            container = new UnityContainer();
        }

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return container.Resolve<T>(name);
        }

        /// <summary>
        /// Copies the matching registrations, then resolves each of T by name, one at a time. A
        /// registration that throws is logged, with its inner exception's message when there is
        /// one, and skipped, so the result can be shorter than the registration list.
        /// </summary>
        public static IEnumerable<T> TryResolveAll<T>()
        {
            var resolved = new List<T>();
            foreach (var registration in container.Registrations.Where(r => r.RegisteredType == typeof(T)).ToList())
            {
                try
                {
                    resolved.Add(container.Resolve<T>(registration.Name));
                }
                catch (Exception e)
                {
                    Log.LogError("Could not build {0} '{1}': {2}", typeof(T).Name, registration.Name, e.InnerException?.Message ?? e.Message);
                }
            }

            return resolved;
        }

        public static void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            RegisterSingleton<TFrom, TTo>(null);
        }

        public static void RegisterSingleton<TFrom, TTo>(string name) where TTo : TFrom
        {
            // TTo gets its singleton registration, with its [InjectionMethod] methods, only on the
            // first call. Later calls for the same TTo only add mappings, so every interface and
            // name shares one instance.
            if (!container.IsRegistered<TTo>())
            {
                container.RegisterSingleton<TTo>(InjectionMethods(typeof(TTo)));
            }

            // The forwarding factory is added unless it would map TTo to itself without a name,
            // which the singleton entry already covers.
            if (typeof(TFrom) != typeof(TTo) || name != null)
            {
                container.RegisterFactory<TFrom>(name, c => c.Resolve<TTo>());
            }
        }

        public static void RegisterInstance<T>(T instance)
        {
            container.RegisterInstance(instance);
        }

        private static InjectionMember[] InjectionMethods(Type type)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<Microsoft.Practices.Unity.InjectionMethodAttribute>() != null)
                .Select(m => (InjectionMember)new InjectionMethod(m.Name))
                .ToArray();
        }
    }
}
