using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using LANVENO.Server.Contracts.Communication.Scs.Communication.Messages;
using LANVENO.Server.Contracts.Communication.Scs.Server;
using Newtonsoft.Json;

namespace LANVENO.Server.Contracts
{
    public static class LanvenoServerConstants
    {
        /// <summary>
        /// Used as the named-pipe address by both AscomServiceHost and LanvenoCameraDuplexClient.
        /// Both sides must be built with the same value, or the client cannot reach the host.
        /// </summary>
        public const string GuidServer = "ASCOM_0E8AC2F0-B348-4A1D-B046-52C2EBA8685C";


        public const string GuidClient = "FLICAM_718F6DA8-6BE7-47B3-9F1B-4822F595BB39";

        /// <summary>
        /// These names are matched across processes, so server and drivers must use identical
        /// strings.
        /// </summary>
        public const string ServerStartedEventNameCamera = "LANVENOServerEventCamera";

        public const string ServerStartedEventNameFW = "LANVENOServerEventFW";

        public const string IpAddress = "127.0.0.1";
        public const int Port = 12345;
        public const int GrpcPort = 50051;

        /// <summary>
        /// Named pipe used by the server to driver profile broadcast channel.
        /// </summary>
        public const string ProfileSyncPipeName = "LANVENO_ProfileSync_0E8AC2F0";

        /// <summary>
        /// Event fired by server after profile value is changed by client.
        /// </summary>
        public const string ProfileChangedByServerEventName = "LANVENO_ProfileChangedByServer";

        /// <summary>
        /// Event signaled by driver when connected/initialized.
        /// </summary>
        public const string DriverConnectedEventName = "LANVENO_DriverConnected";

        /// <summary>
        /// Event signaled by driver when disconnected/stopped.
        /// </summary>
        public const string DriverDisconnectedEventName = "LANVENO_DriverDisconnected";

        /// <summary>
        /// Event fired by driver when profile values are changed.
        /// Server watches this to push changes to other drivers.
        /// </summary>
        public const string ProfileChangedByDriverEventName = "LANVENO_ProfileChangedByDriver";

        /// <summary>
        /// Event fired by server when after it starts and driver can connect.
        /// </summary>
        public const string ServerReadyEventName = "LANVENO_ServerReady";

        /// <summary>
        /// Event signaled when Filter Wheel driver is connected.
        /// </summary>
        public const string FwDriverConnectedEventName = "LANVENO_FWDriverConnected";

        /// <summary>
        /// Event signaled when Filter Wheel driver is disconnected.
        /// </summary>
        public const string FwDriverDisconnectedEventName = "LANVENO_FWDriverDisconnected";

        /// <summary>
        /// Event fired when Filter Wheel driverID is changed.
        /// </summary>
        public const string FwProfileChangedEventName = "LANVENO_FWProfileChanged";

        /// <summary>
        /// ProgID of the Kepler camera driver for profile persistence.
        /// </summary>
        public const string KeplerDriverId = "ASCOM.LANVENO.LocalServer.KeplerCamera";

        /// <summary>
        /// Legacy Kepler profile path.
        /// </summary>
        public const string LegacyKeplerDriverId = "ASCOM.LANVENO.Kepler.Camera";

        #region Property name defines

        /// <summary>
        /// Each value equals its member name through nameof, so a key matches the property name
        /// used in reflection lookups such as ExtractClientProperties and WriteProfileValue.
        /// Renaming a constant changes the string it carries.
        /// </summary>
        public const string AscomControlsShutter = nameof(AscomControlsShutter);
        public const string BlackSun = nameof(BlackSun);
        public const string BlackLevel = nameof(BlackLevel);
        public const string Initialize = nameof(Initialize);
        public const string EnableLED = nameof(EnableLED);
        public const string FileSaveName = nameof(FileSaveName);
        public const string FileSaveFolder = nameof(FileSaveFolder);
        public const string ForceTraining = nameof(ForceTraining);
        public const string FramePassChannel = nameof(FramePassChannel);
        public const string HdrGainIndex = nameof(HdrGainIndex);
        public const string IsSaveAsBin = nameof(IsSaveAsBin);
        public const string IsSaveAsRaw = nameof(IsSaveAsRaw);
        public const string IsSaveAsFits = nameof(IsSaveAsFits);
        public const string IsSaveLdr = nameof(IsSaveLdr);
        public const string IsSaveHdr = nameof(IsSaveHdr);
        public const string IsSaveMerged = nameof(IsSaveMerged);
        public const string IsLogEnabled = nameof(IsLogEnabled);
        public const string MergeThreshold = nameof(MergeThreshold);
        public const string ModeIndex = nameof(ModeIndex);
        public const string LdrGainIndex = nameof(LdrGainIndex);
        public const string SetCCDTemperature = nameof(SetCCDTemperature);
        public const string FrameExposureDelay = nameof(FrameExposureDelay);
        public const string ShutterOpen = nameof(ShutterOpen);

