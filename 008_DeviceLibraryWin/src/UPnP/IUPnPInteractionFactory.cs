/*
 * Builds an IUPnPInteraction of kind T from one untyped parameter.
 */
namespace DeviceLibrary.Win.UPnP
{
    public interface IUPnPInteractionFactory
    {
        IUPnPInteraction GetUPnPInteractor<T>(object parameter);
    }
}
