namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Marks a class whose [InitializationMethod] registers classes in the IoC container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializationFixtureAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitializationMethodAttribute : Attribute
    {
    }

    public static class Initialization
    {
        /// <summary>
        /// Builds a new container and runs every initializer of the BravaRex assemblies that the given one loads,
        /// and of those beside the program (a project reference whose types the code never names is not in the
        /// assembly's references).
        /// </summary>
        public static void Run(Assembly root)
        {
            IoC.Reset();
            foreach (Assembly assembly in LoadAll(root))
            {
                foreach (Type fixture in assembly.GetTypes().Where(t => t.GetCustomAttribute<InitializationFixtureAttribute>() != null))
                {
                    foreach (MethodInfo method in fixture.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .Where(m => m.GetCustomAttribute<InitializationMethodAttribute>() != null))
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        private static IEnumerable<Assembly> LoadAll(Assembly root)
        {
            var seen = new Dictionary<string, Assembly>();
            var pending = new Stack<Assembly>(Directory.GetFiles(AppContext.BaseDirectory, "BravaRex*.dll")
                .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file))));
            pending.Push(root);
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Pop();
                if (!seen.TryAdd(assembly.GetName().Name, assembly))
                {
                    continue;
                }

                foreach (AssemblyName reference in assembly.GetReferencedAssemblies()
                    .Where(r => r.Name.StartsWith("BravaRex", StringComparison.Ordinal) || r.Name == "XtuService"))
                {
                    pending.Push(Assembly.Load(reference));
                }
            }

            return seen.Values.OrderBy(a => a.GetName().Name, StringComparer.Ordinal);
        }
    }
}
