/*
 * Converts lengths, temperatures and strengths between the stored units (centimetres, metres,
 * degrees Celsius, megapascals) and the unit system chosen for display, and formats them as text.
 * A single shared instance holds the dimension and strength systems. The static Current...
 * properties forward to it, and changing a system raises change notifications for the matching
 * unit labels. GetStorage... methods turn entered values back into stored units, GetDisplay...
 * methods convert and round to a display step, and the static string helpers write and parse
 * quarter fractions and circumferences with a diameter suffix.
 */
namespace BralaDex.Models
{
    using BralaDex;
    using GalaSoft.MvvmLight;
    using System;
    using System.Linq;
    using System.Text;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;

    public enum SystemsOfUnits
    {
        Metric,
        Imperial
    }

    public class UnitsConverter : ObservableObject
    {
        //singleton implementation
        static public UnitsConverter Current { get; private set; } = new UnitsConverter();

        const string LENGTH_SMALL_UNITS_METRIC = "[cm]";
        const string LENGTH_SMALL_UNITS_IMPERIAL = "[in]";

        const string LENGTH_MEDIUM_UNITS_METRIC = "[m]";
        const string LENGTH_MEDIUM_UNITS_IMPERIAL = "[ft]";

        const string TEMPERATURE_UNITS_METRIC = "[°C]";
        const string TEMPERATURE_UNITS_IMPERIAL = "[°F]";

        const string STRENGTH_UNITS_METRIC = "[MPa]";
        const string STRENGTH_UNITS_IMPERIAL = "[PSI]";

        const string DIAMETER_SIGN = " (ø";

        /// <summary>
        /// 1 cm is 0.393701 in, so dividing inches by this gives centimetres: 10 in / 0.393701 =
        /// 25.4 cm.
        /// </summary>
        const double CM_IN_FACTOR = 0.393701;//in = cm * 0.393701
        /// <summary>
        /// 1 m is 3.28084 ft, so 10 ft / 3.28084 gives about 3.048 m.
        /// </summary>
        const double M_F_FACTOR = 3.28084;//f = m * 3.28084

        public static int TemperatureDisplayStep => 5;//In degree
        public static double PoleLengthDisplayStep
        {
            get
            {
                // Returns 0.1 whenever Customer.Current.IsUTE is true, whatever the dimension
                // system.
                if( Customer.Current.IsUTE ) return 0.1;//In meters

                if( CurrentDimensionsSystem.Equals( SystemsOfUnits.Imperial ) ) return 5;//In feet
                else return 1;//In m
            }
        }
        public static int CircumferenceDisplayStep => 5;//In cm or inch
        public static double MechanicalDamageDisplayStep
        {
            get
            {
                // Quarter steps in Imperial match the ¼, ½ and ¾ glyphs that GetDoubleToString
                // writes.
                if(CurrentDimensionsSystem.Equals(SystemsOfUnits.Imperial)) return 0.25;
                else return 1;
            }
        }
        public static double SurfaceDecayDisplayStep => MechanicalDamageDisplayStep;
        /// <summary>
        /// These forward to the shared instance, so code holding any UnitsConverter reads one
        /// common setting.
        /// </summary>
        public static SystemsOfUnits CurrentDimensionsSystem
        {
            get { return Current.DimensionsSystem; }
            set { Current.DimensionsSystem = value; }
        }

        public static SystemsOfUnits CurrentStrengthSystem
        {
            get { return Current.StrengthSystem; }
            set { Current.StrengthSystem = value; }
        }

        private SystemsOfUnits m_suDimensions;
        public SystemsOfUnits DimensionsSystem
        {
            get => m_suDimensions;
            set
            {
                // Set returns true only on a change; the labels derived from this system are then
                // re-announced so that bound text updates.
                if(Set(ref m_suDimensions, value))
                {
                    RaisePropertyChanged(() => LengthSmallUnits);
                    RaisePropertyChanged(() => LengthMediumUnits);
                    RaisePropertyChanged(() => TemperatureUnits);
                }
            }
        }

