namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// Message levels from the most detailed up: a driver writes a message when its LogLevel is
    /// not greater than the message's level.
    /// </summary>
    public enum LanvenoLogLevel
    {
        Verbose, Debug, Information, Error
    }

    public enum AscomDriver
    {
        None, Focuser, LanvenoProGen3, FilterWheel
    }

    /// <summary>
    /// The channel a frame is taken from: low gain, high gain, or the two merged.
    /// </summary>
    public enum FinalDataType
    {
        LDR, HDR, Merged
    }

    /// <summary>
    /// Where the low/high gain merge takes its coefficients: the camera's NV data, the ASCOM
    /// calibration, or the values entered in the dialog.
    /// </summary>
    public enum MergeCoefficientsType
    {
        UseNvData, UseAscomCalibration, UseDialog
    }

    public enum BiasDarkFlatType
    {
        Bias, Dark, Flat, Merge
    }
}
