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
        /// Builds a new container and runs every initializer of the given assembly and of the BravaRex assemblies
        /// beside the program (a project reference whose types the code never names is not among an assembly's
        /// references, so the folder is where they are found).
        /// </summary>
        public static void Run(Assembly root)
        {
            IoC.Reset();
            IEnumerable<Assembly> assemblies = Directory.GetFiles(AppContext.BaseDirectory, "BravaRex*.dll")
                .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file)))
                .Append(root)
                .Distinct()
                .OrderBy(a => a.GetName().Name, StringComparer.Ordinal);
            foreach (Assembly assembly in assemblies)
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
    }
}
