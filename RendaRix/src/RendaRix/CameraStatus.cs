/*
 * The low two bits, selected by Mask, hold the phase; DataReady is the top bit.
 */
namespace RendaRix
{
    using System;

    [Flags]
    public enum CameraStatus : uint
    {
        Unknown = 0xffffffff,
        Mask = 0x03,
        Idle = 0x00,
        WaitingForTrigger = 0x01,
        Exposing = 0x02,
        ReadingCCD = 0x03,
        DataReady = 0x80000000,
    }
}
