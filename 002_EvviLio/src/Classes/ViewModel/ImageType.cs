namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// The picture shown on the status light help card; None shows no picture.
    /// </summary>
    public enum ImageType
    {
        None,
        Reset,
        Email,
        Power
    }
}
