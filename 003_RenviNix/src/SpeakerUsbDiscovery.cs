/*
 * Declares an identical ShouldTargetDevice delegate in two namespaces; it maps a MAC id and
 * presentation URL to a SpeakerDevice.
 */
using RenviNix.Interfaces;

using Interop.UPNPlib;

using RenviNix.Classes;

namespace RenviNix
{
	internal delegate SpeakerDevice ShouldTargetDevice(string macId, string presentationUrl);
}

namespace RenviNix.Classes
{
	internal delegate SpeakerDevice ShouldTargetDevice(string macId, string presentationUrl);
}
