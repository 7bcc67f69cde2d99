/*
 * Stand-in for the host's service locator: the host part registers one instance per service type,
 * here from the [ServiceConfiguration] attributes of an assembly, and the plug-in resolves them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static ServiceLocator Current { get; } = new ServiceLocator();

        public void Register(Type serviceType, object instance)
        {
            _instances[serviceType] = instance;
        }

        /// <summary>
        /// Registers one shared instance of each class of the assembly that carries
        /// [ServiceConfiguration], under its ServiceType; Singleton is the only lifecycle.
        /// </summary>
        public void RegisterConfiguredServices(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                foreach (ServiceConfigurationAttribute configuration in type.GetCustomAttributes(typeof(ServiceConfigurationAttribute), false))
                {
                    Register(configuration.ServiceType, Activator.CreateInstance(type));
                }
            }
        }

        public T GetInstance<T>()
        {
            return (T)_instances[typeof(T)];
        }
    }
}
