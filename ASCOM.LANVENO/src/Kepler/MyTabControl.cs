using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ASCOM.LANVENO.Kepler
{

    /// <inheritdoc />
    /// <summary>
    /// This class declares a Tab Control that allows the tabs to be 
    /// programmatically enabled or disabled.
    /// To disable a tab:
    /// myTabControl1.EnableTabs(false);
    /// 
    /// To enable a tab:
    /// myTabControl1.EnableTabs(true);
    /// </summary>
    [ComVisible(false)]
    public class MyTabControl : TabControl
    {
        private bool _disabled;
        /// <summary>
        /// Keyboard shortcuts that would switch tabs: Ctrl+Tab, Ctrl+Shift+Tab, the arrow keys,
        /// Home and End. Tab is written here as LButton|Back.
        /// </summary>
        private readonly Keys[] _filteredKeys = new[]
        {
            Keys.LButton | Keys.Back | Keys.Control, Keys.LButton | Keys.Back | Keys.Shift | Keys.Control,
            Keys.Left, Keys.Right, Keys.Home, Keys.End
        };

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled, so the tab control never sees it while tabs
            // are disabled.
            if (_disabled && _filteredKeys.Contains(keyData))
            {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        public void EnableTabs(bool enable)
        {
            // SetStyle is skipped at design time so the designer surface keeps working normally.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // These control styles will make the .NET control ignore mouse events and thus make the tab 
                // control unable to process the event and switch to the other tab.
                SetStyle(ControlStyles.UserMouse, !enable);
            }
            // Set on every call, including at design time, so keyboard filtering still follows the
            // requested state.
            _disabled = !enable;
        }
    }
}
