/*
 * Hosts a slider question in a WindowPopup and keeps an integer Value in step with a slider that
 * can sit between whole numbers during a drag. The slider snaps to an integer when a drag ends,
 * and its accessible name carries the rounded number. Pressing the primary button stores the
 * rounded position in Value before asking the parent to move on. Mouse presses on the parent are
 * swallowed while the snooze menu is open.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for ControlSlider.xaml
    /// </summary>
    public partial class ControlSlider : UserControl
    {
        private readonly WindowPopup windowPopup;
        
        public ControlSlider(WindowPopup parent)
        {
            InitializeComponent();
            windowPopup = parent;
            windowPopup.PreviewMouseDown += (sender, e) =>
            {
                if (ButtonSnooze.Open) { e.Handled = true; }    // Modal window for the snooze menu
            };
        }

        /// <summary>
        /// Convert.ToInt32 rounds half to even, so a drag ending at 2.5 snaps to 2 and one ending
        /// at 3.5 snaps to 4.
        /// </summary>
        private void Slider_DragCompleted(object sender, RoutedEventArgs e)
        {
            Slider.Value = Convert.ToInt32(Slider.Value);    // Snap to int
        }

        /// <summary>
        /// Runs on every change, so a position of 3.7 is announced to assistive technology as 4
        /// even before the slider is snapped.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedEventArgs e)
        {
            AutomationProperties.SetName(Slider, Convert.ToInt32(Slider.Value).ToString());
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(ControlSlider), new PropertyMetadata(-1));
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            // Only assignments through this property move the slider. WPF bindings and direct
            // SetValue calls on ValueProperty skip this setter.
            set
            {
                SetValue(ValueProperty, value);
                Slider.Value = value;
            }
        }

        #region Button events ----------------------------------

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // Reads the slider first so Value holds the rounded position by the time Next_Click
            // runs, even if no drag ended to snap it.
            Value = Convert.ToInt32(Slider.Value);
            windowPopup.Next_Click(sender, e);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            windowPopup.Previous_Click(sender, e);
        }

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