        private SystemsOfUnits m_suStrength;
        public SystemsOfUnits StrengthSystem
        {
            get => m_suStrength;
            set
            {
                if(Set(ref m_suStrength, value))
                {
                    RaisePropertyChanged(() => StrengthUnits);
                }
            }
        }

        #region Units

        public string LengthSmallUnits
        {
            get
            {
                // Any value outside the two enum members gives a null label.
                switch( m_suDimensions )
                {
                    case SystemsOfUnits.Metric: return LENGTH_SMALL_UNITS_METRIC;
                    case SystemsOfUnits.Imperial: return LENGTH_SMALL_UNITS_IMPERIAL;
                    default: return null;
                }
            }
        }

        public string LengthMediumUnits
        {
            get
            {
                switch( m_suDimensions )
                {
                    case SystemsOfUnits.Metric: return LENGTH_MEDIUM_UNITS_METRIC;
                    case SystemsOfUnits.Imperial: return LENGTH_MEDIUM_UNITS_IMPERIAL;
                    default: return null;
                }
            }
        }

        public string TemperatureUnits
        {
            get
            {
                switch( m_suDimensions )
                {
                    case SystemsOfUnits.Metric: return TEMPERATURE_UNITS_METRIC;
                    case SystemsOfUnits.Imperial: return TEMPERATURE_UNITS_IMPERIAL;
                    default: return null;
                }
            }
        }

        public string StrengthUnits
        {
            get
            {
                switch(m_suStrength)
                {
                    case SystemsOfUnits.Metric: return STRENGTH_UNITS_METRIC;
                    case SystemsOfUnits.Imperial: return STRENGTH_UNITS_IMPERIAL;
                    default: return null;
                }
            }
        }
        #endregion

        /// <summary>
        /// From display units to SI
        /// </summary>
        public double? GetStorageLengthSmall( int? p_nValue )
        {
            // These conversions read the shared setting through CurrentDimensionsSystem, not this
            // instance's field as the unit labels do.
            if( !p_nValue.HasValue ) return null;
            // Metric values are already centimetres and pass through; inches are divided, so 10 in
            // gives 25.4 cm.
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return p_nValue;

            return p_nValue.Value / CM_IN_FACTOR;
        }

        public double? GetStorageLengthSmall( string p_strValue )
        {
            // An empty string gives null here, which also keeps GetStringToDouble from indexing an
            // empty string.
            if( string.IsNullOrEmpty( p_strValue ) ) return null;

            var l_dValue = GetStringToDouble( p_strValue );
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return l_dValue;

            return l_dValue / CM_IN_FACTOR;
        }

        public double? GetStorageCircumference(string p_strValue)
        {
            if( string.IsNullOrEmpty( p_strValue ) ) return null;

            // The diameter suffix written by GetDisplayCircumferenceString is cut off before
            // parsing.
            var l_dValue = GetCircumferenceStringToDouble(p_strValue);
            if(CurrentDimensionsSystem == SystemsOfUnits.Metric) return l_dValue;

            return l_dValue / CM_IN_FACTOR;
        }


        /// <summary>
        /// From SI to displayed value
        /// </summary>
        public int? GetDisplayLengthSmall( double? p_dValue, int p_nStep )
        {
            if( !p_dValue.HasValue ) return null;
            // Rounds to the nearest multiple of the step: 47.6 cm with step 5 becomes 48, then 50.
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return RoundToStep(p_dValue.Value, p_nStep);

            // Converted before rounding, so the step applies in inches: 25.4 cm gives 10 in.
            return RoundToStep(p_dValue.Value * CM_IN_FACTOR, p_nStep);
        }

        public double? GetDisplayLengthSmall( double? p_dValue, double p_dStep )
        {
            if( !p_dValue.HasValue ) return null;
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return RoundToStep( p_dValue.Value, p_dStep );

            return RoundToStep( p_dValue.Value * CM_IN_FACTOR, p_dStep );
        }

