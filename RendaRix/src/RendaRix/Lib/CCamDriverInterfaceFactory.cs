/*
 * Picks the camera transport object for a connection type: FProConnection.USB yields a new
 * CWinUsbInterface, FProConnection.Fibre a new CWinFibreInterface, and any other value leaves the
 * result null, so callers must check for null.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CCameraInterfaceFactory.
    /// </summary>
	public static class CCamDriverInterfaceFactory
	{
		#region Static functions

		public static ICamDriverInterface Create(FProConnection eConnType)
		{
            ICamDriverInterface retVal = null;

            switch (eConnType) {

                case FProConnection.USB:

                    retVal = new CWinUsbInterface();
                    break;

                case FProConnection.Fibre:

                    retVal = new CWinFibreInterface();
                    break;            
            }
            return retVal;
		}
		#endregion	
	}
}
