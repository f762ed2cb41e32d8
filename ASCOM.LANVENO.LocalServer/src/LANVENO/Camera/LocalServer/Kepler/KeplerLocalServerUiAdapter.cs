/*
 * Turns typed camera-settings calls into a single delegate that takes an action name and a
 * parameter string and returns response text. Each public method picks a fixed action name and
 * encodes its arguments in one of two ways: indented JSON via Newtonsoft for structured objects,
 * or invariant-culture values joined with ';' for scalars. Responses are returned as raw text or
 * deserialized from JSON, and blank responses become null, false or an empty array, depending on
 * the method. The delegate is the only state, so the class imposes no call order of its own.
 */
using System;
using System.Globalization;
using LANVENO.Server.Contracts;
using ElvoLor;
using Newtonsoft.Json;

namespace ASCOM.LANVENO.Camera.LocalServer.Kepler
{
    public sealed class KeplerLocalServerUiAdapter
    {
        /// <summary>
        /// Receives the action name first and the parameter string second, and returns the
        /// response; every public method reaches it only through Invoke.
        /// </summary>
        private readonly Func<string, string, string> action;

        public KeplerLocalServerUiAdapter(Func<string, string, string> action)
        {
            // Rejecting null here lets Invoke call the delegate later without any check.
            this.action = action ?? throw new ArgumentNullException("action");
        }

        public string GetProfileJson()
        {
            return Invoke("GetProfileJson");
        }

        public string SetProfileJson(string json)
        {
            return Invoke("SetProfileJson", json);
        }

        public KeplerCalibrations GetCalibrations()
        {
            // A blank response deserializes to default, so this can return null; unlike
            // GetBdfMasters, there is no fallback object.
            return Deserialize<KeplerCalibrations>(Invoke("GetCalibrationsJson"));
        }

        public string SetCalibrations(KeplerCalibrations calibrations)
        {
            // A null argument is sent as the JSON of a default-constructed object instead of the
            // literal text null.
            return Invoke("SetCalibrationsJson", Serialize(calibrations ?? new KeplerCalibrations()));
        }

        public KeplerMasterFrameItem[] GetBdfMasters()
        {
            // Both a blank response and the JSON text null produce a null array here, which is
            // replaced with an empty array so callers can iterate without a null check.
            return Deserialize<KeplerMasterFrameItem[]>(Invoke("GetBdfMastersJson")) ?? Array.Empty<KeplerMasterFrameItem>();
        }

        public string SetBdfMasters(KeplerMasterFrameItem[] masters)
        {
            return Invoke("SetBdfMastersJson", Serialize(masters ?? Array.Empty<KeplerMasterFrameItem>()));
        }

        public string ReadCalibrationFiles()
        {
            return Invoke("ReadCalibrationFiles");
        }

        public string WriteCalibrationFiles()
        {
            return Invoke("WriteCalibrationFiles");
        }

        public string GetCalibrationSummary()
        {
            return Invoke("GetCalibrationSummary");
        }

        public string AddOrReplaceMergeCalcItem(KeplerMergeCalcItem item)
        {
            // There is no null substitution here, so a null item is serialized by Newtonsoft as
            // the text null.
            return Invoke("AddOrReplaceMergeCalcItem", Serialize(item));
        }

        public KeplerMergeCalibrationResult CalculateMergeCalibration(KeplerMergeCalcItem item, bool store)
        {
            // The flag only switches the action name; the JSON payload is identical in both cases.
            return Deserialize<KeplerMergeCalibrationResult>(Invoke(
                store ? "CalculateAndStoreMergeCalibrationItem" : "CalculateMergeCalibrationItem",
                Serialize(item)));
        }

        public KeplerMergeCalibrationCollectResult CollectMergeCalibrationFrames(KeplerMergeCalibrationCollectRequest request, bool calculateAndStore)
        {
            // A null request is replaced with a default-constructed request, so the payload is
            // always a JSON object.
            return Deserialize<KeplerMergeCalibrationCollectResult>(Invoke(
                calculateAndStore ? "CollectCalculateAndStoreMergeCalibrationFrames" : "CollectMergeCalibrationFrames",
                Serialize(request ?? new KeplerMergeCalibrationCollectRequest())));
        }

        public string AddOrReplaceManualMergeItem(KeplerManualMergeCalcItem item)
        {
            return Invoke("AddOrReplaceManualMergeItem", Serialize(item));
        }

        public string AddOrReplaceBdfMasterItem(KeplerMasterFrameItem item)
        {
            return Invoke("AddOrReplaceBdfMasterItem", Serialize(item));
        }

