/*
 * Hosts a star-rating question in a WindowPopup and paints stars as selected or plain from their
 * position rather than from radio state. Hovering lights every star up to the hovered one. Leaving
 * falls back to any star still under the mouse or else to the stored Value. Clicking stores the
 * star's number and repaints through the leave logic. The parent's questionStarsCount sets how
 * many children of Stars are painted, and mouse presses on the parent are swallowed while the
 * snooze menu is open.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TordeTec
{
    /// <summary>
    /// Interaction logic for ControlStars.xaml
    /// </summary>
    public partial class ControlStars : UserControl
    {
        private readonly WindowPopup windowPopup;
        
        public ControlStars(WindowPopup parent)
        {
            InitializeComponent();
            windowPopup = parent;
            windowPopup.PreviewMouseDown += (sender, e) =>
            {
                if (ButtonSnooze.Open) { e.Handled = true; }    // Modal window for the snooze menu
            };
        }

        public void Star_MouseEnter(object sender, MouseEventArgs e)
        {
            UIElementCollection funcChildren = Stars.Children;
            // Each star's Tag must be a boxed int holding its 1-based number. With Tag 3 and five
            // stars, indexes 0 to 2 get ButtonStarSelected and indexes 3 and 4 get ButtonStar.
            int mouseOver = (int)(sender as RadioButton).Tag;
            // Stars.Children must hold at least questionStarsCount RadioButtons, in display order.
            for (int i = 0; i < windowPopup.questionStarsCount; i++)
            {
                (funcChildren[i] as RadioButton).Style = Resources[i < mouseOver 
                    ? "ButtonStarSelected" : "ButtonStar"] as Style;
            }
        }

        public void Star_MouseLeave(object sender, MouseEventArgs e)
        {
            UIElementCollection funcChildren = Stars.Children;
            // Starting from Value means a stored -1 leaves all stars plain and a stored 2 lights
            // the first two.
            int mouseOver = Value;
            // A star still under the mouse overrides the stored Value. If several report
            // IsMouseOver, the last one wins.
            for (int i = 0; i < windowPopup.questionStarsCount; i++)
                if ((funcChildren[i] as RadioButton).IsMouseOver) mouseOver = i + 1;
            for (int i = 0; i < windowPopup.questionStarsCount; i++)
            {
                (funcChildren[i] as RadioButton).Style = Resources[i < mouseOver 
                    ? "ButtonStarSelected" : "ButtonStar"] as Style;
            }
        }

        public void Star_Click(object sender, RoutedEventArgs e)
        {
            Value = (int)(sender as RadioButton).Tag;
            // Reuses the leave logic to repaint. It never reads its event argument, so null is
            // accepted, and the clicked star, usually still hovered, decides how many stars stay
            // lit.
            Star_MouseLeave(sender, null);
            ButtonPrimary.IsEnabled = true;
        }

        /// <summary>
        /// -1 marks that no rating has been given yet, and the primary button is enabled when a
        /// star is clicked.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(ControlStars), new PropertyMetadata(-1));
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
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
