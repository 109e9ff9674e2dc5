/*
 * Event data holding the path of an ejected device, fixed at construction.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class DeviceEjectEventArgs : EventArgs
    {
        public string Path { get; private set; }

        public DeviceEjectEventArgs(string path)
        {
            Path = path;
        }
    }
}
