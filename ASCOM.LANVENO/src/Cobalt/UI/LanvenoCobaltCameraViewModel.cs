/*
 * Backs the Cobalt camera settings window: it exposes a save folder whose changes notify through
 * the base class's SetProperty, and it loads its state from the camera when constructed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ascom = ASCOM.Utilities.Global;
using static LANVENO.Server.Contracts.SD;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Drawing.Imaging;

using ASCOM.LANVENO.Kepler;
using ASCOM.LANVENO.Kepler.LanvenoServer;

using Microsoft.WindowsAPICodePack.Dialogs;

using static ASCOM.LANVENO.Kepler.UI.Ext;

using Environment = System.Environment;

namespace ASCOM.LANVENO.Cobalt.UI {
    using R = Properties.Resources;

    internal class LanvenoCobaltCameraViewModel : Kepler.UI.LanvenoCameraViewModelBase<Camera> {

        private string _fileSaveFolder;
        public string FileSaveFolder {
            get => _fileSaveFolder;
            set => SetProperty(ref _fileSaveFolder, value);
        }

        public LanvenoCobaltCameraViewModel(Window view, Camera currentCamera)
            : base(view, currentCamera) {
            // Any exception that escapes the loading step is logged instead of thrown, so
            // construction still completes and the window can open.
            try {
                Prelude.Try(UpdateFromCamera);
            }
            catch (Exception ex) {
                LogError(ex);
            }
        }

        /// <summary>
        /// OK and Cancel add no work of their own here, and Dispose only writes a log line.
        /// </summary>
        protected override void OnOkCommand() { }
        protected override void OnCancelCommand() { }

        public override void Dispose() {
            LogMessage("Disposing...");
        }
    }
}
