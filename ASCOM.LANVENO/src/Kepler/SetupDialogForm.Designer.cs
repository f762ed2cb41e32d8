using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace ASCOM.LANVENO.Kepler
{
    public partial class SetupDialogForm
    {
        /// <summary>
        /// Creates the controls, lays them out in rows on the tab pages and wires the handlers that
        /// the code does not wire itself.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();

            // Around the tabs: the device, trace and version on top, the dialog buttons below.
            comboBoxDevices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
            lblNoDevices = new Label { Text = "No devices found", Visible = false };
            chkTrace = new CheckBox { Text = "Trace on" };
            strVersion = new Label();
            picASCOM = new PictureBox { Size = new Size(48, 56), Cursor = Cursors.Hand };
            btnOK = new Button { Text = "OK" };
            btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            button1 = new Button { Text = "Log folder" };
            button2 = new Button { Text = "Log file" };

            tabMain = new MyTabControl { Dock = DockStyle.Fill };
            tabPageCamera = new TabPage("Camera");
            tabPageSensor = new TabPage("Sensor");
            tabFrame = new TabPage("Frame");
            tabPageFile = new TabPage("File");
            tabPageMerge = new TabPage("Merge");
            tabPageMergeCalc = new TabPage("Merge calculation");
            tabPageMergeTest = new TabPage("Merge test");
            tabPageCalibrations = new TabPage("Calibrations");

            // Camera
            comboBoxModes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
            lblLowGain = new Label { Text = "Low gain" };
            comboBoxGainsLow = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            lblHighGain = new Label { Text = "High gain" };
            comboBoxGainsHigh = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            lblCameraWidth = new Label();
            lblCameraHeight = new Label();
            chkLED = new CheckBox { Text = "LED" };
            btnForceTraining = new Button { Text = "Force training" };
            groupBoxCamServer = new GroupBox { Text = "Camera server" };
            chkAutoStartCamServer = new CheckBox { Text = "Start with the camera" };
            cmdStartShutter = new Button { Text = "Start now" };

            // Sensor
            lblBlackLevel = new Label { Text = "Black level" };
            flowLayoutPanelBlackLevel = new FlowLayoutPanel();
            txtBoxBlackLevelLo = new TextBox();
            lblBlackLevelLo = new Label();
            txtBoxBlackLevelHi = new TextBox();
            lblBlackLevelHi = new Label();
            lblMinMaxBlackLevel = new Label();
            lblBlackSun = new Label { Text = "Black sun" };
            flowLayoutPanelBlackSun = new FlowLayoutPanel();
            txtBoxBlackSunLo = new TextBox();
            txtBoxBlackSunHi = new TextBox();
            lblMinMaxBlackSun = new Label();
            cmdReadDefaults = new Button { Text = "Read defaults" };

            // Frame
            radioPassLowChannelData = new RadioButton { Text = "Low gain (LDR)" };
            radioPassHighChannelData = new RadioButton { Text = "High gain (HDR)" };
            radioPassMergedData = new RadioButton { Text = "Merged" };
            chkScaleChannelX16 = new CheckBox { Text = "Scale x16" };
            chkFrameNumFrames = new CheckBox { Text = "Sum frames" };
            txtBoxFrameNumFrames = new TextBox();

            // File
            label19 = new Label { Text = "Folder" };
            txtFileSaveFolder = new TextBox { Width = 300 };
            btnBrowseForSaveFolder = new Button { Text = "..." };
            label21 = new Label { Text = "Name" };
            txtFileSaveName = new TextBox { Width = 200 };
            groupBox5 = new GroupBox { Text = "Formats" };
            chkBinFile = new CheckBox { Text = "BIN" };
            chkRawFile = new CheckBox { Text = "RAW" };
            chkFitsFile = new CheckBox { Text = "FITS" };
            chkSaveLDR = new CheckBox { Text = "Save LDR" };
            chkSaveHDR = new CheckBox { Text = "Save HDR" };
            chkSaveMerged = new CheckBox { Text = "Save merged" };

            // Merge
            radioUseCameraNvDataScales = new RadioButton { Text = "Camera NV data" };
            radioUseAscomCalibrationScales = new RadioButton { Text = "Calibration" };
            radioUseManualScales = new RadioButton { Text = "Manual" };
            label26 = new Label { Text = "Gain ratio" };
            txtMergeRatio = new TextBox();
            label28 = new Label { Text = "Offset" };
            txtMergeOffset = new TextBox();
            label29 = new Label { Text = "Threshold" };
            txtMergeThreshold = new TextBox();
            lblNoCalibration = new Label { Text = "No calibration" };

            // Merge calculation
            panel3 = new Panel();
            radMergeCalcUseDarkFrames = new RadioButton { Text = "Dark frames" };
            radMergeCalcUseFlatFrames = new RadioButton { Text = "Flat frames" };
            panel4 = new Panel();
            radLowGainPlot = new RadioButton { Text = "Plot low gain" };
            radHighGainPlot = new RadioButton { Text = "Plot high gain" };
            label30 = new Label { Text = "Exposure start, step (s)" };
            txtMergeCalcExposureStart = new TextBox();
            txtMergeCalcExposureStep = new TextBox();
            chkUseMergeCalcLED = new CheckBox { Text = "LED" };
            lblMergeCalcLedStart = new Label { Text = "LED start" };
            txtMergeCalcLedStart = new TextBox();
            lblMergeCalcLedStep = new Label { Text = "LED step" };
            txtMergeCalcLedStep = new TextBox();
            label31 = new Label { Text = "Frames" };
            txtMergeCalcNumOfFrames = new TextBox();
            chkUseMergeCalcROI = new CheckBox { Text = "ROI" };
            txtMergeCalcRoiX = new TextBox();
            txtMergeCalcRoiY = new TextBox();
            txtMergeCalcRoiW = new TextBox();
            txtMergeCalcRoiH = new TextBox();
            chkSaveCalibrationFrames = new CheckBox { Text = "Save frames" };
            chkStopOnFlatOverexposure = new CheckBox { Text = "Stop on overexposure" };
            btnMergeCalcCollectDarkFrames = new Button { Text = "Acquire frames" };
            btnMergeCalcCancelAcq = new Button { Text = "Stop" };
            btnMergeCalcCalibrate = new Button { Text = "Calculate" };
            progressBarCalculation = new ProgressBar();
            lblMergeCalcTemperature = new Label();
            lblCalibrationDate = new Label();
            chkListBoxLowData = new CheckedListBox();
            chkListBoxHighData = new CheckedListBox();
            chartMergeCalc = NewChart();
            lblMergeCalculationResults = new Label();

            // Merge test
            radioMergeTestLow = new RadioButton { Text = "Low gain" };
            radioMergeTestHigh = new RadioButton { Text = "High gain" };
            radioMergeTestMerged = new RadioButton { Text = "Merged" };
            label32 = new Label { Text = "Exposure start, step (s)" };
            txtMergeTestStartExp = new TextBox();
            txtMergeTestStepExp = new TextBox();
            chkUseMergeTestLed = new CheckBox { Text = "LED" };
            lblMergeTestLedStart = new Label { Text = "LED start" };
            txtMergeTestLedStart = new TextBox();
            lblMergeTestLedStep = new Label { Text = "LED step" };
            txtMergeTestLedStep = new TextBox();
            label33 = new Label { Text = "Frames" };
            txtMergeTestNumberOfFrames = new TextBox();
            chkUseMergeTestROI = new CheckBox { Text = "ROI" };
            txtMergeTestRoiX = new TextBox();
            txtMergeTestRoiY = new TextBox();
            txtMergeTestRoiW = new TextBox();
            txtMergeTestRoiH = new TextBox();
            btnAcquireMergeTestFrames = new Button { Text = "Acquire frames" };
            btnMergeTestStop = new Button { Text = "Stop" };
            btnMergeTestExportResults = new Button { Text = "Export" };
            progressMergeTest = new ProgressBar();
            chkListBoxMergeTestData = new CheckedListBox { Width = 300 };
            chartMergeTest = NewChart();
            lblMergeTestResults = new Label();

            // Calibrations
            txtCalibrationFolder = new TextBox { Width = 300 };
            btnBrowseCalibrationFolder = new Button { Text = "..." };
            txtCalibrateExposureTime = new TextBox();
            txtCalibrateNumBiasFrames = new TextBox();
            txtCalibrateNumDarkFrames = new TextBox();
            btnCalibrateCollectBiasFrames = new Button { Text = "Bias frames" };
            btnCalibrateCollectDarkFrames = new Button { Text = "Dark frames" };
            btnCalibrateStop = new Button { Text = "Stop" };
            progressBarCalibration = new ProgressBar();
            chkListBoxBiasAvg = new CheckedListBox();
            chkListBoxDarkAvg = new CheckedListBox();
            chkSubtractBiasDark = new CheckBox { Text = "Subtract bias and dark" };
            txtDarkPedestal = new TextBox();
            lblCalibrationResults = new Label();

            Place(tabPageCamera, DockStyle.Fill, new Control[] { comboBoxModes },
                new Control[] { lblLowGain, comboBoxGainsLow, lblHighGain, comboBoxGainsHigh },
                new Control[] { lblCameraWidth, lblCameraHeight }, new Control[] { chkLED, btnForceTraining },
                new Control[] { groupBoxCamServer });
            Place(groupBoxCamServer, DockStyle.None, new Control[] { chkAutoStartCamServer, cmdStartShutter });
            Place(tabPageSensor, DockStyle.Fill, new Control[] { lblBlackLevel, flowLayoutPanelBlackLevel, lblMinMaxBlackLevel },
                new Control[] { lblBlackSun, flowLayoutPanelBlackSun, lblMinMaxBlackSun }, new Control[] { cmdReadDefaults });
            flowLayoutPanelBlackLevel.AutoSize = flowLayoutPanelBlackSun.AutoSize = true;
            flowLayoutPanelBlackLevel.Controls.AddRange(new Control[] { txtBoxBlackLevelLo, lblBlackLevelLo, txtBoxBlackLevelHi, lblBlackLevelHi });
            flowLayoutPanelBlackSun.Controls.AddRange(new Control[] { txtBoxBlackSunLo, txtBoxBlackSunHi });
            Place(tabFrame, DockStyle.Fill, new Control[] { radioPassLowChannelData, radioPassHighChannelData, radioPassMergedData },
                new Control[] { chkScaleChannelX16 }, new Control[] { chkFrameNumFrames, txtBoxFrameNumFrames });
            Place(tabPageFile, DockStyle.Fill, new Control[] { label19, txtFileSaveFolder, btnBrowseForSaveFolder },
                new Control[] { label21, txtFileSaveName }, new Control[] { groupBox5 },
                new Control[] { chkSaveLDR, chkSaveHDR, chkSaveMerged });
            Place(groupBox5, DockStyle.None, new Control[] { chkBinFile, chkRawFile, chkFitsFile });
            Place(tabPageMerge, DockStyle.Fill, new Control[] { radioUseCameraNvDataScales, radioUseAscomCalibrationScales, radioUseManualScales },
                new Control[] { label26, txtMergeRatio, label28, txtMergeOffset }, new Control[] { label29, txtMergeThreshold },
                new Control[] { lblNoCalibration });
            Place(tabPageMergeCalc, DockStyle.Fill, new Control[] { panel3, panel4 },
                new Control[] { label30, txtMergeCalcExposureStart, txtMergeCalcExposureStep },
                new Control[] { chkUseMergeCalcLED, lblMergeCalcLedStart, txtMergeCalcLedStart, lblMergeCalcLedStep, txtMergeCalcLedStep },
                new Control[] { label31, txtMergeCalcNumOfFrames, chkSaveCalibrationFrames, chkStopOnFlatOverexposure },
                new Control[] { chkUseMergeCalcROI, txtMergeCalcRoiX, txtMergeCalcRoiY, txtMergeCalcRoiW, txtMergeCalcRoiH },
                new Control[] { btnMergeCalcCollectDarkFrames, btnMergeCalcCancelAcq, btnMergeCalcCalibrate, progressBarCalculation },
                new Control[] { lblMergeCalcTemperature, lblCalibrationDate },
                new Control[] { chkListBoxLowData, chkListBoxHighData, chartMergeCalc }, new Control[] { lblMergeCalculationResults });
            Place(panel3, DockStyle.None, new Control[] { radMergeCalcUseDarkFrames, radMergeCalcUseFlatFrames });
            Place(panel4, DockStyle.None, new Control[] { radLowGainPlot, radHighGainPlot });
            Place(tabPageMergeTest, DockStyle.Fill, new Control[] { radioMergeTestLow, radioMergeTestHigh, radioMergeTestMerged },
                new Control[] { label32, txtMergeTestStartExp, txtMergeTestStepExp },
                new Control[] { chkUseMergeTestLed, lblMergeTestLedStart, txtMergeTestLedStart, lblMergeTestLedStep, txtMergeTestLedStep },
                new Control[] { label33, txtMergeTestNumberOfFrames },
                new Control[] { chkUseMergeTestROI, txtMergeTestRoiX, txtMergeTestRoiY, txtMergeTestRoiW, txtMergeTestRoiH },
                new Control[] { btnAcquireMergeTestFrames, btnMergeTestStop, btnMergeTestExportResults, progressMergeTest },
                new Control[] { chkListBoxMergeTestData, chartMergeTest }, new Control[] { lblMergeTestResults });
            Place(tabPageCalibrations, DockStyle.Fill, new Control[] { txtCalibrationFolder, btnBrowseCalibrationFolder },
                new Control[] { txtCalibrateExposureTime, txtCalibrateNumBiasFrames, txtCalibrateNumDarkFrames },
                new Control[] { btnCalibrateCollectBiasFrames, btnCalibrateCollectDarkFrames, btnCalibrateStop, progressBarCalibration },
                new Control[] { chkListBoxBiasAvg, chkListBoxDarkAvg }, new Control[] { chkSubtractBiasDark, txtDarkPedestal },
                new Control[] { lblCalibrationResults });

            tabMain.TabPages.AddRange(new[] { tabPageCamera, tabPageSensor, tabFrame, tabPageFile, tabPageMerge, tabPageMergeCalc, tabPageMergeTest, tabPageCalibrations });
            // The tabs are added first, so they fill what the two docked rows leave.
            Controls.Add(tabMain);
            Place(this, DockStyle.Top, new Control[] { comboBoxDevices, lblNoDevices, chkTrace, strVersion, picASCOM });
            Place(this, DockStyle.Bottom, new Control[] { btnOK, btnCancel, button1, button2 });

            btnOK.Click += OnOk_Click;
            btnCancel.Click += CancelOnClick;
            picASCOM.Click += BrowseToAscom;
            button1.Click += OpenLogFolder_Click;
            button2.Click += OpenLogFile_Click;
            cmdStartShutter.Click += StartCamServer_Click;
            btnForceTraining.Click += ForceTraining_Click;
            cmdReadDefaults.Click += ReadDefaults_Click;
            txtBoxBlackLevelLo.Validating += TextBoxBlackLevel_Validating;
            txtBoxBlackLevelHi.Validating += TextBoxBlackLevel_Validating;
            txtBoxBlackSunLo.Validating += TextBoxBlackSun_Validating;
            txtBoxBlackSunHi.Validating += TextBoxBlackSun_Validating;
            btnBrowseForSaveFolder.Click += BrowseForSaveFolder_Click;
            btnMergeCalcCollectDarkFrames.Click += MergeCalcAcquireFrames_Click;
            btnMergeCalcCancelAcq.Click += OnCancelMergeCalcAcq_Click;
            btnMergeCalcCalibrate.Click += OnCalculateMergeCoefficients_Click;
            btnAcquireMergeTestFrames.Click += AcquireMergeTestFrames_Click;
            btnMergeTestStop.Click += MergeTestStop_Click;
            btnMergeTestExportResults.Click += MergeTestFramesExportResults_Click;
            btnBrowseCalibrationFolder.Click += BrowseCalibrationFolder_Click;
            btnCalibrateCollectBiasFrames.Click += CalibrateCollectBiasFrames_Click;
            btnCalibrateCollectDarkFrames.Click += CalibrateCollectDarkFrames_Click;
            btnCalibrateStop.Click += CalibrateStop_Click;

            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(760, 640);
            Text = "LANVENO Kepler Setup";
        }

        // Series 0 holds the measured points and series 1 the fitted line.
        private static Chart NewChart()
        {
            var chart = new Chart { Size = new Size(420, 300) };
            chart.ChartAreas.Add(new ChartArea());
            chart.Series.Add(new Series { ChartType = SeriesChartType.Point });
            chart.Series.Add(new Series { ChartType = SeriesChartType.Line });
            return chart;
        }

        // Lays the controls out on parent, one row each, on a flow panel docked as given; an
        // undocked one sits in the parent's display area, which grows to hold it.
        private static void Place(Control parent, DockStyle dock, params Control[][] rows)
        {
            var panel = new FlowLayoutPanel { Dock = dock, AutoSize = true, AutoScroll = dock == DockStyle.Fill, Location = parent.DisplayRectangle.Location };
            foreach (var row in rows)
            {
                foreach (var control in row)
                    control.AutoSize |= control is ButtonBase || control is Label || control is GroupBox || control is Panel;
                panel.Controls.AddRange(row);
                panel.SetFlowBreak(row[row.Length - 1], true);
            }

            parent.Controls.Add(panel);
        }
    }
}
