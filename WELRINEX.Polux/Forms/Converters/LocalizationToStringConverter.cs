/*
 * Turns a bound string key into its localized text through LocalStrings, and gives null for a
 * null, empty or non-string value, since the as cast yields null for anything else; converting
 * back is not supported.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

using WELRINEX.Polux.Localization;

namespace WELRINEX.Polux.Forms.Converters {
    class LocalizationToStringConverter : IValueConverter {
        public object Convert(object p_objValue, Type targetType,
            object parameter, CultureInfo culture) {
            var stringValue = p_objValue as string;
            if (string.IsNullOrEmpty(stringValue)) {
                return null;
            }

            return LocalStrings.GetString(stringValue);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
