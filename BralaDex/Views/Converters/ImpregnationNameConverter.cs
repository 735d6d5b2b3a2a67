using System;
using System.Globalization;
using WELRINEX.Polux.Calculation;
using Xamarin.Forms;

namespace BralaDex.Views.Converters
{
    /// <summary>
    /// Shows the localized name of an inspection's impregnation, nothing when none is chosen.
    /// </summary>
    public class ImpregnationNameConverter : IValueConverter
    {
        public object Convert(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
        {
            return (p_objValue as Impregnation)?.Name;
        }

        public object ConvertBack(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
        {
            throw new NotSupportedException();
        }
    }
}
