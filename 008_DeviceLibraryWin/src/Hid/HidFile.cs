namespace DeviceLibrary.Win.Hid
{
    /// <summary>
    /// CreateFile access and share flags used to open HID devices.
    /// </summary>
    internal static class HidFile
    {
        internal const uint GenericRead = 0x80000000;
        internal const uint GenericWrite = 0x40000000;
        internal const uint FileShareRead = 0x00000001;
        internal const uint FileShareWrite = 0x00000002;
    }
}
