using System;
using System.Globalization;
using Xamarin.Forms;

namespace BralaDex.Views.Converters
{
    /// <summary>
    /// Shows the pole number of an inspection row, or a dash while the pole has no number yet.
    /// </summary>
    public class PoleNumberConverter : IValueConverter
    {
        private const string NO_POLE_NUMBER = "-";

        public object Convert(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
        {
            string l_strPoleNumber = p_objValue as string;
            if (string.IsNullOrWhiteSpace(l_strPoleNumber))
            {
                return NO_POLE_NUMBER;
            }

            return l_strPoleNumber;
        }

        public object ConvertBack(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
        {
            throw new NotSupportedException();
        }
    }
}
