/*
 * Provides two one-way WPF converters that turn grid code text into booleans; ConvertBack throws
 * in both. lCodeCheck gives true for empty text, false for the listed named codes and for text
 * that checkString does not accept, and otherwise whether the parsed value is positive. dCodeCheck
 * gives true only for text starting with "=".
 */
using System;
using System.Globalization;
using System.Windows.Data;
using vListUtils;

namespace vList.frames
{
    public class lCodeCheck : IValueConverter
    {
        public string Cutoff { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = value as string;
            if (String.IsNullOrEmpty(s))
                return true;

            // The listed named codes always give false, before any numeric parsing.
            if (s == "L1" || s == "L2" || s == "L" || s == "LL" || s=="T" || s == "TR1" || s == "TR2")
                return false;

            double l;

            // Any nonzero result from checkString gives false. After a zero result, the sign of l
            // decides: a value of 12 gives true and 0 gives false.
            if (convert.checkString(s, out l) != 0)
                return false;

            return l > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class dCodeCheck : IValueConverter
	{
		public string Cutoff { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// True when the D Code is a formula starting with "="; a null value returns false.
			return ((value as string) ?? String.Empty).StartsWith("=");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

}
