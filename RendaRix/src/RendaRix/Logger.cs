/*
 * Gives one process-wide ILog, backed by the cached MainLogger instance.
 */
namespace RendaRix
{
	public static class Logger
	{
		private static readonly Log4NetLogger LogImpl = (Log4NetLogger)Log4NetLogger.GetLogger("MainLogger");
		public static ILog Log => LogImpl;
	}
}
