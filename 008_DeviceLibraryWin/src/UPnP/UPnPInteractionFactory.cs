using DeviceLibrary.Win.Tools;
using Interop.UPNPlib;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// Class provides UPnP interaction instances of a requested type.
    /// </summary>
    class UPnPInteractionFactory : IUPnPInteractionFactory
    {
        private readonly IHttpClientFactory _clientFactory;

        /// <summary>
        /// The factory is kept so each interactor built here gets the same factory to create its
        /// own HTTP clients.
        /// </summary>
        public UPnPInteractionFactory(IHttpClientFactory httpClientFactory)
        {
            _clientFactory = httpClientFactory;
        }
        
        ///<summary>
        /// <see cref="IUPnPInteractionFactory.GetUPnPInteractor{T}"/>
        /// </summary>
        IUPnPInteraction IUPnPInteractionFactory.GetUPnPInteractor<T>(object parameter)
        {
            // T must have a public constructor taking (parameter, IHttpClientFactory) in that
            // order, or CreateInstance throws at run time; the result must also implement
            // IUPnPInteraction or the cast throws.
            return (IUPnPInteraction)System.Activator.CreateInstance(typeof(T), parameter, _clientFactory);
        }
    }
}
