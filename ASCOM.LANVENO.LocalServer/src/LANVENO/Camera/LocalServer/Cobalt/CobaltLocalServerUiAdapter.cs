/*
 * Exposes typed setters and getters over a single string-in, string-out delegate. Each method
 * turns its arguments into one text value using invariant culture and passes an action name plus
 * that text to the delegate, returning the reply unchanged. Most action names come from nameof of
 * the method itself, so renaming such a method changes the name that is sent, while three methods
 * send fixed names instead. Two-part arguments are joined with a semicolon.
 */
using System;
using System.Globalization;
using LANVENO.Server.Contracts;

namespace ASCOM.LANVENO.Camera.LocalServer.Cobalt
{
    public sealed class CobaltLocalServerUiAdapter
    {
        /// <summary>
        /// The only state; every call ends up here, and it is set once by the constructor.
        /// </summary>
        private readonly Func<string, string, string> action;

        public CobaltLocalServerUiAdapter(Func<string, string, string> action)
        {
            // A null delegate is rejected here, which is why Invoke calls it without a check.
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public string GetProfileJson()
        {
            return Invoke(nameof(GetProfileJson), "");
        }

        public string SetProfileJson(string json)
        {
            return Invoke(nameof(SetProfileJson), json);
        }

        public string SetShutterOpen(bool open)
        {
            // bool text is "True" or "False".
            return Invoke(nameof(SetShutterOpen), open.ToString(CultureInfo.InvariantCulture));
        }

        public string SetRootFolder(string folder)
        {
            return Invoke(nameof(SetRootFolder), folder);
        }

        public string SetFileNameBase(string fileName)
        {
            return Invoke(nameof(SetFileNameBase), fileName);
        }

        public string SetIsSaveAsBin(bool enabled)
        {
            return Invoke(nameof(SetIsSaveAsBin), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveAsRaw(bool enabled)
        {
            return Invoke(nameof(SetIsSaveAsRaw), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveAsFits(bool enabled)
        {
            return Invoke(nameof(SetIsSaveAsFits), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveFitsAsFloat(bool enabled)
        {
            return Invoke(nameof(SetIsSaveFitsAsFloat), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetModeIndex(int modeIndex)
        {
            return Invoke(nameof(SetModeIndex), modeIndex.ToString(CultureInfo.InvariantCulture));
        }

        public string SetPassChannel(FinalDataType channel)
        {
            // The enum goes out as its integer value, not its name; SetLogLevel, by contrast,
            // sends the name.
            return Invoke(nameof(SetPassChannel), ((int)channel).ToString(CultureInfo.InvariantCulture));
        }

        public string SetSaveChannel(FinalDataType channel, bool enabled)
        {
            // For a channel whose integer value is 2 and enabled true, the text sent is "2;True".
            return Invoke(nameof(SetSaveChannel), ((int)channel).ToString(CultureInfo.InvariantCulture) + ";" + enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SaveChannel(FinalDataType channel, bool enabled)
        {
            // Sends the same payload as SetSaveChannel, but under its own action name.
            return Invoke(nameof(SaveChannel), ((int)channel).ToString(CultureInfo.InvariantCulture) + ";" + enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string GetSaveChannel(FinalDataType channel)
        {
            return Invoke(nameof(GetSaveChannel), ((int)channel).ToString(CultureInfo.InvariantCulture));
        }

        public string SetFrameExposureDelay(double value)
        {
            // Invariant culture keeps the decimal point, so 0.5 is sent as "0.5" whatever the
            // machine locale.
            return Invoke(nameof(SetFrameExposureDelay), value.ToString(CultureInfo.InvariantCulture));
        }

        public string SetDoIntegrateFrames(bool enabled)
        {
            return Invoke(nameof(SetDoIntegrateFrames), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFramesToIntegrate(int frames)
        {
            // The action name sent is "SetSumFramesCount", not the method name.
            return Invoke("SetSumFramesCount", frames.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelName(string name)
        {
            return Invoke(nameof(SetFilterWheelName), name);
        }

        public string ConnectFilterWheel(bool connected)
        {
            return Invoke(nameof(ConnectFilterWheel), connected.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelAvailable(bool available)
        {
            return Invoke(nameof(SetFilterWheelAvailable), available.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelNames(params string[] names)
        {
            // A null array sends an empty string; names "Red" and "Green" become "Red;Green".
            return Invoke(nameof(SetFilterWheelNames), string.Join(";", names ?? Array.Empty<string>()));
        }

        public string GetFilterWheelNames()
        {
            return Invoke(nameof(GetFilterWheelNames), "");
        }

        public string SetFilterWheelPosition(int position)
        {
            // The wire name is shortened to "SetFilterWheelPos", and GetFilterWheelPosition uses
            // the matching "GetFilterWheelPos".
            return Invoke("SetFilterWheelPos", position.ToString(CultureInfo.InvariantCulture));
        }

        public string GetFilterWheelPosition()
        {
            return Invoke("GetFilterWheelPos", "");
        }

        public string SetStartCamServerOnCameraConnected(bool enabled)
        {
            return Invoke(nameof(SetStartCamServerOnCameraConnected), enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string GetStartCamServerOnCameraConnected()
        {
            return Invoke(nameof(GetStartCamServerOnCameraConnected), "");
        }

        public string SetLogLevel(LanvenoLogLevel logLevel)
        {
            // Sends the enum member name, for example "Information".
            return Invoke(nameof(SetLogLevel), logLevel.ToString());
        }

        public string GetLogLevel()
        {
            return Invoke(nameof(GetLogLevel), "");
        }

        /// <summary>
        /// The action name is passed through as given, with no check against the names used above.
        /// </summary>
        public string GetRaw(string actionName)
        {
            return Invoke(actionName, "");
        }

        public string SetRaw(string actionName, string actionParameters)
        {
            return Invoke(actionName, actionParameters);
        }

        /// <summary>
        /// A null parameter becomes an empty string, so the delegate never receives null for it.
        /// </summary>
        private string Invoke(string actionName, string actionParameters = "")
        {
            return action(actionName, actionParameters ?? string.Empty);
        }
    }
}