        public KeplerBdfMasterCollectResult CollectBdfMasterFrames(KeplerBdfMasterCollectRequest request, bool store)
        {
            // This works like CollectMergeCalibrationFrames: store selects the action name, and a
            // null request becomes a default request.
            return Deserialize<KeplerBdfMasterCollectResult>(Invoke(
                store ? "CollectAndStoreBdfMasterFrames" : "CollectBdfMasterFrames",
                Serialize(request ?? new KeplerBdfMasterCollectRequest())));
        }

        public bool RemoveBdfMasterItem(double temperature, int modeIndex, int lowGainIndex, int highGainIndex, int binning, BiasDarkFlatType biasDarkFlat)
        {
            // The result is true only when the response parses as a boolean and that boolean is
            // true; empty or unparseable text counts as not removed.
            return bool.TryParse(Invoke("RemoveBdfMasterItem", FormatBdfQuery(temperature, modeIndex, lowGainIndex, highGainIndex, binning, biasDarkFlat)), out bool removed) && removed;
        }

        public KeplerMasterFrameItem FindBdfMasterItem(double temperature, int modeIndex, int lowGainIndex, int highGainIndex, int binning, BiasDarkFlatType biasDarkFlat)
        {
            // The key is built by FormatBdfQuery, the same one RemoveBdfMasterItem uses, so both
            // address an item by identical text.
            string response = Invoke("FindBdfMasterItem", FormatBdfQuery(temperature, modeIndex, lowGainIndex, highGainIndex, binning, biasDarkFlat));
            // A blank response means no match and gives null without attempting to deserialize.
            return string.IsNullOrWhiteSpace(response) ? null : Deserialize<KeplerMasterFrameItem>(response);
        }

        public string GetBdfMasterSummary()
        {
            return Invoke("GetBdfMasterSummary");
        }

        public string ValidateBdfMasterFiles()
        {
            return Invoke("ValidateBdfMasterFiles");
        }

        public string SetMergeCalcRoi(uint x, uint y, uint width, uint height)
        {
            // Fields are sent in x, y, width, height order; for example, 10, 20, 640, 480 becomes
            // 10;20;640;480.
            return Invoke("SetMergeCalcROI", string.Join(";", new[]
            {
                x.ToString(CultureInfo.InvariantCulture),
                y.ToString(CultureInfo.InvariantCulture),
                width.ToString(CultureInfo.InvariantCulture),
                height.ToString(CultureInfo.InvariantCulture)
            }));
        }

        public string SetShutterOpen(bool open)
        {
            // bool.ToString sends True or False, the same form used by every boolean setter below.
            return Invoke("SetShutterOpen", open.ToString(CultureInfo.InvariantCulture));
        }

        public string SetRootFolder(string folder)
        {
            return Invoke("SetRootFolder", folder);
        }

        public string SetFileNameBase(string fileName)
        {
            return Invoke("SetFileNameBase", fileName);
        }

