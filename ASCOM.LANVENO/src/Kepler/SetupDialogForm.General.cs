/*
 * Loads the list of attached devices, connects the chosen camera and fills the setup form from its
 * settings, then writes the form's values back to the camera when OK is pressed. InitDevices fills
 * the device list and picks SelectedDevice. ChangeDevice connects the camera on a background task
 * if it is not yet connected, then runs GetCameraSettings, SetUiControls and SetUiState on the UI
 * thread; SetUiState calls InitUi. When the camera reports IsCobalt, the gain, black level, black
 * sun, channel and merge controls are hidden and skipped both on load and on OK. GetMergeScales
 * chooses the merge ratio and offset from the camera's NV data, from stored calibration entries,
 * or from manual entries, depending on the selected MergeCoefficientsType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM.LANVENO.Kepler.UI;
using LANVENO.Server.Contracts;
using static ASCOM.LANVENO.Prelude;

namespace ASCOM.LANVENO.Kepler
{
    public partial class SetupDialogForm : Form, INotifyPropertyChanged
    {
        /// <summary>
        /// Device type codes compared with the camera's DeviceType cast to int.
        /// NoBlackSunDeviceType hides the black sun controls and skips writing black sun on OK.
        /// SingleLevelDeviceType makes OK write the low value to both the low and high camera
        /// settings.
        /// </summary>
        private const int NoBlackSunDeviceType = 16801888;
        private const int SingleLevelDeviceType = 16778240;

        /// <summary>
        /// Returns false when no devices are found, when the saved name and serial match no listed
        /// device, or on any exception. Otherwise it returns true, including when the camera's
        /// stored Device is not in the list; SelectedDevice is then left as it was. Controls are
        /// locked at the start, and only OK and Cancel are re-enabled here, on the empty path.
        /// </summary>
        private bool InitDevices()
        {
            try
            {
                this.SetUiControls(false);
                this.lblNoDevices.Visible = false;
                // Both lists are cleared so that repeated calls do not pile up entries. AddRange
                // also clears by default.
                this.Devices.Clear();
                this.Modes.Clear();
                AddRange(this.Devices, LanvenoDevices.DevicesInfo);
                this.comboBoxDevices.DataSource = this.Devices;
                if (this.Devices.Count <= 0)
                {
                    this.btnOK.Enabled = true;
                    this.btnCancel.Enabled = true;
                    this.lblNoDevices.Visible = true;
                    this.LogMessage("No LANVENO devices found...");
                    return false;
                }
                foreach (var device in LanvenoDevices.DevicesInfo)
                {
                    this.LogMessage($"Camera device = '{device}'");
                }

                // When the camera has no stored device, the device is matched by the saved
                // friendly name and serial number instead.
                if (this.CurrentCamera.Device == null)
                {
                    this.LogMessage("CurrentCamera Device is NULL - setting up");
                    if (string.IsNullOrWhiteSpace(this.CurrentCamera.DeviceName) || string.IsNullOrWhiteSpace(this.CurrentCamera.DeviceSerialNo))
                    {
                        this.LogMessage("CurrentCamera DeviceName or DeviceSerialNo is empty, selecting first available");
                        // The list is known to be non-empty here, so the first device is taken.
                        this.SelectedDevice = this.Devices.FirstOrDefault();
                        return true;
                    }
                    // Both name and serial must match. Device is a nullable, so the info type is a
                    // value type, and a failed search returns its default value.
                    var deviceInfo = this.Devices.FirstOrDefault(x => x.cFriendlyName == this.CurrentCamera.DeviceName && x.cSerialNo == this.CurrentCamera.DeviceSerialNo);
                    this.SelectedDevice = deviceInfo;
                    // A default (all-field-default) struct marks "not found", so a match is
                    // reported only when the result differs from it.
                    if (!default(ElvoLor.FPRODEVICEINFO).Equals(deviceInfo))
                    {
                        this.LogMessage("Selected device = " + deviceInfo.cFriendlyName);
                        return true;
                    }
                    this.LogMessage("Selected device = null...exiting");
                    return false;
                }

                // If the stored device is no longer attached, SelectedDevice is not changed and
                // the method still returns true.
                if (this.Devices.Contains(this.CurrentCamera.Device.Value))
                {
                    this.SelectedDevice = this.CurrentCamera.Device.Value;
                    this.LogMessage($"Selected device = " + this.SelectedDevice.cFriendlyName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                this.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the camera's settings into the form's properties and controls. Each non-IsCobalt
        /// block also hides or fills the matching controls. Exceptions are only logged, so a throw
        /// partway through leaves the later settings unloaded.
        /// </summary>
        private void InitUi()
        {
            try
            {


                var isDc230 = this.CurrentCamera.IsCobalt;
                if (!isDc230)
                {
                    // levels 
                    this.BlackLevelLo = this.CurrentCamera.BlackLevelLo;
                    this.BlackLevelHi = this.CurrentCamera.BlackLevelHi;
                    this.BlackSunLo = this.CurrentCamera.BlackSunLo;
                    this.BlackSunHi = this.CurrentCamera.BlackSunHi;
                    this.LogMessage($"BlackLevel (low/high) = {this.BlackLevelLo}/{this.BlackLevelHi}");
                    this.LogMessage($"BlackSun (low/high)= {this.BlackSunLo}/{this.BlackSunHi}");

                    // Range labels show the camera's upper limits. The Validating handlers and OK
                    // check against the same maxima.
                    this.lblMinMaxBlackLevel.Text = $"Range: 0-{this.CurrentCamera.MaxBlackLevel}";
                    this.lblMinMaxBlackSun.Text = $"Range: 0-{this.CurrentCamera.MaxBlackSun}";
                }

                if (isDc230)
                {
                    this.groupBoxCamServer.Visible = false;
                    this.lblLowGain.Visible = false;
                    this.lblHighGain.Visible = false;
                    this.lblBlackLevel.Visible = false;
                    this.lblBlackSun.Visible = false;
                    this.comboBoxGainsLow.Visible = false;
                    this.comboBoxGainsHigh.Visible = false;
                    this.flowLayoutPanelBlackLevel.Visible = false;
                    this.flowLayoutPanelBlackSun.Visible = false;
                    this.chkSaveLDR.Visible = false;
                    this.chkSaveHDR.Visible = false;
                    this.chkSaveMerged.Visible = false;
                    this.tabMain.TabPages.Remove(this.tabFrame);
                    this.tabMain.TabPages.Remove(this.tabPageMerge);
                    this.tabMain.TabPages.Remove(this.tabPageMergeCalc);
                    this.tabMain.TabPages.Remove(this.tabPageCalibrations);
                    this.tabMain.TabPages.Remove(this.tabPageMergeTest);
                }
                else if (NoBlackSunDeviceType == (int)this.CurrentCamera.DeviceType) // manual says only works with single-channel - but blacksun is usable
                {
                    this.lblBlackSun.Visible = false;
                    this.flowLayoutPanelBlackSun.Visible = false;
                }

                // camera server
                if (!isDc230)
                {
                    this.AutoStartCamServer = this.CurrentCamera.StartCamServerOnCameraConnected;
                    this.LogMessage($"StartCamServerOnCameraConnected = {this.AutoStartCamServer}");
                }

                // radio buttons
                if (LanvenoDevices.DevicesInfo == null)
                {
                    this.LogMessage("No devices found!");
                    return;
                }

                if (!isDc230)
                {
                    // An unrecognised channel value throws; the catch below logs it, and every
                    // setting after this point is left unloaded.
                    switch (this.CurrentCamera.FramePassChannel)
                    {
                        case FinalDataType.LDR:
                            this.radioPassLowChannelData.Checked = true;
                            break;
                        case FinalDataType.HDR:
                            this.radioPassHighChannelData.Checked = true;
                            break;
                        case FinalDataType.Merged:
                            this.radioPassMergedData.Checked = true;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    this.ScaleChannelX16 = this.CurrentCamera.ScaleX16;
                    this.UseNFrames = this.CurrentCamera.DoIntegrateFrames;
                    this.NumberOfFramesToAccumulate = this.CurrentCamera.FramesToIntegrate;
                }

                this.chkLED.Checked = this.CurrentCamera.EnableLED;
                this.LogMessage($"EnableLED = {this.CurrentCamera.EnableLED}");

                // file ops
                this.chkBinFile.Checked = this.CurrentCamera.IsSaveAsBin;
                this.chkRawFile.Checked = this.CurrentCamera.IsSaveAsRaw;
                this.chkFitsFile.Checked = this.CurrentCamera.IsSaveAsFits;

                // save channels
                if (!isDc230)
                {
                    this.chkSaveLDR.Checked = this.CurrentCamera.IsSaveLdr;
                    this.chkSaveHDR.Checked = this.CurrentCamera.IsSaveHdr;
                    this.chkSaveMerged.Checked = this.CurrentCamera.IsSaveMerged;
                }

                // save filename settings
                this.FileSaveFolder = this.CurrentCamera.FileSaveFolder;
                this.txtFileSaveName.Text = this.CurrentCamera.FileSaveName;

                // calibrations
                this.CalibrationFolder = this.CurrentCamera.CalibrationSaveFolder;

                if (!isDc230)
                {
                    // merge
                    this.MergeThreshold = this.CurrentCamera.MergeThreshold;
                    this.LogMessage($"MergeThreshold = {this.MergeThreshold}");

                    // refresh
                    this.lblNoCalibration.Visible = false;

                    // An unknown merge coefficient type throws the same way, so the merge tabs
                    // below are not initialised.
                    switch (this.CurrentCamera.MergeCoefficientsType)
                    {
                        case MergeCoefficientsType.UseNvData:
                            this.radioUseCameraNvDataScales.Checked = true;
                            break;
                        case MergeCoefficientsType.UseAscomCalibration:
                            this.radioUseAscomCalibrationScales.Checked = true;
                            break;
                        case MergeCoefficientsType.UseDialog:
                            this.radioUseManualScales.Checked = true;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // The merge calculation and merge test tabs are set up only after the merge
                    // radio button has been chosen.
                    this.InitializeMergeCalculateUi();
                    this.InitializeMergeTestUi();

                    // The calibrations tab is removed in this branch as well, so after InitUi it
                    // is absent whichever branch ran.
                    this.tabMain.TabPages.Remove(this.tabPageCalibrations);
                }
            }
            catch (Exception ex)
            {
                this.LogError(ex);
            }
        }

        /// <summary>
        /// Uses an exposure of 0, so for stored calibrations the offset comes from the intercepts
        /// only. For example, Scale 4 with a high intercept of 200 and a low intercept of 40 gives
        /// 200 - 4*40 = 40. The "0.####" format keeps at most four decimals: 1.23456 shows as
        /// 1.2346, and 2 shows as 2.
        /// </summary>
        private void UpdateMergeCoefficients()
        {
            // calculate merge coefficients and offset
            var mergeType = this.GetMergeCoefficientsType();
            var (ratio, offset, _, _, empty) = this.GetMergeScales(0, mergeType);
            // The label visibility follows the fifth tuple element, isMergeCalculated.
            this.lblNoCalibration.Visible = !empty;
            this.txtMergeRatio.Text = $"{ratio:0.####}";
            this.txtMergeOffset.Text = $"{offset:0.####}";
        }

        /// <summary>
        /// Checks the radio buttons in a fixed order. When none is checked, it falls back to NV
        /// data, which is the same as the first choice.
        /// </summary>
        private MergeCoefficientsType GetMergeCoefficientsType()
        {
            if (this.radioUseCameraNvDataScales.Checked)
            {
                return MergeCoefficientsType.UseNvData;
            }

            if (this.radioUseAscomCalibrationScales.Checked)
            {
                return MergeCoefficientsType.UseAscomCalibration;
            }

            if (this.radioUseManualScales.Checked)
            {
                return MergeCoefficientsType.UseDialog;
            }

            return MergeCoefficientsType.UseNvData;
        }

        /// <summary>
        /// Starts from ratio 1, offset 0, levels 0 and flag false, and returns these unchanged when
        /// no entry matches or the entry's Scale is 1 or less. Entries are looked up by CCD
        /// temperature, mode index and the low and high gain indices. The NV data path leaves both
        /// estimated levels at 0.
        /// </summary>
        public (double gainRatio, double gainOffset, double estLowLevel, double estHighLevel, bool isMergeCalculated) GetMergeScales(double exposureDurationSec, MergeCoefficientsType mergeType)
        {
            var gainRatio = 1D;
            var offset = 0D;
            double estLowLevel = 0;
            double estHighLevel = 0;
            var isMergeCalculated = false;

            // The temperature is read once and used by whichever lookup runs.
            var ccdTemp = this.CurrentCamera.CCDTemperature;
            switch (mergeType)
            {
                case MergeCoefficientsType.UseNvData:
                    (gainRatio, offset, isMergeCalculated) = this.CurrentCamera.GetNvGainOffset(this.LowGainIndex, this.HighGainIndex);
                    break;
                case MergeCoefficientsType.UseAscomCalibration:
                    var calcItem = Calibrations.Find(
                            this.CurrentCamera.Calibrations.MergeCalcItems,
                            ccdTemp,
                            this.ModeIndex,
                            this.LowGainIndex,
                            this.HighGainIndex);

                    // Index 0 of each line-dark pair multiplies the exposure and index 1 is added.
                    // For example, at t=10 with LineDarkLow [2,100] and LineDarkHigh [5,300], the
                    // estimates are 120 and 350; with Scale 4 the offset is 350 - 4*120 = -130.
                    if (calcItem != null && calcItem.Scale > 1)
                    {
                        var linedarkLow = calcItem.LineDarkLow;
                        var linedarkHigh = calcItem.LineDarkHigh;

                        estLowLevel = linedarkLow[0] * exposureDurationSec + linedarkLow[1];
                        estHighLevel = linedarkHigh[0] * exposureDurationSec + linedarkHigh[1];

                        gainRatio = calcItem.Scale;

                        // do not take black sun into account
                        offset = estHighLevel - calcItem.Scale * estLowLevel;
                        isMergeCalculated = true;
                    }

                    break;
                case MergeCoefficientsType.UseDialog:
                    var manualItem = Calibrations.Find(
                            this.CurrentCamera.Calibrations.ManualMergeItems,
                            ccdTemp,
                            this.ModeIndex,
                            this.LowGainIndex,
                            this.HighGainIndex);
                    // Manual entries store the scale and offset directly. An entry with Scale 1 or
                    // less is ignored, so the defaults 1 and 0 are returned.
                    if (manualItem != null && manualItem.Scale > 1)
                    {
                        var calcGainRatio = manualItem.Scale;
                        var calcOffset = manualItem.Offset;
                        isMergeCalculated = true;
                        offset = calcOffset;
                        gainRatio = calcGainRatio;
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return (gainRatio, offset, estLowLevel, estHighLevel, isMergeCalculated);
        }

        /// <summary>
        /// Builds LibVersion as "v. &lt;library version&gt; - (&lt;assembly version&gt;)". A
        /// nonzero return from GetLibVersion replaces the library part with "unknown".
        /// </summary>
        private void GeneralDialogInfo()
        {
            this.EnableTrace = this.CurrentCamera.IsLogEnabled;

            // version
            var assemblyVersion = this.GetType().Assembly.GetName().Version;

            var ret = ElvoLor.WrapperPro.GetLibVersion(out var libVersion);
            this.LibVersion = ret == 0 ? libVersion : "unknown";
            this.LibVersion = $"v. {this.LibVersion} - ({assemblyVersion})";
            this.LogMessage(this.LibVersion);
        }

        /// <summary>
        /// Writes the form's values back to CurrentCamera in groups. Each group is passed to its
        /// own Try call, labelled with the handler name and the group name. The order is logging,
        /// device, mode, then (when not IsCobalt) gains, pass channel, merge type, black level and
        /// black sun, then files, LED, merge threshold and merge calc data. The handler does not
        /// close the form itself.
        /// </summary>
        private void OnOk_Click(object sender, EventArgs e)
        {
            this.LogMessage("OK button clicked");
            var isDc230 = this.CurrentCamera.IsCobalt;

            Try(() =>
              {
                  this.CurrentCamera.IsLogEnabled = this.EnableTrace;
                  this.CurrentCamera.StartCamServerOnCameraConnected = this.AutoStartCamServer;
              }, "OnOk_Click", "Log Enable");

            Try(() =>
              {
                  // When no device is selected, SelectedDevice equals the default value and the
                  // camera's Device is left unchanged.
                  if (default(ElvoLor.FPRODEVICEINFO).Equals(this.SelectedDevice))
                  {
                      return;
                  }

                  this.LogMessage("Current device = '" + this.SelectedDevice.cFriendlyName + "'");
                  this.CurrentCamera.Device = this.SelectedDevice;
              }, "OnOk_Click", "Set Device");

            Try(() =>
              {
                  this.CurrentCamera.ModeIndex = this.ModeIndex;
                  // Mode may be null, in which case an empty name is logged.
                  var modeName = this.CurrentCamera.Mode != null ? this.CurrentCamera.Mode.Name : string.Empty;

                  this.LogMessage($"Current mode index = {this.ModeIndex}, mode = '{modeName}'");
              }, "OnOk_Click", "Set Mode");

            if (!isDc230)
            {
                Try(() =>
                  {
                      // A negative index is not written, so the camera keeps its previous gain
                      // index; the log still shows the negative value.
                      if (this.LowGainIndex >= 0)
                      {
                          this.CurrentCamera.LdrGainIndex = this.LowGainIndex;
                      }

                      if (this.HighGainIndex >= 0)
                      {
                          this.CurrentCamera.HdrGainIndex = this.HighGainIndex;
                      }

                      this.LogMessage($"Current LDR index = {this.LowGainIndex}");
                      this.LogMessage($"Current HDR index = {this.HighGainIndex}");
                  }, "OnOk_Click", "Set Gain");

                Try(() =>
                  {
                      // Frame form showing
                      if (this.radioPassLowChannelData.Checked)
                      {
                          this.CurrentCamera.FramePassChannel = FinalDataType.LDR;
                      }
                      else if (this.radioPassHighChannelData.Checked)
                      {
                          this.CurrentCamera.FramePassChannel = FinalDataType.HDR;
                      }
                      else if (this.radioPassMergedData.Checked)
                      {
                          this.CurrentCamera.FramePassChannel = FinalDataType.Merged;
                      }

                      this.CurrentCamera.ScaleX16 = this.ScaleChannelX16;

                      this.LogMessage($"Current channel pass mode = {this.CurrentCamera.FramePassChannel}");

                      // integration 
                      this.CurrentCamera.DoIntegrateFrames = this.UseNFrames;
                      this.CurrentCamera.FramesToIntegrate = this.NumberOfFramesToAccumulate;
                  }, "OnOk_Click", "Pass channel mode");

                Try(() =>
                  {
                      // merge coefficients setting
                      if (this.radioUseCameraNvDataScales.Checked)
                      {
                          this.CurrentCamera.MergeCoefficientsType = MergeCoefficientsType.UseNvData;
                      }
                      else if (this.radioUseAscomCalibrationScales.Checked)
                      {
                          this.CurrentCamera.MergeCoefficientsType = MergeCoefficientsType.UseAscomCalibration;
                      }
                      else if (this.radioUseManualScales.Checked)
                      {
                          this.CurrentCamera.MergeCoefficientsType = MergeCoefficientsType.UseDialog;

                          // The merge type is already set to UseDialog before parsing. If the
                          // ratio or offset text fails to parse, the previous manual ratio and
                          // offset stay and no calibration item is stored.
                          var (gainRatio, offset, isRatioParsed) = this.GetManualMergeCoefficients();
                          if (!isRatioParsed)
                          {
                              return;
                          }

                          this.CurrentCamera.ManualMergeGainRatio = gainRatio;
                          this.CurrentCamera.ManualMergeOffset = offset;

                          // adding or updating manual calibration data, only when it comes from dialog
                          var manualItem = new ManualMergeCalcItem()
                          {
                              Temperature = this.CurrentCamera.CCDTemperature,
                              Scale = gainRatio, Offset = offset,
                              ModeIndex = this.CurrentCamera.ModeIndex,
                              LowGainIndex = this.CurrentCamera.LdrGainIndex, HighGainIndex = this.CurrentCamera.HdrGainIndex
                          };
                          Calibrations.AddOrReplace(this.CurrentCamera.Calibrations.ManualMergeItems, manualItem);
                      }
                  }, "OnOk_Click", "Calibrations");

                Try(() =>
                  {
                      // black level
                      if (this.BlackLevelLo > this.CurrentCamera.MaxBlackLevel)
                      {
                          MessageBox.Show($"Black Level (low) is not in a valid range [0-{this.CurrentCamera.MaxBlackLevel}]!", "ERROR", MessageBoxButtons.OK);
                      }
                      else
                      {
                          this.CurrentCamera.BlackLevelLo = this.BlackLevelLo;
                      }

                      if (this.BlackLevelHi > this.CurrentCamera.MaxBlackLevel)
                      {
                          MessageBox.Show($"Black Level (high) is not in a valid range [0-{this.CurrentCamera.MaxBlackLevel}]!", "ERROR", MessageBoxButtons.OK);
                      }
                      else
                      {
                          // for dc181 only set one channel for black level
                          if ((int)this.CurrentCamera.DeviceType == SingleLevelDeviceType)
                          {
                              this.CurrentCamera.BlackLevelHi = this.BlackLevelLo;
                          }
                          else
                          {
                              this.CurrentCamera.BlackLevelHi = this.BlackLevelHi;
                          }
                      }
                  }, "OnOk_Click", "Black Level");

                // only for dual chan
                if (NoBlackSunDeviceType != (int)this.CurrentCamera.DeviceType)
                {
                    Try(() =>
                      {
                          // black sun level
                          if (this.BlackSunLo > this.CurrentCamera.MaxBlackSun)
                          {
                              MessageBox.Show($"Black Sun (low) is not in a valid range [0-{this.CurrentCamera.MaxBlackSun}]!", "ERROR", MessageBoxButtons.OK);
                          }
                          else
                          {
                              this.CurrentCamera.BlackSunLo = this.BlackSunLo;
                          }

                          if (this.BlackSunHi > this.CurrentCamera.MaxBlackSun)
                          {
                              MessageBox.Show($"Black Sun (high) is not in a valid range [0-{this.CurrentCamera.MaxBlackSun}]!", "ERROR", MessageBoxButtons.OK);
                          }
                          else
                          {
                              // for dc181 only set one channel, dc230 - can't be here
                              if ((int)this.CurrentCamera.DeviceType == SingleLevelDeviceType)
                              {
                                  // Same single-channel rule as the black level: the low black sun
                                  // value is copied to the high setting.
                                  this.CurrentCamera.BlackSunHi = this.BlackSunLo;
                              }
                              else
                              {
                                  this.CurrentCamera.BlackSunHi = this.BlackSunHi;
                              }
                          }
                      }, "OnOk_Click", "Black Sun");
                }
            }

            // File format flags, folders and the file name are written for every camera. The
            // LDR/HDR/merged save flags are written only when IsCobalt is false.
            Try(() =>
              {
                  this.CurrentCamera.IsSaveAsBin = this.chkBinFile.Checked;
                  this.CurrentCamera.IsSaveAsRaw = this.chkRawFile.Checked;
                  this.CurrentCamera.IsSaveAsFits = this.chkFitsFile.Checked;

                  if (!isDc230)
                  {
                      this.CurrentCamera.IsSaveLdr = this.chkSaveLDR.Checked;
                      this.CurrentCamera.IsSaveHdr = this.chkSaveHDR.Checked;
                      this.CurrentCamera.IsSaveMerged = this.chkSaveMerged.Checked;
                  }

                  this.CurrentCamera.FileSaveFolder = this.FileSaveFolder;
                  this.CurrentCamera.FileSaveName = this.txtFileSaveName.Text;

                  this.CurrentCamera.CalibrationSaveFolder = this.CalibrationFolder;
              }, "OnOk_Click", "File Operations");

            // enable led
            Try(() => { this.CurrentCamera.EnableLED = this.chkLED.Checked; }, "OnOk_Click", "LED Enable");

            if (!isDc230)
            {
                // merge threshold
                Try(() =>
                  {
                      var newMergeThreshold = this.MergeThreshold;
                      // A threshold above MaxMergeThreshold shows an error and returns, so the
                      // camera keeps its previous threshold.
                      if (newMergeThreshold > this.CurrentCamera.MaxMergeThreshold)
                      {
                          MessageBox.Show($"Merge Threshold is not in a valid range [0-{this.CurrentCamera.MaxMergeThreshold}]!", "ERROR", MessageBoxButtons.OK);
                          return;
                      }

                      this.CurrentCamera.MergeThreshold = newMergeThreshold;
                  }, "OnOk_Click", "Merge Threshold");

                // This call is not wrapped in Try, unlike the groups above.
                this.GetMergeCalcDataFromDialog();
            }
        }

        /// <summary>
        /// Uses &amp; rather than &amp;&amp;, so both TryParse calls and the sign test always run.
        /// The result is true only when the ratio parses and is above 0 and the offset also parses;
        /// otherwise (1, 0, false) is returned. For example, "2.5" with "abc" gives false. Parsing
        /// follows the current culture.
        /// </summary>
        private (double gainRatio, double offset, bool isRatioCorrect) GetManualMergeCoefficients()
        {
            if (double.TryParse(this.txtMergeRatio.Text, out var gainRatio) &
                gainRatio > 0 &
                double.TryParse(this.txtMergeOffset.Text, out var offset))
            {
                return (gainRatio, offset, true);
            }

            return (1d, 0d, false);
        }

        private void CancelOnClick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Opens the standards site through the shell. A Win32Exception is shown only when its
        /// ErrorCode equals the one checked value; other Win32Exceptions are dropped silently, and
        /// every other exception's message is shown.
        /// </summary>
        private void BrowseToAscom(object sender, EventArgs e)
        {
            try
            {
                Process.Start("http://ascom-standards.org/");
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                if (noBrowser.ErrorCode == -2147467259)
                {
                    MessageBox.Show(noBrowser.Message);
                }
            }
            catch (Exception other)
            {
                MessageBox.Show(other.Message);
            }
        }

        /// <summary>
        /// Logging helpers forward to the camera with the caller's member name filled in by the
        /// compiler. When CurrentCamera is null, the message is dropped.
        /// </summary>
        private void LogMessage(string message, [CallerMemberName] string funcName = "")
        {
            this.CurrentCamera?.LogMessage(message, funcName);
        }

        private void LogError(Exception ex, [CallerMemberName] string funcName = "")
        {
            this.CurrentCamera?.LogError(ex, funcName);
        }

        private void LogError(string message, Exception ex, [CallerMemberName] string funcName = "")
        {
            this.CurrentCamera?.LogError(message, ex, funcName);
        }

        /// <summary>
        /// Creates a Camera if none exists. If the camera is not connected, it assigns the selected
        /// device and connects on a background task. An already connected camera keeps its device,
        /// and the settings are reloaded synchronously. _closeCamera becomes true only when this
        /// method's task connects successfully.
        /// </summary>
        private void ChangeDevice()
        {
            Task task = null;
            this._closeCamera = false;

            try
            {
                var device = this.SelectedDevice;
                this.LogMessage("DeviceInfo: '" + device.cFriendlyName + "', '" + device.cSerialNo + "'");

                if (this.CurrentCamera == null)
                {
                    this.LogMessage("CurrentCamera is null...");
                    this.CurrentCamera = new Camera();
                }

                if (!this.CurrentCamera.Connected)
                {
                    // connect to camera in camview mode
                    this.LogMessage("Connecting current camera");
                    this.CurrentCamera.Device = device;

                    task = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // Connection errors are caught inside the task, so the task still
                            // completes normally and the continuations below run even when
                            // connecting failed.
                            this.CurrentCamera.Connected = true;
                            this._closeCamera = true;

                            this.LogMessage("Opened: '" + device.cFriendlyName + "'");
                        }
                        catch (Exception e)
                        {
                            this.CurrentCamera?.LogError("Initializing camera, " + device.cFriendlyName, e);
                        }
                    });
                }
            }
            catch (Exception ce)
            {
                MessageBox.Show(ce.Message);
                this.CurrentCamera.LogError("Initializing current camera, " + this.CurrentCamera?.Name, ce);
                return;
            }

            if (task == null)
            {
                this.GetCameraSettings();
                this.SetUiControls();
                this.SetUiState();
            }
            else
            {
                // Must be called on the UI thread. The continuations are scheduled on its
                // synchronization context because they touch controls. ContinueWith with no
                // options runs each step whatever the previous step's outcome.
                var context = TaskScheduler.FromCurrentSynchronizationContext();

                task.ContinueWith(t => this.GetCameraSettings(), context)
                    .ContinueWith(t => this.SetUiControls(), context)
                    .ContinueWith(t => this.SetUiState(), context);
            }
        }

        /// <summary>
        /// Sets the calibration and plot type defaults for non-IsCobalt cameras, then runs InitUi
        /// between the form bindings and the camera bindings.
        /// </summary>
        private void SetUiState()
        {
            if (!this.CurrentCamera.IsCobalt)
            {
                this.CalibrationDataType = CalibrationDataType.Dark;
                this.PlotDataType = FinalDataType.HDR;
            }

            this.SetDataBindings();
            this.InitUi();
            this.SetCameraDataBindings();
        }

        /// <summary>
        /// The default true unlocks the device combo, the tabs, the buttons, trace and the cam
        /// server group; InitDevices passes false to lock them while devices load.
        /// </summary>
        private void SetUiControls(bool enable = true)
        {
            this.comboBoxDevices.Enabled = enable;
            this.tabMain.Enabled = enable;
            this.btnOK.Enabled = enable;
            this.btnCancel.Enabled = enable;
            this.chkTrace.Enabled = enable;
            this.groupBoxCamServer.Enabled = enable;
        }

        /// <summary>
        /// Fills the mode and gain combo boxes and selects the camera's stored indices. An index
        /// outside a list's range throws, and the throw is logged, skipping the steps after it,
        /// such as LoadCalibrations.
        /// </summary>
        private void GetCameraSettings()
        {
            try
            {
                this.InitCapabilities();

                // modes
                this.InitModes();
                this.comboBoxModes.DataSource = this.Modes;
                // A ModeIndex of -1 is accepted and leaves no mode selected.
                this.comboBoxModes.SelectedIndex = this.CurrentCamera.ModeIndex;

                // gains/channels
                if (!this.CurrentCamera.IsCobalt)
                {
                    this.InitGainTables();
                    this.comboBoxGainsLow.DataSource = this.LowGainTable;
                    this.comboBoxGainsHigh.DataSource = this.HighGainTable;
                    this.comboBoxGainsLow.SelectedIndex = this.CurrentCamera.LdrGainIndex;
                    this.comboBoxGainsHigh.SelectedIndex = this.CurrentCamera.HdrGainIndex;
                    this.LoadCalibrations();
                }
            }
            catch (Exception ex)
            {
                this.CurrentCamera?.LogError("Initializing modes & gains", ex);
            }
        }

        /// <summary>
        /// Shows the sensor width and height in pixels as plain label text; a failure is both shown
        /// and logged.
        /// </summary>
        private void InitCapabilities()
        {
            try
            {
                // statics
                this.lblCameraWidth.Text = this.CurrentCamera.CameraXSize.ToString();
                this.lblCameraHeight.Text = this.CurrentCamera.CameraYSize.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("InitCapabilities() exception: '" + ex.Message + "'");
                this.LogError(ex);
            }
        }

        /// <summary>
        /// Clears the target first unless initialize is false, in which case the items are
        /// appended. A null items sequence throws from the foreach loop.
        /// </summary>
        private static void AddRange<T>(ICollection<T> list, IEnumerable<T> items, bool initialize = true)
        {
            if (initialize)
            {
                list.Clear();
            }

            foreach (var item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Assigns the _lowGainIndex and _highGainIndex fields directly rather than going through
        /// the LowGainIndex and HighGainIndex properties.
        /// </summary>
        private void InitGainTables()
        {
            AddRange(this.LowGainTable, this.CurrentCamera.LowGainTable);
            AddRange(this.HighGainTable, this.CurrentCamera.HighGainTable);
            this._lowGainIndex = this.CurrentCamera.LdrGainIndex;
            this._highGainIndex = this.CurrentCamera.HdrGainIndex;
        }

        private void InitModes()
        {
            // Starts at -1, so that if loading modes fails or yields none, the index stays -1
            // rather than pointing past the list.
            this._modeIndex = -1;

            Try(() =>
            {
                var modes = this.CurrentCamera.Modes.ToList();
                if (modes == null)
                {
                    this.LogMessage("No modes found");
                    return;
                }

                this.LogMessage("Current Modes table = " + string.Join(", ", modes.Select(x => x.ToString())));
                AddRange(this.Modes, modes);
            });

            // The camera's ModeIndex is used only when at least one mode was loaded; UpdateHdrFlag
            // then runs with the final index.
            this._modeIndex = this.Modes.Count > 0 ? this.CurrentCamera.ModeIndex : -1;
            this.UpdateHdrFlag();

            this.LogMessage($"Selected mode index = {this.ModeIndex}, '{this.CurrentCamera.Mode}'");
        }

        #region Cam server

        /// <summary>
        /// Passes true to CreateAndConnectToServer; the button has no further handling of its own.
        /// </summary>
        private void StartCamServer_Click(object sender, EventArgs e)
        {
            this.CurrentCamera.CreateAndConnectToServer(true);
        }

        #endregion

        #region UI validating

        /// <summary>
        /// Ignores senders that are not TextBoxes. Setting e.Cancel keeps focus in the box until
        /// the value is fixed. For example, "12.5" fails the integer check, and "-1" fails the
        /// range check.
        /// </summary>
        private void TextBoxBlackLevel_Validating(object sender, CancelEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            if (!int.TryParse(textBox.Text, out var val))
            {
                MessageBox.Show("Black Level is not an integer number!", "ERROR", MessageBoxButtons.OK);
                e.Cancel = true;
                return;
            }

            if (val < 0 || val > this.CurrentCamera.MaxBlackLevel)
            {
                MessageBox.Show($"Black Level is not in a valid range [0-{this.CurrentCamera.MaxBlackLevel}]!", "ERROR", MessageBoxButtons.OK);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Same rules as the black level handler, but checked against MaxBlackSun.
        /// </summary>
        private void TextBoxBlackSun_Validating(object sender, CancelEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            if (!int.TryParse(textBox.Text, out var val))
            {
                MessageBox.Show("Black Sun is not an integer number!", "ERROR", MessageBoxButtons.OK);
                e.Cancel = true;
                return;
            }

            if (val < 0 || val > this.CurrentCamera.MaxBlackSun)
            {
                MessageBox.Show($"Black Sun is not in a valid range [0-{this.CurrentCamera.MaxBlackSun}]!", "ERROR", MessageBoxButtons.OK);
                e.Cancel = true;
            }
        }

        #endregion

        #region UI operations

        /// <summary>
        /// The dialog opens at the current FileSaveFolder. Cancelling leaves the folder unchanged,
        /// and the using block disposes the dialog.
        /// </summary>
        private void BrowseForSaveFolder_Click(object sender, EventArgs e)
        {
            var dlgFolder = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = "Select a folder...",
                SelectedPath = this.FileSaveFolder
            };

            using (var fbd = dlgFolder)
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    this.FileSaveFolder = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Passes false, so no profile is written before or read after training. The completion
        /// message is marshalled to the UI thread through InvokeUi.
        /// </summary>
        private void ForceTraining_Click(object sender, EventArgs e)
        {
            this.InvokeOnCamera(
                () =>
                {
                    this.CurrentCamera.ForceTraining();
                }, () => this.InvokeUi(() => MessageBox.Show("Training is done!", "Information")), false);
        }

        /// <summary>
        /// Runs the action on a background task. When recoverProfile is true, it writes the profile
        /// before the action and reads it back afterwards. Exceptions from the action are caught
        /// and logged, so the continuation and finishAction always run. No scheduler is given to
        /// ContinueWith, so finishAction must marshal any UI work itself.
        /// </summary>
        private void InvokeOnCamera(Action action, Action finishAction, bool recoverProfile = true)
        {
            Task.Factory.StartNew(() =>
            {
                // backup profile save state
                if (recoverProfile)
                {
                    this.CurrentCamera.WriteProfile();
                }

                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    this.LogError(ex);
                }
            }).ContinueWith(t =>
            {
                if (recoverProfile)
                {
                    // restore profile save state
                    this.CurrentCamera.ReadProfile();
                }

                try
                {
                    finishAction.Invoke();
                }
                catch (Exception ex)
                {
                    this.LogError(ex);
                }
            });
        }

        /// <summary>
        /// Invoke is synchronous, so a background caller waits until the UI thread has run the
        /// action; on the UI thread the action runs directly.
        /// </summary>
        private void InvokeUi(Action action)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(action);
                return;
            }

            action.Invoke();
        }

        #endregion
    }
}
