// Stand-in for Ninject 3 (not served): the module side the device library calls, a module's Load
// with Bind<T>().To<T>() / .ToProvider<T>() and .InSingletonScope(). Bindings go to the kernel
// the module is loaded into.
using System;
using Ninject.Activation;
using Ninject.Syntax;

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        /// <summary>Called once by the kernel the module is given to.</summary>
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        private StandardKernel _kernel;

        /// <summary>Declares the module's bindings with Bind.</summary>
        public abstract void Load();

        void INinjectModule.OnLoad(IKernel kernel)
        {
            _kernel = (StandardKernel)kernel;
            Load();
        }

        /// <summary>Starts a binding for the service T; without To/ToProvider T stands for itself.</summary>
        protected BindingToSyntax<T> Bind<T>()
        {
            if (_kernel == null)
            {
                throw new InvalidOperationException("Bind is only valid while the module is loaded into a kernel");
            }
            return new BindingToSyntax<T>(_kernel.AddBinding(typeof(T)));
        }
    }
}

namespace Ninject.Syntax
{
    public sealed class BindingToSyntax<T>
    {
        private readonly Binding _binding;

        internal BindingToSyntax(Binding binding)
        {
            _binding = binding;
        }

        /// <summary>Requests for T build a TImplementation through its constructor.</summary>
        public BindingInSyntax To<TImplementation>() where TImplementation : T
        {
            _binding.Implementation = typeof(TImplementation);
            return new BindingInSyntax(_binding);
        }

        /// <summary>Requests for T are answered by a TProvider's Create.</summary>
        public BindingInSyntax ToProvider<TProvider>() where TProvider : IProvider
        {
            _binding.Provider = typeof(TProvider);
            return new BindingInSyntax(_binding);
        }
    }

    public sealed class BindingInSyntax
    {
        private readonly Binding _binding;

        internal BindingInSyntax(Binding binding)
        {
            _binding = binding;
        }

        /// <summary>The kernel builds one instance and hands it to every request.</summary>
        public void InSingletonScope()
        {
            _binding.Singleton = true;
        }
    }
}
