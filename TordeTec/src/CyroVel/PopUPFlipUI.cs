/*
 * A fixed-size 370×440 window with no border, kept on top and pinned to the bottom-right corner of
 * the work area, that hosts FlipConsentUC. ShowPopup sets the logo and company name, shows the
 * window modally and returns ExitCode. ExitCode is set by the control's callbacks: 0 confirm, 1
 * reject or Snooze5, -1 to -4 snoozes, -4 close, and 2 expiry. CompanyName and JobExpiryDate
 * should be set before ShowPopup, because the control reads them while the window is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System;
using System.Threading;
using Microsoft.Win32;


namespace CyroVel
{
    public class PopUPFlipUI : Window
    {
        public PopUPFlipUI()
        {
            // Width and Height are set before Left and Top, which are derived from them. For a
            // work area ending at 1920×1040, Left = 1920−370 = 1550 and Top = 1040−440 = 600.
            this.Height = 440;
            this.Width = 370;
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            this.WindowStyle = System.Windows.WindowStyle.None;
            this.Topmost = true;
            System.Windows.Rect workingArea = System.Windows.SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            ucontrol = new FlipConsentUC();
            this.Content = ucontrol;
            
        }


        public int ShowPopup()
        {
            LogInfo("UICulture : " + System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
            if (ParseJobPayload())
            {
                // Keeps the window in the corner when the display changes while it is open. The
                // handler is removed after ShowDialog returns, so the static event does not keep
                // holding this window.
                SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
                this.ShowDialog();
                SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            }
            // Stays 0 if the window closes without any callback setting it.
            return ExitCode;
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            System.Windows.Rect workingArea = System.Windows.SystemParameters.WorkArea;
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;
        }

        /// <summary>
        /// Always returns true, so ShowPopup always shows the window. Loads the logo from an
        /// embedded pack resource and adds the company name to the control's message.
        /// </summary>
        private bool ParseJobPayload()
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri("/CyroVel;component/Images/HP_logo.png", UriKind.Relative);
            bmp.EndInit();
            ucontrol.Logo.Source = bmp;
            bmp.UriSource = null;
            ucontrol.SetCompany(CompanyName);
            return true;
        }

        /// <summary>
        /// Setting DialogResult ends the modal ShowDialog loop in ShowPopup.
        /// </summary>
        internal void OnClose()
        {
            this.DialogResult = true;
        }
        public int ExitCode
        {
            get;
            set;
        }

        public string CompanyName
        {
            get { return companyName; }
            set { companyName = value; }
        }

        public string JobExpiryDate
        {
            get { return jobExpiryDate; }
            set { jobExpiryDate = value; }
        }

        public string JobPayload
        {
            get;
            set;
        }

        internal void Snooze_Click(Object sender, RoutedEventArgs e)
        {

            // Maps the menu item's name to an exit code. An unrecognised name leaves ExitCode as
            // it was but still closes the window. Snooze5 reports 1, the same code as Reject.
            switch ((sender as MenuItem).Name)
            {
                case "Snooze1":
                    ExitCode = -1;
                    break;
                case "Snooze2":
                    ExitCode = -2;
                    break;
                case "Snooze3":
                    ExitCode = -3;
                    break;
                case "Snooze4":
                    ExitCode = -4;
                    break;
                case "Snooze5":
                    ExitCode = 1;
                    OnClose();
                    return;
            }
            this.DialogResult = true;
        }


        internal void Confirm_Click(object sender, RoutedEventArgs e)
        {
             ExitCode = 0;
             SubmitPage();
        }

        internal void Reject_Click(object sender, RoutedEventArgs e)
        {
            ExitCode = 1;
            SubmitPage();
        }

        /// <summary>
        /// Closing reports -4, the same code as Snooze4.
        /// </summary>
        internal void Close_Click(object sender, RoutedEventArgs e)
        {
            ExitCode = -4;
            SubmitPage();
        }

        protected void LogInfo(string sMessage)
        {
            if (this.logInfo != null)
            {
                this.logInfo(sMessage);
            }
        }

        protected void LogError(string sMessage)
        {
            if (this.logError != null)
            {
                this.logError(sMessage);
            }
        }

        /// <summary>
        /// Detaches the control before closing the dialog.
        /// </summary>
        private void SubmitPage()
        {
            this.Content = null;
            DialogResult = true;
        }

        protected FlipConsentUC ucontrol;
        protected static string logoPath = string.Empty;
        private string companyName;
        private string jobExpiryDate;
        /// <summary>
        /// Optional log sinks; while they are null, messages are dropped.
        /// </summary>
        public LogInfoDel logInfo;
        public LogErrorDel logError;
    }
}
