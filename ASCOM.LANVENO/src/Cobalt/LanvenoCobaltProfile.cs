/*
 * Declares the Cobalt camera's stored settings as an interface whose attributes pair each property
 * with a stored key and a value of the property's type, plus a plain class that holds the values.
 * The attribute table comes from the interface type rather than the class. Adding a setting
 * therefore needs an attributed member on the interface and a matching property on the class.
 */
using System;
using ASCOM.LANVENO.Kepler;
using LANVENO.Server.Contracts;
using ExtractProperties = ASCOM.LANVENO.Kepler.ExtractProperties;

namespace ASCOM.LANVENO.Cobalt
{
    public interface ILanvenoCobaltProfile
    {
        /// <summary>
        /// The key passed to StoreProperty can differ from the property name: IsLogEnabled uses
        /// TraceLevel, AscomControlsShutter uses UseAscomShutter, and ModeIndex uses DeviceMode.
        /// </summary>
        [StoreProperty("DeviceName", "")]
        string DeviceProfileName { get; set; }
        [StoreProperty("TraceLevel", true)]
        bool IsLogEnabled { get; set; }
        [StoreProperty("StartCamServerOnCameraConnected", true)]
        bool StartCamServerOnCameraConnected { get; set; }
        [StoreProperty("UseAscomShutter", true)]
        bool AscomControlsShutter { get; set; }
        [StoreProperty("FileSaveAsBin", false)]
        bool IsSaveAsBin { get; set; }
        [StoreProperty("FileSaveAsRaw", false)]
        bool IsSaveAsRaw { get; set; }
        [StoreProperty("FileSaveAsFits", false)]
        bool IsSaveAsFits { get; set; }
        [StoreProperty("FileSaveFolder", "Environment:MyDocuments\\LANVENO\\ASCOM")]
        string FileSaveFolder { get; set; }
        [StoreProperty("FileSaveName", "Cobalt")]
        string FileSaveName { get; set; }
        [StoreProperty("DeviceMode", 0)]
        int ModeIndex { get; set; }
        [StoreProperty("DoIntegrateFrames", false)]
        bool DoIntegrateFrames { get; set; }
        [StoreProperty("FramesToIntegrate", 1)]
        int FramesToIntegrate { get; set; }
        [StoreProperty("LightFramesCount", 0)]
        int LightFramesCount { get; set; }
    }

    public class LanvenoCobaltProfile : ILanvenoCobaltProfile
    {

        public string DeviceProfileName { get; set; }
        public bool IsLogEnabled { get; set; }
        public bool StartCamServerOnCameraConnected { get; set; }
        public bool AscomControlsShutter { get; set; }
        public bool IsSaveAsBin { get; set; }
        public bool IsSaveAsRaw { get; set; }
        public bool IsSaveAsFits { get; set; }
        public string FileSaveFolder { get; set; }
        public string FileSaveName { get; set; }
        public int ModeIndex { get; set; }
        public bool DoIntegrateFrames { get; set; }
        public int FramesToIntegrate { get; set; }
        public int LightFramesCount { get; set; }

        /// <summary>
        /// This is computed once when the type is first used and shared by all instances; it is
        /// read from the interface, so the class itself needs no attributes.
        /// </summary>
        internal static
            StorePropertyAttribute[]
            Properties { get; } = ExtractProperties.GetProfileProperties(typeof(ILanvenoCobaltProfile));
    }
}
