/*
 * Registry of the platform services that the shared code resolves by interface type: the Android
 * head and the web front end register their implementations at start-up, and the shared code asks
 * for them with GetService. A service that nobody registered resolves to null.
 */
using System;
using System.Collections.Generic;

namespace CorePCL
{
    public class ServiceLocator
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// The locator the application uses. A platform head may replace it with its own subclass.
        /// </summary>
        public static ServiceLocator Instance { get; set; } = new ServiceLocator();

        public ServiceLocator()
        {
        }

        /// <summary>
        /// Registers the service under T; a later registration of the same T replaces it.
        /// </summary>
        public void Register<T>(T service)
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        public T GetService<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
            }
        }
    }
}
