/*
 * Declares the outcomes of waiting for a frame and the kinds of calibration data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace ASCOM.LANVENO.Kepler {
    internal enum WaitForFrameStatus {
        Ok, Cancel, TimeOut
    }
    public enum CalibrationDataType {
        Bias, Dark, Flat, Merged
    }
}
