/*
 * Runs a supplied uninstall action on a worker thread behind a window that the user cannot close,
 * then closes the window itself when the action returns. Once the native window handle exists, a
 * Win32 message hook is attached. Until the _allowClosing flag is set, the hook swallows every
 * WM_CLOSE. When the window is shown, the hook also greys out the system menu's Close item.
 * Window_Initialized starts the work, and after it finishes it sets the flag before calling Close
 * so the hook lets that close through.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using TAInstaller.Util;

namespace TAInstaller.GUI
{
    public partial class UninstallDialog
    {
        private readonly Action _uninstallAction;
        /// <summary>
        /// Stays false for the whole uninstall, so every close request reaching the hook is
        /// discarded; it must be set before the dialog closes itself.
        /// </summary>
        private bool _allowClosing;

        #region Disable close button

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        const uint MF_BYCOMMAND = 0x00000000;
        const uint MF_GRAYED = 0x00000001;

        const uint SC_CLOSE = 0xF060;

        const int WM_SHOWWINDOW = 0x00000018;
        const int WM_CLOSE = 0x10;

        /// <summary>
        /// Setting handled to true marks the message as consumed, so default processing never runs
        /// and the window stays open.
        /// </summary>
        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_CLOSE:
                    if (!_allowClosing)
                        handled = true;
                    break;
                case WM_SHOWWINDOW:
                    var hMenu = GetSystemMenu(hwnd, false);
                    if (hMenu != IntPtr.Zero)
                    {
                        // Greying the Close item needs the native system menu, which is available
                        // once the window is being shown.
                        EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                    }

                    break;
            }

            return IntPtr.Zero;
        }

        #endregion

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                // The hook can only be attached after the HwndSource exists, which is why this
                // runs in SourceInitialized rather than in the constructor.
                source.AddHook(HwndSourceHook);
            }
        }

        public UninstallDialog(Action uninstallAction)
        {
            _uninstallAction = uninstallAction;
            InitializeComponent();
            Log.Info("Uninstall dialog window initialized");
        }

        private async void Window_Initialized(object sender, EventArgs e)
        {
            Log.Info("Starting the uninstall process");
            // The await resumes on the UI thread, so the flag and Close below run there after the
            // action has returned.
            await DoWorkAsync();
            Log.Info("Closing the uninstall UI");
            _allowClosing = true;
            Dispatcher.Invoke(Close);
        }

        private async Task DoWorkAsync()
        {
            // Task.Run moves the action off the UI thread so the window keeps rendering while it
            // runs.
            await Task.Run(() => { _uninstallAction.Invoke(); });
        }
    }
}
