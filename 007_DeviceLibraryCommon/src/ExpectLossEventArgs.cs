using System;

namespace DeviceLibrary.Common
{
	/// <summary>
	/// EventArgs passed as part of a ExpectLossOfInterfaces event.
	/// </summary>
	public class ExpectLossEventArgs: EventArgs
	{
	    /// <summary>
	    /// A unique identifier for the device that is 'expected' to be lost.
	    /// </summary>
	    public string DeviceIdentifier { get; private set; }

        /// <summary>
        /// Constructor for EventArgs
        /// </summary>
        public ExpectLossEventArgs(string deviceIdentifier)
        {
            // Stored as given, including null.
            this.DeviceIdentifier = deviceIdentifier;
        }
	}
}
