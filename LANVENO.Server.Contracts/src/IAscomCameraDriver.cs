/*
 * Declares the WCF service through which the server window pushes camera settings, frame options,
 * file-saving choices and log messages into the camera driver. Because the contract names
 * ILanvenoCallback as its callback contract, a client must connect duplex with a callback object,
 * and the driver answers through that channel. None of the operations are marked one-way, so each
 * call waits for the driver's reply.
 */
using System;
using System.ServiceModel;
using ElvoLor;

namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// Settings the server window sends to the camera driver; the driver answers through
    /// ILanvenoCallback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILanvenoCallback))]
    public interface IAscomCameraDriver
    {
        [OperationContract] void ForceTraining();
        [OperationContract] void SetShutterOpen(bool open);
        [OperationContract] void SetAscomControlsShutter(bool value);
        /// <summary>
        /// The channel and isLevel together select which black value the number applies to.
        /// </summary>
        [OperationContract] void SetBlackValue(uint value, FPROBLACKADJUSTCHAN channel, bool isLevel);
        [OperationContract] void SetPassChannel(FinalDataType channel);
        [OperationContract] void SetMergeCoefficientsType(MergeCoefficientsType type);
        [OperationContract] void SetSaveChannel(FinalDataType channel, bool flag);
        [OperationContract] void SetSaveAsBin(bool value);
        [OperationContract] void SetSaveAsRaw(bool value);
        [OperationContract] void SetSaveAsFits(bool value);
        [OperationContract] void SetSaveFitsAsFloat(bool value);
        [OperationContract] void SetRootFolder(string folder);
        [OperationContract] void SetFileNameBase(string fileName);
        [OperationContract] void SetModeIndex(int mode);
        /// <summary>
        /// The gain index is set separately for each GainTable.
        /// </summary>
        [OperationContract] void SetGainIndex(GainTable table, int gainIndex);
        [OperationContract] void SetFrameExposureDelay(double value);
        [OperationContract] void SetMergeThreshold(uint value);
        [OperationContract] void SetScaleX16(bool value);
        [OperationContract] void SetAsInt32(bool value);
        [OperationContract] void SetDoIntegrateFrames(bool value);
        [OperationContract] void SetFramesToIntegrate(int value);
        [OperationContract] void SetEnableLED(bool value);
        [OperationContract] void SetFilterWheelName(string name);
        [OperationContract] void LogMessage(string message, string funcName, LanvenoLogLevel level);
        /// <summary>
        /// WCF needs unique operation names, so this overload is exposed as "LogErrorMessage" while
        /// the one below keeps "LogError".
        /// </summary>
        [OperationContract(Name = "LogErrorMessage")] void LogError(string message, Exception ex, string funcName);
        [OperationContract] void LogError(Exception ex, string funcName);
    }

    /// <summary>
    /// Declares no members.
    /// </summary>
    public interface IAscomDriver
    {
    }

    /// <summary>
    /// The interfaces whose properties LanvenoServerConstants.ExtractClientProperties copies.
    /// </summary>
    public interface IBaseInterface
    {
    }
}
