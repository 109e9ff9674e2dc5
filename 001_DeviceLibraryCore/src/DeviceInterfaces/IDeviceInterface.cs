using System.ComponentModel;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    /// <summary>
    /// Every interface raises PropertyChanged so bound views can follow its values.
    /// </summary>
    public interface IDeviceInterface : INotifyPropertyChanged
    {
        // Kills thread that were made on object init or by other methods such as timers
        void Cleanup();
    }
}
