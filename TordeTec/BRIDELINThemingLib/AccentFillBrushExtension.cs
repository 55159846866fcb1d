using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace BRIDELINThemingLib.Theming
{
    /// <summary>
    /// {AccentFillBrush tint}: a solid brush of the target's ThemeManager.AccentColor mixed toward
    /// white by tint (0 gives the accent itself, 1 gives white).
    /// </summary>
    [MarkupExtensionReturnType(typeof(Brush))]
    public class AccentFillBrushExtension : MarkupExtension, IValueConverter
    {
        public AccentFillBrushExtension(double tint)
        {
            Tint = tint;
        }

        public double Tint { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Bound to the target's own accent, so the brush follows the colour the element
            // inherits once it is placed in the tree.
            var binding = new Binding { Path = new PropertyPath(ThemeManager.AccentColorProperty), RelativeSource = RelativeSource.Self, Converter = this };
            return binding.ProvideValue(serviceProvider);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Color accent = (Color)value;
            return new SolidColorBrush(Color.FromArgb(accent.A, Mix(accent.R), Mix(accent.G), Mix(accent.B)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private byte Mix(byte channel)
        {
            return (byte)(channel + (255 - channel) * Tint);
        }
    }
}
