/*
 * Shows a notification-style question inside a WindowPopup and hands its buttons to that window.
 * The constructor hooks the parent's PreviewMouseDown so presses are swallowed while the snooze
 * menu is open. Links opened by click or by Space go through Link_Click, which colors the link,
 * records its URI in Value and starts it with Process.Start. Enter on a focused link presses the
 * primary button instead.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Collections.Generic;

namespace TordeTec
{
    public partial class ControlNotification : UserControl
    {
        // Registry
        private Dictionary<string, bool> ValueProperty = new Dictionary<string, bool>();


        // Instance
        private readonly WindowPopup windowPopup;

        public ControlNotification(WindowPopup parent)
        {
            InitializeComponent();

            // Get parent
            windowPopup = parent;

            // Swallow parent mouse down while the snooze button is open
            windowPopup.PreviewMouseDown += (sender, e) =>
            {
                if (ButtonSnooze.Open)
                {
                    e.Handled = true;
                }
            };
        }


        /**
        * Hyperlink_Change
        */
        public void Notification_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Listen for Hyperlink keypress
            if (Keyboard.FocusedElement is Hyperlink)
            {
                // Enter is marked handled whenever a link has focus, so the link itself does not
                // act on it. It presses Next only when ButtonPrimary is both enabled and the
                // default button.
                if ((e.Key == Key.Enter) || (e.Key == Key.Return))
                {
                    e.Handled = true;
                    if (ButtonPrimary.IsEnabled && ButtonPrimary.IsDefault)
                    {
                        // The null event args are passed straight on to WindowPopup.Next_Click.
                        Primary_Click(ButtonPrimary, null);
                    }
                }
                else if (e.Key == Key.Space)
                {
                    // Space is not marked handled. It opens the focused link through Link_Click,
                    // using the link's own NavigateUri and TargetName.
                    Hyperlink hyperLink = (Keyboard.FocusedElement as Hyperlink);
                    Link_Click(hyperLink, new RequestNavigateEventArgs(hyperLink.NavigateUri, hyperLink.TargetName));
                }
            }
        }


        /**
        * Inherited
        */
        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Next_Click(sender, e);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Previous_Click(sender, e);
        }

        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            ((AccessibleButtonSnooze)sender).Snooze_Click(sender, e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.OnClose();
        }


        /**
        * WPF
        */
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }


        /**
        * Helper
        */
        public void Link_Click(object sender, RequestNavigateEventArgs e)
        {
            // Mark value
            ((Hyperlink)sender).Foreground = Brushes.Purple;

            // Set value
            string name = e.Uri.ToString();
            // Keys are the full URI text, so opening the same link twice only sets the same entry
            // to true again.
            Value[name] = true;

            // Load web
            Process.Start(name);
        }


        /**
        * Value
        */
        public Dictionary<string, bool> Value
        {
            // Returns the live dictionary, not a copy, so callers also see links recorded later.
            get
            {
                return ValueProperty;
            }
        }
    }
}
