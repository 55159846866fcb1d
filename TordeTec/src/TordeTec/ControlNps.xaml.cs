/*
 * Hosts a numeric rating question inside a WindowPopup. A clicked radio button sets Value from its
 * text and enables the primary button, and the navigation and close buttons hand control back to
 * the parent window. While the snooze menu is open, mouse presses anywhere on the parent are
 * swallowed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for ControlNps.xaml
    /// </summary>
    public partial class ControlNps : UserControl
    {
        private readonly WindowPopup windowPopup;
        
        /// <summary>
        /// The PreviewMouseDown handler is attached to the parent window, not to this control, so
        /// it sees presses on every part of the popup before they reach their targets.
        /// </summary>
        public ControlNps(WindowPopup parent)
        {
            InitializeComponent();
            windowPopup = parent;
            windowPopup.PreviewMouseDown += (sender, e) =>
            {
                if (ButtonSnooze.Open) { e.Handled = true; }    // Modal window for the snooze menu
            };
        }

        public void Radio_Click(object sender, RoutedEventArgs e)
        {
            // The radio's Content must be integer text. A label of "7" gives Value 7, and
            // non-numeric content makes Convert.ToInt32 throw.
            Value = Convert.ToInt32((sender as RadioButton).Content.ToString());
            ButtonPrimary.IsEnabled = true;
        }

        /// <summary>
        /// Value stays at -1 until a radio is clicked, and that click also enables the primary
        /// button.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(ControlNps), new PropertyMetadata(-1));
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value);}
        }

        #region Button events ----------------------------------

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Next_Click(sender, e);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Previous_Click(sender, e);
        }

        /// <summary>
        /// Forwards to the snooze button's own handler, so sender must be an
        /// AccessibleButtonSnooze.
        /// </summary>
        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            (sender as AccessibleButtonSnooze).Snooze_Click(sender, e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.OnClose();
        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e) { }
    }
}