        public string SetIsSaveAsBin(bool enabled)
        {
            return Invoke("SetIsSaveAsBin", enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveAsRaw(bool enabled)
        {
            return Invoke("SetIsSaveAsRaw", enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveAsFits(bool enabled)
        {
            return Invoke("SetIsSaveAsFits", enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetIsSaveFitsAsFloat(bool enabled)
        {
            return Invoke("SetIsSaveFitsAsFloat", enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetModeIndex(int modeIndex)
        {
            return Invoke("SetModeIndex", modeIndex.ToString(CultureInfo.InvariantCulture));
        }

        public string SetGainIndex(GainTable table, int gainIndex)
        {
            // The table goes out as its enum member name, while the index is numeric; for index 3
            // this is the table name followed by ;3.
            return Invoke("SetGainIndex", $"{table};{gainIndex.ToString(CultureInfo.InvariantCulture)}");
        }

        public string SetBlackValue(uint value, FPROBLACKADJUSTCHAN channel, bool isLevel)
        {
            // Sends value;channel name;True or False, so the channel is again identified by its
            // enum name.
            return Invoke("SetBlackValue", $"{value.ToString(CultureInfo.InvariantCulture)};{channel};{isLevel.ToString(CultureInfo.InvariantCulture)}");
        }

        public string SetBlackLevel(uint value, FPROBLACKADJUSTCHAN channel)
        {
            return Invoke("SetBlackLevel", $"{value.ToString(CultureInfo.InvariantCulture)};{channel}");
        }

        public string SetBlackSun(uint value, FPROBLACKADJUSTCHAN channel)
        {
            return Invoke("SetBlackSun", $"{value.ToString(CultureInfo.InvariantCulture)};{channel}");
        }

        public string SetPassChannel(FinalDataType channel)
        {
            // Unlike SetGainIndex and SetBlackValue, this casts the enum and sends its numeric
            // value rather than its name.
            return Invoke("SetPassChannel", ((int)channel).ToString(CultureInfo.InvariantCulture));
        }

        public string SetSaveChannel(FinalDataType channel, bool enabled)
        {
            // If the channel's numeric value is 2 and enabled is true, the payload is 2;True.
            return Invoke("SetSaveChannel", $"{((int)channel).ToString(CultureInfo.InvariantCulture)};{enabled.ToString(CultureInfo.InvariantCulture)}");
        }

        public string SaveChannel(FinalDataType channel, bool enabled)
        {
            // The payload is the same as SetSaveChannel's; only the action name differs.
            return Invoke("SaveChannel", $"{((int)channel).ToString(CultureInfo.InvariantCulture)};{enabled.ToString(CultureInfo.InvariantCulture)}");
        }

        public string SetFrameExposureDelay(double value)
        {
            // Invariant culture keeps '.' as the decimal separator, so 0.5 is sent as 0.5 whatever
            // the local culture is.
            return Invoke("SetFrameExposureDelay", value.ToString(CultureInfo.InvariantCulture));
        }

        public string SetDoIntegrateFrames(bool enabled)
        {
            return Invoke("SetDoIntegrateFrames", enabled.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFramesToIntegrate(int frames)
        {
            // The action name SetSumFramesCount differs from this method's name, so searches by
            // action name must use it.
            return Invoke("SetSumFramesCount", frames.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelName(string name)
        {
            return Invoke("SetFilterWheelName", name);
        }

        public string ConnectFilterWheel(bool connected)
        {
            return Invoke("ConnectFilterWheel", connected.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelAvailable(bool available)
        {
            return Invoke("SetFilterWheelAvailable", available.ToString(CultureInfo.InvariantCulture));
        }

        public string SetFilterWheelNames(params string[] names)
        {
            // A null array sends an empty string; names A and B are sent as A;B.
            return Invoke("SetFilterWheelNames", string.Join(";", names ?? Array.Empty<string>()));
        }

        public string GetFilterWheelNames()
        {
            return Invoke("GetFilterWheelNames");
        }

        public string SetFilterWheelPosition(int position)
        {
            // The action names here and in GetFilterWheelPosition use the Pos spelling, not
            // Position.
            return Invoke("SetFilterWheelPos", position.ToString(CultureInfo.InvariantCulture));
        }

        public string GetFilterWheelPosition()
        {
            return Invoke("GetFilterWheelPos");
        }

        /// <summary>
        /// GetRaw and SetRaw pass any action name through unchanged, for actions that have no typed
        /// wrapper.
        /// </summary>
        public string GetRaw(string actionName)
        {
            return Invoke(actionName);
        }

        public string SetRaw(string actionName, string actionParameters)
        {
            return Invoke(actionName, actionParameters);
        }

        private string Invoke(string actionName, string actionParameters = "")
        {
            // A null parameter string becomes empty, so the delegate never receives null
            // parameters; parameterless actions also send an empty string.
            return action(actionName, actionParameters ?? string.Empty);
        }

        private static string FormatBdfQuery(double temperature, int modeIndex, int lowGainIndex, int highGainIndex, int binning, BiasDarkFlatType biasDarkFlat)
        {
            // The order is fixed as temperature, mode, low gain, high gain, binning, type name;
            // for example, -10, 1, 0, 2, 1 becomes -10;1;0;2;1 followed by the type name.
            return string.Join(";", new[]
            {
                temperature.ToString(CultureInfo.InvariantCulture),
                modeIndex.ToString(CultureInfo.InvariantCulture),
                lowGainIndex.ToString(CultureInfo.InvariantCulture),
                highGainIndex.ToString(CultureInfo.InvariantCulture),
                binning.ToString(CultureInfo.InvariantCulture),
                biasDarkFlat.ToString()
            });
        }

        private static string Serialize(object value)
        {
            // Indented formatting affects only whitespace, so the JSON content is the same as with
            // compact output.
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        private static T Deserialize<T>(string json)
        {
            // Blank text returns default(T), which is null for reference types; malformed JSON
            // makes Newtonsoft throw rather than return null.
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
