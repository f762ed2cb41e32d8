/*
 * Defines what a LANVENO ASCOM camera driver offers to its UI and settings code: connection state,
 * logging control, device identity and mode selection. A second interface extends this with device
 * information, sensor modes, last temperature, and file-saving options.
 */
using System;
using System.Runtime.CompilerServices;
using LANVENO.Server.Contracts;
using ASCOM.Utilities;
using ElvoLor;
using System.Collections.Generic;

namespace ASCOM.LANVENO {

    public interface ILanvenoAscomCamera {
        bool IsConnected { get; }
        bool IsLogEnabled { get; set; }
        LanvenoLogLevel LogLevel { get; set; }
        string DeviceName { get; }
        string DeviceSerialNo { get; }
        int ModeIndex { get; set; }
        TraceLogger LogFile { get; }
        void CreateAndConnectToServer(bool showWindow);

        /// <summary>
        /// CallerMemberName fills funcName with the calling member's name when the caller leaves it
        /// out, so log entries record their source automatically.
        /// </summary>
        void LogMessage(
            string message, 
            [CallerMemberName] string funcName = "",
            LanvenoLogLevel level = LanvenoLogLevel.Information
            );
        void LogError(
            Exception ex, 
            [CallerMemberName] string funcName = "");
        void LogError(
            string message,
            Exception ex,
            [CallerMemberName] string funcName = "");
    }

    public interface ILanvenoProAscomCamera : ILanvenoAscomCamera {
        /// <summary>
        /// This is nullable, so an implementation can report that it holds no device information.
        /// </summary>
        FPRODEVICEINFO? Device { get; set; }
        IEnumerable<SenseMode> Modes { get; }
        SenseMode Mode { get; }
        double LastTemperature { get; }

        bool StartCamServerOnCameraConnected { get; set; }
        string FileSaveFolder { get; set; }
        string FileSaveName { get; set; }
        bool IsSaveAsRaw { get; set; }
        bool IsSaveAsBin { get; set; }
        bool IsSaveAsFits { get; set; }
        bool IsSaveFitsAsFloat { get; set; }
    }

}
