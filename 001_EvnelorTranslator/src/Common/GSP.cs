using System;
using System.Collections.Concurrent;

namespace Evnelor.Translator.Common
{
    /// <summary>
    /// Global service provider: one instance per service type. A later Add for the same type
    /// replaces the earlier one; Get returns null when nothing is registered.
    /// </summary>
    public static class GSP
    {
        private static readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        public static void Add<T>(T instance)
        {
            _services[typeof(T)] = instance;
        }

        public static T Get<T>() where T : class
        {
            return _services.TryGetValue(typeof(T), out var service) ? service as T : null;
        }
    }
}
