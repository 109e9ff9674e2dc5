using System;
using System.Diagnostics.CodeAnalysis;
using Interop.UPNPlib;
using Ninject.Activation;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// Custom factory for UPnP Device Finder.  Needed since we can't use a constructor on
    /// an object that we  don't control
    /// </summary>
    [ExcludeFromCodeCoverage]
    class UPnPFinderFactory : IProvider<Interop.UPNPlib.IUPnPDeviceFinder>
    {
        /// <summary>
        /// <see cref="IProvider.Create" />
        /// </summary>
        [ExcludeFromCodeCoverage]
        object IProvider.Create(IContext context)
        {
            // Looks up the COM class for the UPnP device finder by its CLSID and creates it
            // through Activator, since the COM object cannot be built with a constructor call.
            var clsId = new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02");
            var type = Type.GetTypeFromCLSID(clsId);
            return (UPnPDeviceFinder)Activator.CreateInstance(type);
        }
        
        /// <summary>
        /// <inheritdoc cref="Ninject.Activation.IProvider.Type" />
        /// </summary>
        Type IProvider.Type {
            // Ninject uses this type to match the provider to the binding for IUPnPDeviceFinder.
            [ExcludeFromCodeCoverage]
            get { return typeof (UPnPDeviceFinder); }
        }
    }
}
