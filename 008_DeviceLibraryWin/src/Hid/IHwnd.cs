/*
 * Exposes a window handle and adds or removes callbacks shaped like a window procedure.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    public interface IHwnd
    {
        IntPtr Handle { get; }

        void AddHook(Action<IntPtr, uint, IntPtr, IntPtr> command);

        void RemoveHook(Action<IntPtr, uint, IntPtr, IntPtr> command);
    }
}
