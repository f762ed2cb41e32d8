/*
 * Counts live instances in the server: each constructor increments the object count, and the
 * finalizer decrements it and then calls ExitIf.
 */
using System.Runtime.InteropServices;

namespace ASCOM.LocalServer
{
    [ComVisible(false)]					// Make ourselves invisible to COM.
    public class ReferenceCountedObjectBase
	{
        public ReferenceCountedObjectBase()
		{
			ASCOM.LANVENO.Camera.LocalServer.Server.IncrementObjectCount();
		}

		~ReferenceCountedObjectBase()
		{
			ASCOM.LANVENO.Camera.LocalServer.Server.DecrementObjectCount();
			ASCOM.LANVENO.Camera.LocalServer.Server.ExitIf();
		}

	}
}
