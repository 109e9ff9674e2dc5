namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// The firmware update flow of a speaker. The numbers are those GetFlowDetail returns and the
    /// firmware type of the update interfaces uses: 0 USB, 1 over the network (OTA), 2 ISU.
    /// </summary>
    public enum SpeakerModelFlow
    {
        Usb = 0,
        Zep = 1,
        Isu = 2
    }
}
