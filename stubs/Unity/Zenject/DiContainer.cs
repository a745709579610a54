// Stand-in for Zenject's container: instances are bound by their own type (and the types they derive from),
// and Inject calls an object's [Inject] methods with the bound instance for each parameter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    public class DiContainer
    {
        private readonly List<object> _bound = new();

        public void BindInstance(object instance) => _bound.Add(instance);

        public void Inject(object target)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .Where(m => m.GetCustomAttribute<InjectAttribute>() != null))
                    method.Invoke(target, method.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        private object Resolve(Type type) =>
            _bound.LastOrDefault(type.IsInstanceOfType) ?? throw new InvalidOperationException("Nothing bound for " + type.Name);
    }
}
