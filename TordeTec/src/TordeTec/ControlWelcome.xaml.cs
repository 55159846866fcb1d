/*
 * A welcome view hosted in a WindowPopup that hands every button action to that window: the
 * primary button moves on, the later button opens a snooze menu, and closing snoozes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;

namespace TordeTec
{
    public partial class ControlWelcome : UserControl
    {
        private readonly WindowPopup windowPopup;

        public ControlWelcome(WindowPopup parent)
        {
            InitializeComponent();
            windowPopup = parent;

            ButtonPrimary.IsEnabled = true;
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // Ignore secondary rapid clicks while waiting
            ButtonPrimary.IsEnabled = false;
            // Nothing in this control turns the button back on, so it stays disabled after one
            // click.
            windowPopup.Next_Click(sender, e);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            // Open snooze menu
            ButtonLater.ContextMenu.Placement = PlacementMode.Bottom;
            // With Bottom placement, the menu opens directly below the later button.
            ButtonLater.ContextMenu.PlacementTarget = ButtonLater;
            ButtonLater.ContextMenu.IsOpen = true;
        }

        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Snooze_Click(sender, e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing counts as a snooze, not a dismissal.
            windowPopup.SnoozeOnClose();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