        public string GetDisplayLengthSmallString(double? p_dValue,double p_dStep)
        {
            if( !p_dValue.HasValue ) return null;
            // Rounding with step 0.25 gives quarters that GetDoubleToString writes as glyphs; 2.6
            // becomes 2.5 and then "2½".
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return GetDoubleToString(RoundToStep(p_dValue.Value, p_dStep));

            return GetDoubleToString(RoundToStep(p_dValue.Value * CM_IN_FACTOR, p_dStep));
        }

        public string GetDisplayCircumferenceString(double? p_dValue, int p_nStep)
        {
            if( !p_dValue.HasValue ) return null;
            // Rounded in the display unit first, so the diameter is derived from the rounded
            // circumference.
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return GetIntToCircumferenceString(RoundToStep(p_dValue.Value, p_nStep));

            return GetIntToCircumferenceString(RoundToStep(p_dValue.Value * CM_IN_FACTOR, p_nStep));
        }

        public double? GetStorageLengthMedium(double? p_dValue)
        {
            if( !p_dValue.HasValue ) return null;
            if(CurrentDimensionsSystem == SystemsOfUnits.Metric) return p_dValue;

            return p_dValue / M_F_FACTOR;
        }

        public double? GetDisplayLengthMedium(double? p_dValue, double p_dStep)
        {
            if(!p_dValue.HasValue) return null;
            if(CurrentDimensionsSystem == SystemsOfUnits.Metric) return RoundToStep(p_dValue.Value, p_dStep);
            return RoundToStep(p_dValue.Value * M_F_FACTOR, p_dStep);
        }

        public double? GetStorageTemperature(int? p_nValue){
            if( !p_nValue.HasValue ) return null;
            if( CurrentDimensionsSystem == SystemsOfUnits.Metric ) return p_nValue;

            // Fahrenheit to Celsius: 68 °F gives (68 − 32) × 5/9 = 20 °C.
            return ( p_nValue.Value - 32d ) * ( 5d / 9d );
        }

        public int? GetDisplayTemperature(double? p_dValue, int p_nStep)
        {
            if ( !p_dValue.HasValue ) return null;
            double l_dConvertedValue = p_dValue.Value;
            // 20 °C becomes 68 °F, and step 5 then rounds it to 70 because the remainder 3 exceeds
            // 2.
            if(CurrentDimensionsSystem != SystemsOfUnits.Metric){
                l_dConvertedValue = p_dValue.Value * ( 9d / 5d ) + 32;
            }
            return RoundToStep(l_dConvertedValue, p_nStep);
        }

        /// <summary>
        /// Not nullable, unlike its display counterpart; 2900 PSI gives about 20 MPa.
        /// </summary>
        public double GetStorageStrength(double p_dValue)
        {
            if( CurrentStrengthSystem == SystemsOfUnits.Metric ) return p_dValue;

            return p_dValue / 145.037738007;
        }

        public double? GetDisplayStrength( double? p_dValue )
        {
            if( !p_dValue.HasValue ) return null;
            if(CurrentStrengthSystem == SystemsOfUnits.Metric) return p_dValue;
            return p_dValue * 145.037738007;
        }

        public string GetDisplayStrengthString( double? p_dValue )
        {
            var l_dValue = GetDisplayStrength(p_dValue);
            if( !l_dValue.HasValue ) return null;

            // Metric shows one decimal in the current culture's format, such as "20.0"; PSI is
            // rounded to a whole number, so 20 MPa shows "2901".
            switch( CurrentStrengthSystem )
            {
                case SystemsOfUnits.Metric: return $"{l_dValue:F1}";

                default: return String.Format( $"{Convert.ToInt32( l_dValue ):D}" );
            }
        }

        #region static methods

        /// <summary>
        /// Writes the truncated integer part, then the fraction in rounded hundredths as ¼, ½ or ¾:
        /// 3.75 gives "3¾" and 3.0 gives "3", while any other fraction, such as 3.1, appends 'x'.
        /// </summary>
        static public string GetDoubleToString( double p_dValue )
        {
            var l_builder = new StringBuilder();

            int l_nValue = (int)p_dValue;
            l_builder.Append( l_nValue );
            var l_nDelta = Convert.ToInt32( (p_dValue-l_nValue)*100 );
            switch( l_nDelta )
            {
                case 25:
                    l_builder.Append( '¼' );
                    break;
                case 50:
                    l_builder.Append( '½' );
                    break;
                case 75:
                    l_builder.Append( '¾' );
                    break;
                case 0:
                    //nothing
                    break;
                default:
                    l_builder.Append( 'x' );
                    break;
            }

            return l_builder.ToString();
        }

