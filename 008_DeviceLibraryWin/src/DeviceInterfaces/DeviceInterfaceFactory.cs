/*
 * Creates device interface objects through a Ninject resolution root, turning positional arguments
 * into named constructor arguments.
 */
using System.Collections.Generic;
using DeviceLibrary.Common;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class DeviceInterfaceFactory : IDeviceInterfaceFactory
    {
        private readonly IResolutionRoot _binder;

        public DeviceInterfaceFactory(IResolutionRoot binder)
        {
            _binder = binder;
        }

        #region Implementation of IDeviceInterfaceFactory
        
        DeviceInterface IDeviceInterfaceFactory.Create<T>(params object[] parameters)
        {
            var typeConstructors = typeof (T).GetConstructors();
            var methodParamters = typeConstructors[0].GetParameters();

            var constructorArgs = new List<IParameter>();

            // Names come from the first constructor that reflection returns, and argument i binds
            // to parameter i. Copying stops at the first null or when the arguments run out, so
            // Create<T>(path, null, x) passes only path and leaves the later parameters to the
            // kernel.
            for (var i = 0; i < methodParamters.Length; i++)
            {
                if (parameters.Length <= i || parameters[i] == null)
                {
                    break;
                }

                constructorArgs.Add(new ConstructorArgument(methodParamters[i].Name, parameters[i]));
            }

            return _binder.Get<T>(constructorArgs.ToArray());
        }

        #endregion
    }
}
