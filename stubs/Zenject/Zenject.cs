// Stand-in for the Zenject injector: the attributes and interfaces that the route creator names, an
// installer base and a container that binds instances by type and fills [Inject] and
// [InjectOptional] fields with them. Only the members that the code, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Constructor |
                    AttributeTargets.Method | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : Attribute
    {
    }

    public interface IInitializable
    {
        void Initialize();
    }

    public interface ITickable
    {
        void Tick();
    }

    public abstract class MonoInstaller : MonoBehaviour
    {
        [Inject] protected DiContainer Container;

        public abstract void InstallBindings();
    }

    public class DiContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public DiContainer()
        {
            BindInstance(this);
        }

        public void BindInstance<T>(T instance) => _instances[typeof(T)] = instance;

        // A missing [Inject] binding throws; a missing [InjectOptional] one leaves the field as it is.
        public void Inject(object target)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var optional = field.IsDefined(typeof(InjectOptionalAttribute));
                    if (!optional && !field.IsDefined(typeof(InjectAttribute)))
                    {
                        continue;
                    }

                    if (_instances.TryGetValue(field.FieldType, out var instance))
                    {
                        field.SetValue(target, instance);
                    }
                    else if (!optional)
                    {
                        throw new InvalidOperationException(
                            $"Unable to resolve {field.FieldType.Name} for {type.Name}.{field.Name}");
                    }
                }
            }
        }
    }
}
