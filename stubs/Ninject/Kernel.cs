// Stand-in for Ninject 3 (not served): the kernel side the device library calls. StandardKernel
// loads modules and resolves services: a bound service by its binding, IKernel/IResolutionRoot by
// the kernel itself, and any other concrete class by itself. Constructors are chosen and filled
// from ConstructorArgument (by parameter name), from resolution, and from default parameter
// values; public constructors of internal classes are used as well.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject
{
    public interface IKernel : IResolutionRoot
    {
    }

    public static class ResolutionExtensions
    {
        /// <summary>Resolves T; the parameters apply to the constructor of the instance built for T.</summary>
        public static T Get<T>(this IResolutionRoot root, params IParameter[] parameters)
        {
            return (T)root.Resolve(typeof(T), parameters);
        }
    }

    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.OnLoad(this);
            }
        }

        internal Binding AddBinding(Type service)
        {
            var binding = new Binding { Implementation = service };
            _bindings[service] = binding;
            return binding;
        }

        object IResolutionRoot.Resolve(Type service, IParameter[] parameters)
        {
            return Resolve(service, parameters ?? new IParameter[0]);
        }

        private object Resolve(Type service, IParameter[] parameters)
        {
            Binding binding;
            if (!_bindings.TryGetValue(service, out binding))
            {
                if (service == typeof(IKernel) || service == typeof(IResolutionRoot))
                {
                    return this;
                }
                if (!IsSelfBindable(service))
                {
                    throw new InvalidOperationException(string.Format("No binding for {0}, and it cannot stand for itself", service));
                }
                return Construct(service, parameters);
            }

            if (!binding.Singleton)
            {
                return Activate(binding, parameters);
            }
            lock (binding)
            {
                return binding.Instance ?? (binding.Instance = Activate(binding, parameters));
            }
        }

        private object Activate(Binding binding, IParameter[] parameters)
        {
            if (binding.Provider != null)
            {
                var provider = (IProvider)Construct(binding.Provider, new IParameter[0]);
                return provider.Create(new Context());
            }
            return Construct(binding.Implementation, parameters);
        }

        private bool CanResolve(Type type)
        {
            return _bindings.ContainsKey(type) || type == typeof(IKernel) || type == typeof(IResolutionRoot) || IsSelfBindable(type);
        }

        private static bool IsSelfBindable(Type type)
        {
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !type.IsArray && !type.ContainsGenericParameters
                   && type.GetConstructors().Length > 0;
        }

        /// <summary>
        /// Uses the public constructor with the most parameters that can all be filled.
        /// </summary>
        private object Construct(Type type, IParameter[] parameters)
        {
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var constructorParameters = constructor.GetParameters();
                var values = new object[constructorParameters.Length];
                var usable = true;
                for (var i = 0; i < constructorParameters.Length && usable; i++)
                {
                    var parameter = constructorParameters[i];
                    var argument = parameters.FirstOrDefault(p => p.Name == parameter.Name);
                    if (argument != null)
                    {
                        values[i] = argument.Value;
                    }
                    else if (CanResolve(parameter.ParameterType))
                    {
                        values[i] = Resolve(parameter.ParameterType, new IParameter[0]);
                    }
                    else if (parameter.HasDefaultValue)
                    {
                        values[i] = parameter.DefaultValue;
                    }
                    else
                    {
                        usable = false;
                    }
                }
                if (usable)
                {
                    return constructor.Invoke(values);
                }
            }
            throw new InvalidOperationException(string.Format("No public constructor of {0} can be filled", type));
        }

        private sealed class Context : IContext
        {
        }
    }

    internal sealed class Binding
    {
        internal Type Implementation;
        internal Type Provider;
        internal bool Singleton;
        internal object Instance;
    }
}

namespace Ninject.Syntax
{
    public interface IResolutionRoot
    {
        /// <summary>Builds or hands out an instance for the service type.</summary>
        object Resolve(Type service, IParameter[] parameters);
    }
}

namespace Ninject.Parameters
{
    public interface IParameter
    {
        string Name { get; }
        object Value { get; }
    }

    /// <summary>A value for the constructor parameter of the given name.</summary>
    public class ConstructorArgument : IParameter
    {
        public ConstructorArgument(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}

namespace Ninject.Activation
{
    /// <summary>What a provider is created in; the library's providers need nothing from it.</summary>
    public interface IContext
    {
    }

    /// <summary>Creates instances for a binding made with ToProvider.</summary>
    public interface IProvider
    {
        Type Type { get; }
        object Create(IContext context);
    }

    public interface IProvider<T> : IProvider
    {
    }
}
