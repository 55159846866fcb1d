/*
 * Handles the popup's star-rating clicks and its snooze and close actions. Snooze choices set a
 * negative ExitCode and close the dialog, while closing routes through SubmitPage(false).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Newtonsoft.Json;

namespace CyroVel
{
    public partial class PopUPScreen : Window
    {
        private void Path_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The star index is the Path name after its first four characters: a suffix of 2 gives
            // iStart 2 and iStarSelected 3, and stars 0 through 2 are then filled.
            int iStart = int.Parse((sender as Path).Name.Substring(4));
            if (iStart >= 0)
            {
                iStarSelected = iStart + 1;
                // Assumes each star Path sits in a Viewbox directly inside this StackPanel; the
                // loop casts every child the same way.
                StackPanel spStars = (((sender as Path).Parent as Viewbox).Parent as StackPanel);
                Brush bOrange = new SolidColorBrush(Color.FromRgb(0xff, 166, 0x3f));
                for (int i = 0; i < spStars.Children.Count; i++)
                {
                    Path p = ((spStars.Children[i] as Viewbox).Child as Path);
                    if (i <= iStart)
                    {
                        p.Fill = bOrange;
                        p.Stroke = Brushes.Transparent;
                    }
                    else
                    {
                        p.Fill = Brushes.Transparent;
                        p.Stroke = Brushes.Gray;
                    }
                }
            }
        }
        internal void OnClose()
        {
            SubmitPage(false);
        }
        internal void SnoozeOnClose()
        {
            ExitCode = -1;
            DialogResult = true;
        }

        internal void Snooze_Click(object sender, RoutedEventArgs e)
        {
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
                    // OnClose submits the page, so ExitCode and DialogResult are not set here.
                    OnClose();
                    return;
            }
            // In WPF, setting DialogResult closes a window shown with ShowDialog. A name matching
            // no case still reaches this line with ExitCode unchanged.
            DialogResult = true;
        }
        private string GetCacheFilePath()
        {
            // Ends with a backslash so a file name can be appended directly.
            return  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    @"\MellaDor\DorviLor UIUser\Campaign\";
        }
    }
}