        static public string GetIntToCircumferenceString(int p_nValue)
        {
            var l_builder = new StringBuilder();
            l_builder.Append(p_nValue);
            if(p_nValue >= 3) {
                // Convert.ToInt32 rounds to the nearest integer, with halves to even, so 63 / π =
                // 20.05 gives "63 (ø20)"; values below 3 get no suffix.
                int l_nDiameter = Convert.ToInt32(p_nValue / Math.PI);
                l_builder.AppendFormat("{0}{1})", DIAMETER_SIGN, l_nDiameter);
            }

            return l_builder.ToString();
        }

        /// <summary>
        /// Convert a given string to a double. The accepted format are the one used in the app.
        /// </summary>
        static public double GetStringToDouble( string p_strValue )
        {
            var l_dResult = 0.0;
            var l_strTemp = p_strValue;

            // Requires a non-empty string; the last character decides whether a fraction suffix is
            // present.
            var l_chEndChar = l_strTemp[ l_strTemp.Length - 1 ];
            if( !"0123456789".Contains( l_chEndChar.ToString() ) )
            {
                // The glyphs add their fraction, and 'x' marks a value with no quarter form and is
                // rejected. Any other trailing non-digit is dropped and adds nothing, so "2½"
                // gives 2.5.
                switch( l_chEndChar )
                {
                    case '¼': l_dResult = 0.25; break;
                    case '½': l_dResult = 0.5; break;
                    case '¾': l_dResult = 0.75; break;
                    case 'x': throw new FormatException( $"Unable to cast \"{p_strValue}\" to double." );
                }

                l_strTemp = l_strTemp.Substring( 0, l_strTemp.Length - 1 );
            }

            var l_dBase = Convert.ToDouble( l_strTemp );
            return l_dBase + l_dResult;
        }

        static public double GetCircumferenceStringToDouble(string p_strValue)
        {
            var l_strTemp = p_strValue;

            var l_nDiameterSignIndex = l_strTemp.IndexOf(DIAMETER_SIGN);
            // A match at index 0 is not cut; with digits before it, "63 (ø20)" becomes "63".
            if (l_nDiameterSignIndex > 0) {
                l_strTemp = l_strTemp.Substring(0, l_nDiameterSignIndex);
            }

            return Convert.ToDouble(l_strTemp);
        }

        #endregion

        #region private methods

        private int RoundToStep( double p_dValue, int p_nStep )
        {
            // Convert.ToInt32 rounds halves to even first, so 2.5 becomes 2 and 3.5 becomes 4; a
            // step of zero throws DivideByZeroException at the modulo.
            var l_nValue = Convert.ToInt32( p_dValue );
            var l_nModulo = l_nValue % p_nStep;

            l_nValue -= l_nModulo;
            // Integer division: with step 5 the threshold is 2, so a remainder of 3 rounds up, and
            // a negative remainder of -3 rounds down (-3 gives -5).
            if( l_nModulo > p_nStep / 2 ) l_nValue += p_nStep;
            if( l_nModulo < -( p_nStep / 2 ) ) l_nValue -= p_nStep;

            return l_nValue;
        }

        private double RoundToStep(double p_dValue, double p_dStep)
        {
            if (Double.IsNaN(p_dStep))
                return p_dValue;

            var l_dValue = p_dValue;
            // With step 1, 12.3 gives 12 and 12.6 gives 13; an exact half such as 12.5 stays at
            // 12, because the test below is strictly greater.
            var l_dModulo = l_dValue % p_dStep;

            l_dValue -= l_dModulo;
            if (l_dModulo > p_dStep / 2) l_dValue += p_dStep;

            return l_dValue;
        }
        #endregion
    }
}
