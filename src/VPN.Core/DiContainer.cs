/*
 * Keeps process-wide tables of factories keyed by type and getters keyed by name, filled by the
 * Set and Register calls and read by Resolve and Get. Types can be gathered from an assembly by
 * their Export attribute and then registered as lazily created singletons. Anything not registered
 * resolves to default or null, and registering again replaces the earlier entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Dalrotia.VPN.Core
{
    public enum CreationMode
    {
        Singleton
    }

    public static class DiContainer
    {
        private static readonly ConcurrentDictionary<Type, Func<object>> activators = new ConcurrentDictionary<Type, Func<object>>();
        private static readonly ConcurrentDictionary<string, Func<object>> getters = new ConcurrentDictionary<string, Func<object>>();

        [AttributeUsage(AttributeTargets.Class)]
        public class ExportAttribute : Attribute
        {
            public ExportAttribute(Type contract)
            {
                this.Contract = contract;
            }

            public Type Contract { get; }
        }

        public class ExportedTypes : Dictionary<Type, Type>
        {
        }

        public static void SetInstance<T>(T instance)
        {
            activators[typeof(T)] = () => instance;
        }

        public static void SetActivator<T>(Func<T> activator, CreationMode mode)
        {
            // Lazy runs the activator once, on the first Resolve, and every later Resolve gets
            // that same object; Lazy's default mode makes that first run thread-safe.
            var singleton = new Lazy<T>(activator);
            activators[typeof(T)] = () => singleton.Value;
        }

        public static T Resolve<T>()
        {
            // An unregistered T gives null for classes and interfaces, which is why callers use ?.
            // on the result.
            return activators.TryGetValue(typeof(T), out var activator) ? (T)activator() : default(T);
        }

        public static void SetGetter(string name, Func<object> getter)
        {
            getters[name] = getter;
        }

        public static object Get(string name)
        {
            return getters.TryGetValue(name, out var getter) ? getter() : null;
        }

        public static ExportedTypes GetExportedTypes(Assembly assembly)
        {
            var exportedTypes = new ExportedTypes();
            foreach (var type in assembly.GetTypes())
            {
                foreach (var export in type.GetCustomAttributes<ExportAttribute>())
                {
                    // If two types export the same contract, the one GetTypes returns later wins.
                    exportedTypes[export.Contract] = type;
                }
            }
            return exportedTypes;
        }

        public static void Register<T>(ExportedTypes exportedTypes)
        {
            if (exportedTypes.TryGetValue(typeof(T), out var type))
            {
                // CreateInstance needs a public parameterless constructor on the exported type.
                SetActivator<T>(() => (T)Activator.CreateInstance(type), CreationMode.Singleton);
            }
        }
    }
}
