/*
 * Chooses a text colour for a fill brush: white for a solid colour with perceived brightness at or
 * below 0.7, black for anything else; converting back always yields UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace WinImage;

public class RcFillToTblkFgConverter : IValueConverter {
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
    return (value is SolidColorBrush br && Library.Util.PerceivedBrightness(br.Color) <= 0.7)
      ? Brushes.White : Brushes.Black;
  }
  // TwoWay にしてはならない
  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    => DependencyProperty.UnsetValue;
}
