using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.HidBlueCreation;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.Tools;
using DeviceLibrary.Win.UPnP;
using Interop.UPNPlib;
using Ninject.Modules;

namespace DeviceLibrary.Win.Tools
{
    /// <summary>
    /// <inheritdoc cref="Ninject.Modules.NinjectModule"/>
    /// </summary>
    class NinjectBinder : NinjectModule
    {
        ///<summary>
        /// <see cref="NinjectModule.Load()" />
        /// </summary>
        public override void Load()
        {
            // Bindings without a scope get a new instance on each request; only IHwnd is a
            // singleton, so every consumer shares one message window.
            Bind<IHttpClientFactory>().To<HttpClientFactory>();
           
            // binding for device interfaces
            Bind<DeviceInterfaces.IDeviceInterfaceFactory>().To<DeviceInterfaces.DeviceInterfaceFactory>();

            // binding for firmware drivers
            Bind<IFirmwareDriverFactory>().To<FirmwareDriverFactory>();

            // binding for Hid Interaction communication
            Bind<IHwnd>().To<WindowWrapper>().InSingletonScope();
            Bind<IHidInteraction>().To<HidInteraction>();

            // binding for upnp manipulation
            Bind<IUPnPInteractionFactory>().To<UPnPInteractionFactory>();
            // The finder comes from a provider because the COM object is created from its CLSID,
            // not through a constructor.
            Bind<IUPnPDeviceFinder>().ToProvider<UPnPFinderFactory>();
            // The Bluetooth wrapper is also built by a provider, which always returns a new
            // BlueCreationWrapper.
            Bind<IBlueCreationWrapper>().ToProvider<BlueCreationFactory>();
        }
    }
}
