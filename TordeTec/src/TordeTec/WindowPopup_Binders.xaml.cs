/*
 * Static option lists shared by select questions, plus a one-way converter that turns a numeric
 * value into an integer string. The ObservableCollection lists notify bound controls when items
 * are added or removed.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace TordeTec
{
    public class Data
    {
        public static ObservableCollection<string> OptionsSelectSingle { get; } = new ObservableCollection<string>();
        public static ObservableCollection<OptionSelectMulti> OptionsSelectMulti { get; } = new ObservableCollection<OptionSelectMulti>();
    }

    public class ValueToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt32 rounds halves to even, so 42.7 gives "43" and 42.5 gives "42".
            // Values that cannot be converted throw.
            return System.Convert.ToInt32(value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
