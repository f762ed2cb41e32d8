using System;
using RendaRix;

namespace ASCOM.LANVENO
{
	/// <summary>
	/// The domain bits the device library takes in Open and CreateList: the interface and the device type.
	/// </summary>
	[Flags]
	public enum LanvenoConnectionDomains
	{
		Usb = Domain.Usb,
		Focuser = Device.Focuser
	}
}
