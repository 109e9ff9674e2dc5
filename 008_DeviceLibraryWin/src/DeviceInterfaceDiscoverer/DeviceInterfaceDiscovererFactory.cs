/*
 * Hands out discoverers in two ways. One resolves them from a Ninject kernel built once in the
 * static constructor from NinjectBinder's bindings. The other builds them by reflection with the
 * given constructor arguments and does not use the kernel.
 */
using DeviceLibrary.Core;
using DeviceLibrary.Win.Tools;
using Ninject;
using System;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class DeviceInterfaceDiscovererFactory : IDeviceInterfaceDiscovererFactory
    {
        private static readonly IKernel Binder;

        #region Public Methods and Operators

        IDeviceInterfaceDiscoverer IDeviceInterfaceDiscovererFactory.Get<T>()
        {
            return Binder.Get<T>();
        }

        IDeviceInterfaceDiscoverer IDeviceInterfaceDiscovererFactory.Get<T>(params object[] args)
        {
            return (IDeviceInterfaceDiscoverer)Activator.CreateInstance(typeof(T), args);
        }

        #endregion

        #region Constructors and Destructors

        static DeviceInterfaceDiscovererFactory()
        {
            Binder = new StandardKernel(new NinjectBinder());
        }

        #endregion
    }
}
