/*
 * Every operation here is one-way: the sender gets no return value and no fault back, so a
 * receiver that fails cannot be detected through this contract. Each call carries a single
 * setting, so the receiver builds its full state from many separate calls.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ElvoLor;

namespace LANVENO.Server.Contracts
{
    /// <summary>
    /// State the camera driver pushes to the server window, and the filter wheel state pushed to
    /// the camera.
    /// </summary>
    public interface ILanvenoCallback
    {
        [OperationContract(IsOneWay = true)] void ConnectFilterWheel(bool connected);
        [OperationContract(IsOneWay = true)] void SetFilterWheelAvailable(bool available);
        [OperationContract(IsOneWay = true)] void SetFilterWheelNames(string[] names);
        /// <summary>
        /// The position is an int here, while IFilterWheelV2.Position in the ASCOM interfaces is a
        /// short.
        /// </summary>
        [OperationContract(IsOneWay = true)] void SetFilterWheelPos(int position);
        [OperationContract(IsOneWay = true)] void SetDeviceType(FPRODEVICETYPE deviceType);
        [OperationContract(IsOneWay = true)] void SetHasShutter(bool hasShutter);
        [OperationContract(IsOneWay = true)] void SetTemperature(double temperature);
        [OperationContract(IsOneWay = true)] void ConnectCamera(bool connected);
        [OperationContract(IsOneWay = true)] void SetAscomControlsShutter(bool flag);
        [OperationContract(IsOneWay = true)] void SetShutterOpen(bool open);
        [OperationContract(IsOneWay = true)] void SetRestrictGains(bool restrict);
        [OperationContract(IsOneWay = true)] void SetModes(IEnumerable<string> modes);
        /// <summary>
        /// Carries a position, not a mode name, so the receiver must already hold the list it
        /// indexes.
        /// </summary>
        [OperationContract(IsOneWay = true)] void SetMode(int index);
        [OperationContract(IsOneWay = true)] void SetGainTable(GainTable tableType, IEnumerable<double> table);
        /// <summary>
        /// Paired with a GainTable, as SetGainTable is, so a receiver keeps one selected index per
        /// table type rather than one overall gain.
        /// </summary>
        [OperationContract(IsOneWay = true)] void SetGain(GainTable tableType, int index);
        /// <summary>
        /// Black level, and black sun in the next operation, each come with an FPROBLACKADJUSTCHAN,
        /// so one call sets one channel and setting several channels takes one call each.
        /// </summary>
        [OperationContract(IsOneWay = true)] void SetBlackLevel(uint blackLevel, FPROBLACKADJUSTCHAN channel);
        [OperationContract(IsOneWay = true)] void SetBlackSun(uint blackSun, FPROBLACKADJUSTCHAN channel);
        [OperationContract(IsOneWay = true)] void SetPassChannel(FinalDataType dataType);
        [OperationContract(IsOneWay = true)] void SetMergeCoefficientsType(MergeCoefficientsType mergeType);
        [OperationContract(IsOneWay = true)] void SetRootFolder(string folder);
        [OperationContract(IsOneWay = true)] void SetFileNameBase(string fileName);
        [OperationContract(IsOneWay = true)] void SetFrameExposureDelay(double value);
        [OperationContract(IsOneWay = true)] void SetIsSaveAsBin(bool value);
        [OperationContract(IsOneWay = true)] void SetIsSaveAsRaw(bool value);
        [OperationContract(IsOneWay = true)] void SetIsSaveAsFits(bool value);
        [OperationContract(IsOneWay = true)] void SetIsSaveFitsAsFloat(bool value);
        /// <summary>
        /// Unlike the other save flags, this one is keyed by a FinalDataType, so each channel's
        /// flag is sent in its own call.
        /// </summary>
        [OperationContract(IsOneWay = true)] void SaveChannel(FinalDataType channel, bool value);
        [OperationContract(IsOneWay = true)] void SetMergeThreshold(uint value);
        [OperationContract(IsOneWay = true)] void SetScaleX16(bool value);
        [OperationContract(IsOneWay = true)] void SetAsInt32(bool value);
        [OperationContract(IsOneWay = true)] void SetEnableLED(bool value);
        [OperationContract(IsOneWay = true)] void SetDoIntegrateFrames(bool value);
        [OperationContract(IsOneWay = true)] void SetFramesToIntegrate(int value);
        [OperationContract(IsOneWay = true)] void SetLightFramesCount(int value);
    }
}
