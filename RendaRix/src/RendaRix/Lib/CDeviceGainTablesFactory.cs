/*
 * Chooses the gain table object for a device type: the two DC230 types get CGainTablesGeneric, the
 * three GSENSE types that have their own classes get those classes, and any type not named in the
 * switch also falls back to CGainTablesGeneric.
 */
using ElvoLor;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CDeviceGainTablesFactory.
    /// </summary>
	internal static class CDeviceGainTablesFactory
	{
		#region Static functions

		public static IDeviceGainTables Create(ElvoLor.FPRODEVICETYPE eDeviceType)
		{
			IDeviceGainTables retVal = null;

			switch (eDeviceType) {

                case FPRODEVICETYPE.DC230_42:
                case FPRODEVICETYPE.DC230_84:
                    
                    retVal = new CGainTablesGeneric();
                    break;

                case FPRODEVICETYPE.GSENSE400:

                    retVal = new CGainTablesGSENSE400();
                    break;

                case FPRODEVICETYPE.GSENSE4040:

                    retVal = new CGainTablesGSENSE4040();
                    break;

                case FPRODEVICETYPE.GSENSE6060:

                    retVal = new CGainTablesGSENSE6060();
                    break;

                // GSENSE2020, KODAK29050 and KODAK47051 break out with retVal still null, so for
                // these three types Create returns null rather than the generic tables.
                case FPRODEVICETYPE.GSENSE2020:
                    break;

                case FPRODEVICETYPE.KODAK29050:
                    break;

                case FPRODEVICETYPE.KODAK47051:
                    break;

                default:
                    retVal = new CGainTablesGeneric();
                    break;
            }
            return retVal;
		}
		#endregion	
	}
}
