/*
 * Creates firmware drivers either by plain construction or through the Ninject resolution root,
 * matching caller values to constructor parameters by position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DeviceLibrary.Core;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class FirmwareDriverFactory : IFirmwareDriverFactory
    {
        private readonly IResolutionRoot _binder;

        public FirmwareDriverFactory(IResolutionRoot binder)
        {
            _binder = binder;

        }

        IFirmwareDriver IFirmwareDriverFactory.GetFirmwareDriver<T>()
        {
            // Built without the kernel, so no bindings or injections apply here.
            return new T();
        }

        IFirmwareDriver IFirmwareDriverFactory.GetFirmwareDriver<T>(params object[] parameters)
        {
            // Values go to the first listed constructor's parameters in order, stopping at the
            // first null or when values run out; for HidFirmwareDriver, ("abc") becomes
            // ConstructorArgument("deviceIdentifier", "abc"). Remaining parameters are left to
            // Ninject.
            var constructors = typeof(T).GetConstructors();
            var constructor = constructors[0];
            var paramArray = constructor.GetParameters();

            // create a list to store the current parameter injections in
            var parameterList = new List<IParameter>();
            for (int loop = 0; loop < paramArray.Length; loop++)
            {
                if (parameters.Length <= loop || parameters[loop] == null)
                {
                    break;
                }

                parameterList.Add(new ConstructorArgument(paramArray[loop].Name, parameters[loop]));
            }

            return _binder.Get<T>(parameterList.ToArray());
        }
    }
}
