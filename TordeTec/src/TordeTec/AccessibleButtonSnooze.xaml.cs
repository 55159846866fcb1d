/*
 * A snooze button that, when clicked, opens its context menu at its window's scale, restyles its
 * border and rotates an arrow transform from 0 to 180 degrees. Closing the menu reverses both
 * changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TordeTec
{
    public class AccessibleButtonSnooze : AccessibleButton
    {
        /// <summary>
        /// Set on open and cleared only when the retract animation completes, so clicks during that
        /// 0.2 s retract are ignored.
        /// </summary>
        public Boolean Open = false;

        private void SnoozeMenu_Close(Object sender, RoutedEventArgs e)
        {
            (GetTemplateChild("SnoozeBorder") as Border).Style = (Resources["BorderButtonSecondary"] as Style);
            var RetractAnimation = new DoubleAnimation(180, 0, TimeSpan.FromSeconds(0.2));
            // Unhooking here keeps the close handler attached for one open at a time.
            RetractAnimation.Completed += (s, _) => { ContextMenu.Closed -= SnoozeMenu_Close; Open = false; };
            (GetTemplateChild("SnoozeAngle") as RotateTransform).BeginAnimation(RotateTransform.AngleProperty, RetractAnimation);
        }

        public void Snooze_Click(Object sender, RoutedEventArgs e)
        {
            if (!Open)
            {
                var scale = (Window.GetWindow(sender as Button) as WindowPopup).GetScale();
                ContextMenu.LayoutTransform = new ScaleTransform(scale, scale);
            
                Open = true;
                ContextMenu.Closed += SnoozeMenu_Close;
                (GetTemplateChild("SnoozeBorder") as Border).Style = (Resources["BorderButtonSnoozeOpen"] as Style);
                // Assumes the menu's first item is an AccessibleMenuItem, which receives focus
                // once the menu is open.
                this.ContextMenu.IsOpen = true;
                (this.ContextMenu.Items[0] as AccessibleMenuItem).Focus();

                (GetTemplateChild("SnoozeAngle") as RotateTransform).BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 180, TimeSpan.FromSeconds(0.2)));
            }
        }
    }
}
