using System.ComponentModel;

namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// For all View Models to inherit.
    /// </summary>
    public abstract class vmBase : INotifyPropertyChanged
    {
		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies a property that its been changed, so that the binding is updated.
        /// </summary>
        /// <param name="info">Info.</param>
		protected void NotifyPropertyChanged (string info)
		{
			// With no subscriber the event is null, so raising it without this check would throw.
			if (PropertyChanged != null)
			{
				PropertyChanged (this, new PropertyChangedEventArgs (info));
			}
		}
    }
}
