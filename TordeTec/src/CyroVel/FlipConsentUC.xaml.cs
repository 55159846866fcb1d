/*
 * Supplies the content of the consent popup. It shows a random six-digit code that the user must
 * type back before a confirm is accepted. Confirm, Reject, Snooze and Close are passed on to the
 * parent, and the casts require that parent to be a PopUPFlipUI. A ten-minute timer compares the
 * parent's JobExpiryDate with the local time and closes the popup with exit code 2 once it has
 * passed. Every user action turns the timer off first, so an expiry check cannot fire after the
 * user has chosen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using System.Globalization;

namespace CyroVel
{
    /// <summary>
    /// Interaction logic for FlipConsentUC.xaml
    /// </summary>
    public partial class FlipConsentUC : UserControl
    {

        /// <summary>
        /// Enabled in the constructor, so the first expiry check comes ten minutes after
        /// construction.
        /// </summary>
        private DispatcherTimer popupTimer;
        public FlipConsentUC()
        {
            InitializeComponent();
            popupTimer = new DispatcherTimer() { Interval = System.TimeSpan.FromMinutes(10), IsEnabled = true };			
            popupTimer.Tick += PopupTimer_Tick;
        }

		      /// <summary>
		      /// Turns the timer off while it checks and turns it back on only if the date has not
		      /// passed. JobExpiryDate must match "yyyy-MM-ddTHH:mm:ss" exactly. A null or
		      /// malformed value throws out of the handler, and the timer stays off.
		      /// </summary>
		      private void PopupTimer_Tick(object sender, System.EventArgs e)
        {
            try
            {
                popupTimer.IsEnabled = false;
                DateTime expiryDate = DateTime.ParseExact(((PopUPFlipUI)this.Parent).JobExpiryDate, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                if (DateTime.Compare(DateTime.Now, expiryDate) > 0)
                {
                    ((PopUPFlipUI)this.Parent).OnClose();
                    ((PopUPFlipUI)this.Parent).ExitCode = 2;
                }
                else
                {
                    popupTimer.IsEnabled = true;
                }
            }
            catch(Exception)
            {
                throw; // throw the exception to the caller, to handle
            }
        }

        /// <summary>
        /// Appends to the existing message, so each call adds another space and name.
        /// </summary>
        public void SetCompany(string cmpName)
        {
            MessageCtrl.Text += " " + cmpName;
        }

        public string Company
        {
            get { return CompanyCtrl.Text; }
            set { CompanyCtrl.Text = value; }
        }
        public string Message
        {
            get
            {
                return MessageCtrl.Text;
            }
            set
            {
                MessageCtrl.Text = value;
            }
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            popupTimer.IsEnabled = false;
            ((PopUPFlipUI)this.Parent).Close_Click(sender, e);
        }


        /// <summary>
        /// Opens the snooze menu just below its button; the menu's items call Snooze_Click.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SnoozeButton.ContextMenu.Placement = PlacementMode.Bottom;
            SnoozeButton.ContextMenu.PlacementTarget = SnoozeButton;
            SnoozeButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The timer is turned off even when the code is empty or wrong, so expiry checks stop
        /// after any confirm attempt.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            popupTimer.IsEnabled = false;
            if (txtBoxSecurityCode.Text.Length == 0)
            {
                ErrorTextBlock.Visibility = Visibility.Visible;
                ErrorTextBlock.Text = CyroVel.Properties.Resource.IDS_ENTER_SECURITY_CODE;
            }
            else if (txtBoxSecurityCodeLabel.Text == txtBoxSecurityCode.Text)
            {
                ErrorTextBlock.Visibility = Visibility.Hidden;
                ((PopUPFlipUI)this.Parent).Confirm_Click(sender, e);
            }
            else
            {
                ErrorTextBlock.Visibility = Visibility.Visible;
                ErrorTextBlock.Text = CyroVel.Properties.Resource.IDS_ENTER_CORRECT_SECURITY_CODE;
            }
        }

        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            popupTimer.IsEnabled = false;
            ((PopUPFlipUI)this.Parent).Snooze_Click(sender, e);
        }

        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            popupTimer.IsEnabled = false;
            ((PopUPFlipUI)this.Parent).Reject_Click(sender, e);
        }

        /// <summary>
        /// Next(1000000) gives 0–999999, and "D6" pads it to six digits: 4217 becomes "004217".
        /// This runs on each Loaded event, so a reload shows a new code.
        /// </summary>
        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            int random = new Random().Next(1000000);
            string randomStr = random.ToString("D6");
            txtBoxSecurityCodeLabel.Text = randomStr;
        }
    }
}
