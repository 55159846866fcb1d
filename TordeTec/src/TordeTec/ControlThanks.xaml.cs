/*
 * Shows a short-lived thank-you inside WindowPopup that closes by itself. Once loaded, the window
 * closes when it loses focus, or after four seconds it fades to transparent over a third of a
 * second and then closes. Both paths go through Close_Click, which unhooks the deactivation and
 * fade-completion handlers before setting DialogResult, so a second trigger cannot close it again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for ControlThanks.xaml
    /// </summary>
    public partial class ControlThanks : UserControl
    {
        /// <summary>
        /// Both the timer and the animation are created in UserControl_Loaded, and Close_Click uses
        /// popupAnimation, so any close must come after Loaded.
        /// </summary>
        private DispatcherTimer popupTimer;
        private DoubleAnimation popupAnimation;

        private readonly WindowPopup windowPopup;

        public ControlThanks(WindowPopup parent)
        {
            this.InitializeComponent();

            this.windowPopup = parent;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Start unsubscribing so we don't accidentally deactivate twice
            this.windowPopup.Deactivated -= this.Window_Deactivated;
            this.popupAnimation.Completed -= this.PopupAnimation_Done;

            // Terminate
            this.windowPopup.DialogResult = true;
        }

        private void Window_Deactivated(object sender, System.EventArgs e)
        {
            this.Close_Click(null, null);
        }
        /// <summary>
        /// Turned off so the fade starts only once.
        /// </summary>
        private void PopupTimer_Done(object sender, System.EventArgs e)
        {
            this.popupTimer.IsEnabled = false;
            this.windowPopup.BeginAnimation(UIElement.OpacityProperty, this.popupAnimation);
        }

        private void PopupAnimation_Done(object sender, System.EventArgs e)
        {
            this.Close_Click(null, null);
        }

        /// <summary>
        /// Hooks up the close triggers only when the control is loaded into the window.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Close the window when clicked outside
            this.windowPopup.Deactivated += Window_Deactivated;

            // Start the fade-out after a while
            this.popupTimer = new DispatcherTimer() { Interval = System.TimeSpan.FromSeconds(4), IsEnabled = true };
            this.popupTimer.Tick += this.PopupTimer_Done;

            // Animate the fade-out
            this.popupAnimation = new DoubleAnimation() { From = 1.0, To = 0.0, Duration = System.TimeSpan.FromSeconds(0.333) };
            this.popupAnimation.Completed += this.PopupAnimation_Done;
        }
    }
}
