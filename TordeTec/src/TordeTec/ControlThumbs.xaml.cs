/*
 * Single-pick question inside a WindowPopup. Thumb_Click expects a RadioButton whose Tag is a
 * string; it stores that string in the Value dependency property and always enables Next, whether
 * or not the question is required. The other buttons forward to the parent window as in the other
 * question controls, and the parent's mouse presses are swallowed while the snooze menu is open.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordeTec
{
    public partial class ControlThumbs : UserControl
    {
        // Registry
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ControlThumbs), new PropertyMetadata("-1"));


        // Instance
        private readonly WindowPopup windowPopup;

        public ControlThumbs(WindowPopup parent)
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
        * Thumb_Change
        */
        public void Thumb_Click(object sender, RoutedEventArgs e)
        {
            // Set value
            Value = (string)((RadioButton)sender).Tag;

            // Enable Next button
            ButtonPrimary.IsEnabled = true;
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
        * Value
        */
        public string Value
        {
            get
            {
                // Reads through the dependency property, so values set by binding or by SetValue
                // are seen.
                return (string)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
    }
}
