using System;
using Ninject.Activation;

namespace DeviceLibrary.Win.HidBlueCreation
{
    /// <summary>
    /// Custom Factory that returns our wrapper
    /// </summary>
    class BlueCreationFactory : IProvider<IBlueCreationWrapper>
    {
        /// <summary>
        /// <see cref="IProvider.Create" />
        /// </summary>
        object IProvider.Create(IContext context)
        {
            // A new wrapper is returned on every resolve.
            return new BlueCreationWrapper();
        }

        /// <summary>
        /// <inheritdoc cref="IProvider.Type" />
        /// </summary>
        Type IProvider.Type
        {
            get { return typeof (IBlueCreationWrapper); }
        }
    }
}
