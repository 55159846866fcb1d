using System.Windows;
using System.Windows.Media;

namespace BRIDELINThemingLib.Theming
{
    /// <summary>
    /// Holds the accent colour of a themed element; the value is inherited by everything inside it.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty AccentColorProperty = DependencyProperty.RegisterAttached("AccentColor", typeof(Color), typeof(ThemeManager),
            new FrameworkPropertyMetadata(SystemColors.HighlightColor, FrameworkPropertyMetadataOptions.Inherits));

        public static Color GetAccentColor(DependencyObject element)
        {
            return (Color)element.GetValue(AccentColorProperty);
        }

        public static void SetAccentColor(DependencyObject element, Color value)
        {
            element.SetValue(AccentColorProperty, value);
        }
    }
}