        public const string ScaleX16 = nameof(ScaleX16);
        public const string AsInt32 = nameof(AsInt32);
        public const string FilterWheelPosition = nameof(FilterWheelPosition);

        #endregion

        /// <summary>
        /// Creates a SCS server message for <paramref name="driverType"/> using json format
        /// </summary>
        /// <param name="driverType">Driver type, FW or Camera</param>
        /// <param name="message">Message to send</param>
        /// <param name="source">Sender driver instance</param>
        /// <returns>Text message instance</returns>
        public static ScsTextMessage PrepareMessage(AscomDriver driverType, string message, object source)
        {
            try
            {
                // Json.NET writes Driver with the public properties of its runtime type and, by
                // default, no type name. The receiver therefore gets a plain JSON object.
                return new ScsTextMessage(JsonConvert.SerializeObject(new LanvenoServerMessage
                {
                    AscomDriver = driverType,
                    Message = message,
                    Driver = source,
                }));
            }
            catch (Exception ex)
            {
                Trace.TraceError($"PrepareMessage exception '{ex.Message}'");
            }

            // Null is returned when serialization fails, so callers must check the result before
            // sending.
            return null;
        }

        private static void ApplyProperty<T>(object businessObject, PropertyInfo property,IDictionary<Type, PropertyInfo[]> propertiesCache, T source) where T : IBaseInterface
        {
            // Read-only target properties are skipped without any error.
            if (!property.CanWrite) return;

            try
            {
                var xtype = source.GetType();
                // The cache is keyed by the runtime type of source and is filled on first use. It
                // is shared by every command built in one ExtractClientProperties call.
                if (!propertiesCache.TryGetValue(xtype, out PropertyInfo[] orignalProperties))
                {
                    orignalProperties = source.GetType().GetProperties();

                    propertiesCache.Add(xtype, orignalProperties);
                }
                // The name comparison ignores case and uses the current culture.
                var originalProperty = orignalProperties.FirstOrDefault(f => string.Equals(f.Name, property.Name, StringComparison.CurrentCultureIgnoreCase));
                if (null == originalProperty) return;
                var value = originalProperty.GetValue(source, null);
                // Exceptions are swallowed so that one failing property leaves the other commands
                // working.
                property.SetValue(businessObject, value, null);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Extracts a list of T interface and puts extracted properties into the list of action to process
        /// </summary>
        /// <typeparam name="T">Interface type</typeparam>
        /// <param name="businessObject">Server instance</param>
        /// <param name="commandsDict">List of commands to update</param>
        /// <param name="propertiesCache">List of property info's</param>
        public static void ExtractClientProperties<T> (object businessObject, Dictionary<string, Action<IScsServerClient, T>> commandsDict, Dictionary<Type, PropertyInfo[]> propertiesCache)
			where T : IBaseInterface
        {
			// Non-public properties are included so that properties on businessObject that are not
			// public can still be targeted by name.
			var serverProps = businessObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
			var sourceProperties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
			// Property names on businessObject must be unique, or ToDictionary throws.
			var sourceDict = serverProps.ToDictionary(x => x.Name, x => x);
            foreach (var property in sourceProperties)
			{
                // Only properties of T whose names match a server property exactly get a command.
                // Add throws if a name is already registered, so each T must be extracted only
                // once per dictionary.
                if (sourceDict.TryGetValue(property.Name, out PropertyInfo serverProperty))
                    commandsDict.Add(property.Name,
                        (c, x) => ApplyProperty(businessObject, serverProperty, propertiesCache, x));
            }
        }

    }
}
