/*
 * Defines a disposable wait contract: Reset, Signal with an end reason, and a millisecond-bounded
 * Wait that reports how it ended.
 */
using System;

namespace RendaRix.Lib
{
#pragma warning disable CA1008 // Enums should have zero value
	public enum EIOSSIGNAL
	{
		Ended = 0,
		Cancelled
	}
	public enum EIOSWAIT
	{
		Timeout = 0,
		Ended,
		Cancelled,
		Error,
		Unknown
	}
#pragma warning restore CA1008 // Enums should have zero value

	public interface IOSWaitObject : IDisposable
	{
		void Reset();

		void Signal(EIOSSIGNAL eReason);

		EIOSWAIT Wait(UInt32 timeoutMs);
	}
}
