/*
 * One-way converter that maps a numeric battery level to an entry of
 * AppDefines.TrackerBatteryImagePrefixSrc.
 */
using System;
using System.Globalization;
using EvleVia.Helpers;
using Xamarin.Forms;

namespace EvleVia.Converters
{
    /// <summary>
    /// A battery level (0 unknown .. 5 charging) to its icon name prefix.
    /// </summary>
    public class EvoBatteryLevelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt32 turns null into 0, so a missing level reads as unknown.
            int level = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // Any index outside the table, such as -1 or a level past its end, falls back to entry
            // 0, the same as level 0.
            return level >= 0 && level < AppDefines.TrackerBatteryImagePrefixSrc.Length ? AppDefines.TrackerBatteryImagePrefixSrc[level] : AppDefines.TrackerBatteryImagePrefixSrc[0];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
