// Stand-in for the ASCOM Platform (device interfaces and their types): only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ASCOM.DeviceInterface
{
    public interface IAscomDevice : IDisposable
    {
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
    }

    public interface ICameraV2 : IAscomDevice
    {
        void AbortExposure();
        short BayerOffsetX { get; }
        short BayerOffsetY { get; }
        short BinX { get; set; }
        short BinY { get; set; }
        double CCDTemperature { get; }
        CameraStates CameraState { get; }
        int CameraXSize { get; }
        int CameraYSize { get; }
        bool CanAbortExposure { get; }
        bool CanAsymmetricBin { get; }
        bool CanFastReadout { get; }
        bool CanGetCoolerPower { get; }
        bool CanPulseGuide { get; }
        bool CanSetCCDTemperature { get; }
        bool CanStopExposure { get; }
        bool CoolerOn { get; set; }
        double CoolerPower { get; }
        double ElectronsPerADU { get; }
        double ExposureMax { get; }
        double ExposureMin { get; }
        double ExposureResolution { get; }
        bool FastReadout { get; set; }
        double FullWellCapacity { get; }
        short Gain { get; set; }
        short GainMax { get; }
        short GainMin { get; }
        ArrayList Gains { get; }
        bool HasShutter { get; }
        double HeatSinkTemperature { get; }
        object ImageArray { get; }
        object ImageArrayVariant { get; }
        bool ImageReady { get; }
        bool IsPulseGuiding { get; }
        double LastExposureDuration { get; }
        string LastExposureStartTime { get; }
        int MaxADU { get; }
        short MaxBinX { get; }
        short MaxBinY { get; }
        int NumX { get; set; }
        int NumY { get; set; }
        short PercentCompleted { get; }
        double PixelSizeX { get; }
        double PixelSizeY { get; }
        void PulseGuide(GuideDirections direction, int duration);
        short ReadoutMode { get; set; }
        ArrayList ReadoutModes { get; }
        string SensorName { get; }
        SensorType SensorType { get; }
        double SetCCDTemperature { get; set; }
        void StartExposure(double duration, bool light);
        int StartX { get; set; }
        int StartY { get; set; }
        void StopExposure();
    }

    public interface ICameraV4 : ICameraV2
    {
        int Offset { get; set; }
        int OffsetMax { get; }
        int OffsetMin { get; }
        ArrayList Offsets { get; }
        double SubExposureDuration { get; set; }
        void Connect();
        void Disconnect();
        bool Connecting { get; }
        IStateValueCollection DeviceState { get; }
    }

    public interface IFocuserV3 : IAscomDevice
    {
        bool Absolute { get; }
        void Halt();
        bool IsMoving { get; }
        int MaxIncrement { get; }
        int MaxStep { get; }
        void Move(int position);
        int Position { get; }
        double StepSize { get; }
        bool TempComp { get; set; }
        bool TempCompAvailable { get; }
        double Temperature { get; }
    }

    public interface IFilterWheelV2 : IAscomDevice
    {
        int[] FocusOffsets { get; }
        string[] Names { get; }
        short Position { get; set; }
    }

    public enum CameraStates
    {
        cameraIdle,
        cameraWaiting,
        cameraExposing,
        cameraReading,
        cameraDownload,
        cameraError
    }

    /// <summary>
    /// Holds only Monochrome in this stub. The ASCOM SensorType enum also has Color, RGGB, CMYG,
    /// CMYG2 and LRGB, so a color sensor type cannot be expressed with this one.
    /// </summary>
    public enum SensorType
    {
        Monochrome
    }

    /// <summary>
    /// Empty in this stub, so PulseGuide can receive no named direction; in ASCOM it lists
    /// guideNorth, guideSouth, guideEast and guideWest.
    /// </summary>
    public enum GuideDirections
    {
    }

    public interface IStateValue
    {
        string Name { get; }
        object Value { get; }
    }

    public interface IStateValueCollection : IEnumerable<IStateValue>
    {
    }

    public class StateValue : IStateValue
    {
        public StateValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public StateValue(DateTime timeStamp) : this("TimeStamp", timeStamp)
        {
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class StateValueCollection : List<IStateValue>, IStateValueCollection
    {
        public StateValueCollection(IEnumerable<IStateValue> values) : base(values)
        {
        }
    }
}
