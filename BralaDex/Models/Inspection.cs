using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using WELRINEX.CurveAnalysis;
using WELRINEX.Polux;
using WELRINEX.Polux.Calculation;
using WELRINEX.Polux.Forms;
using WELRINEX.Polux.Measurement;
using FFImageLoading.Forms;

using Plugin.Geolocator.Abstractions;
using SQLite;
using Xamarin.Forms;
using BralaDex.Services;



namespace BralaDex.Models
{
    /// <summary>
    /// One inspection (pole item in Treeview).
    /// </summary>
    [Table("Inspections")]
    public class Inspection : ObservableDataObject
    {
        // ------------------------------------------------------------
        // Private fields, corresponding to database 
        // ------------------------------------------------------------
        // Characteristics
        private int m_nLineID;
        private Line m_lLine;
        private DateTime m_dtTime;
        private int? m_nInspectorID;
        private Inspector m_iInspector;
        private string m_strRainID;
        private IDName m_inRain;
        private double? m_dTemperature;
        private string m_strPoleNumber;
        private string m_strPoleTag;
        // Wood
        private string m_strSpeciesID;
        private Species m_sSpecies;
        private string m_strImpregnationID;
        private Impregnation m_iImpregnation;
        private int? m_nImpregnationYear;
        private double? m_dPoleLength;
        private double? m_dCircumference;
        // Structure
        private string m_strStructuralTypeID;
        private IDName m_inStructuralType;
        private double? m_dLongitude;
        private double? m_dLatitude;
        private double? m_dAccuracy;
        // Inspection data
        private int m_nWetGround;
        private int m_nMechanicalDamage;
        private int m_nWoodpecker;
        private int m_nCracks;
        private int m_nInsects;
        private int m_nKnots;
        private int m_nTopDecay;
        private int m_nCarpenterAnts;
        private int m_nButtRot;
        private int m_nFireDamage;
        private int m_nBentPole;
        private int m_nLightningDamage;
        private int m_nSplitTop;
        private int m_nBrokenGround;
        private int m_nLooseHardware;
        private int m_nTermites;
        private int m_nVoleDamage;
        private int m_nFrayedPrimaryOrNeutralWire;
        private int m_nCritical;
        private int m_nBadCrossarm;
        private int m_nTrimTrees;
        private double? m_dMechanicalDamageNumeric;
        private double? m_dSurfaceDecay;
        // Analysis data
        private string m_strCustomerID;
        private string m_strCustomerDescription;
        private string m_strPoluxSerialNumber;
        private string m_strMeasurement1;
        private PoluxMeasurement m_pmMeasurement1;
        private int? m_nForce1;
        private int? m_nMoisture1;
        private double? m_dSigma1;
        private string m_strAnalysis1;
        private PoluxResults m_prResult1 = PoluxResults.Undefined;
        private bool m_bIsMeasurement1Unique;

        private string m_strMeasurement2;
        private PoluxMeasurement m_pmMeasurement2;
        private int? m_nForce2;
        private int? m_nMoisture2;
        private double? m_dSigma2;
        private string m_strAnalysis2;
        private PoluxResults m_prResult2 = PoluxResults.Undefined;
        private bool m_bIsMeasurement2Unique;

        private string m_strMeasurement3;
        private PoluxMeasurement m_pmMeasurement3;
        private int? m_nForce3;
        private int? m_nMoisture3;
        private double? m_dSigma3;
        private string m_strAnalysis3;
        private PoluxResults m_prResult3 = PoluxResults.Undefined;
        private bool m_bIsMeasurement3Unique;

        private string m_strMeasurement4;
        private PoluxMeasurement m_pmMeasurement4;
        private int? m_nForce4;
        private int? m_nMoisture4;
        private double? m_dSigma4;
        private string m_strAnalysis4;
        private PoluxResults m_prResult4 = PoluxResults.Undefined;
        private bool m_bIsMeasurement4Unique;

        private double? m_dSigmaAvg;
        private int? m_nSigmaNominalFactor;
        private PoluxResults m_prResultAvg = PoluxResults.Undefined;
        private PoluxResults m_prResultCorrection = PoluxResults.Undefined;
        private double? m_dSigmaFR;
        private double? m_dSigmaFG;
        private double? m_dSigmaG;
        private double? m_dSigmaAvgFR;
        private double? m_dSigmaAvgFG;
        private double? m_dSigmaAvgG;
        // Comments
        private string m_strRemarks;

        /// <summary>
        /// Shared by all inspections; each calculation resets and refills them. This works only
        /// while calculations run one at a time.
        /// </summary>
        private static StandardCalcPole m_scpStandardCalculator = new StandardCalcPole();
        private static MultivariateCalcPole m_mcpMultivariateCalculator = new MultivariateCalcPole();

        private static ObservableCollection<Inspection> m_ariItems = new ObservableCollection<Inspection>();

        // ------------------------------------------------------------
        // constants
        // ------------------------------------------------------------
        private const char MEAS_SEPARATOR = '\v';
        private const string ANALYSIS_DRILL = "PXP";
        private const string ANALYSIS_END = "PXF";
        private const string ANALYSIS_ROTTEN = "PXO";
        private const string ANALYSIS_CAVITY = "PXC";
        /// <summary>
        /// Average sigma below this value turns an analysis downgrade into Red instead of Orange.
        /// </summary>
        private const double ANALYSIS_RED_LIMIT = 20;
        // ------------------------------------------------------------
        // Public properties
        // ------------------------------------------------------------
        #region Characteristics
        /// <summary>
        /// ID of the child owner line which this inspection belongs to
        /// </summary>
        public Int32 LineID
        {
            get { return m_nLineID; }
            set { Set(ref m_nLineID, value, nameof(LineID)); }
        }
        /// <summary>
        /// Child owner line which this inspection belongs to
        /// </summary>
        [Ignore]
        public Line Line
        {
            get
            {
                // The owning Line is loaded lazily once and then cached. LineID changes do not
                // clear this cache.
                if (m_lLine != null) return m_lLine;
                m_lLine = Line.GetItem(m_nLineID);
                return m_lLine;
            }
        }
        /// <summary>
        /// Name of the line the inspection belongs to.
        /// Faster.
        /// </summary>
        [Ignore]
        public string LineName
        { get { return this.Line?.Name; } }

        /// <summary>
        /// Name of the zone the inspection belongs to.
        /// Faster.
        /// </summary>
        [Ignore]
        public string ZoneName
        { get { return this.Line?.OwnerZone?.Name; } }
        /// <summary>
        /// Date and time of the inspection.
        /// </summary>
        public DateTime Time
        {
            get { return m_dtTime; }
            set { Set(ref m_dtTime, value, nameof(Time)); }
        }
        /// <summary>
        /// ID of the inspector who made this inspection. 
        /// Loosely mapped to database ID.
        /// </summary>
        public int? InspectorID
        {
            get { return m_nInspectorID; }
            set
            {
                // The cached Inspector is cleared only when the ID actually changes, so the next
                // read reloads it for the new ID. The chosen value also becomes the default for
                // the next new inspection.
                if (Set(ref m_nInspectorID, value, nameof(InspectorID)))
                {
                    // otherwise, the getter won't be evaluated ...
                    m_iInspector = null;
                    RaisePropertyChanged(() => Inspector);
                    // Save in application settings as default for next time
                    ApplicationSettings.InspectorID = value;
                }
            }
        }
        /// <summary>
        /// Inspector who made this inspection. 
        /// Loosely mapped to database item.
        /// </summary>
        [Ignore]
        public Inspector Inspector
        {
            get
            {
                // Returns null without querying when no inspector is set. Otherwise the looked-up
                // Inspector is cached until InspectorID changes.
                if (InspectorID == null) return null;
                if (m_iInspector != null) return m_iInspector;
                m_iInspector = Inspector.GetItem(InspectorID);
                return m_iInspector;
            }
            set { InspectorID = value?.ID; }
        }
        ///
        /// <summary>
        /// ID of rain status at the moment of inspection ("F", "L" or "S").
        /// Loosely mapped to database ID.
        /// </summary>
        ///
        public string RainID
        {
            get { return m_strRainID; }
            set
            {
                // Rain, species, impregnation, year, temperature, circumference, structure and
                // length setters each recompute the rating and save the value as the default for
                // the next new inspection.
                if (Set(ref m_strRainID, value, nameof(RainID)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => Rain);
                    // Save in application settings as default for next time
                    ApplicationSettings.RainID = value;
                }
            }
        }
        /// <summary>
        /// Object for rain status at the moment of inspection.
        /// Loosely mapped to database item
        /// </summary>
        [Ignore]
        public IDName Rain
        {
            get
            {
                if (string.IsNullOrEmpty(RainID)) return null;
                if (m_inRain != null) return m_inRain;
                // The looked-up object is cached. Setting RainID directly does not clear this
                // cache, so an earlier lookup can outlive an ID change.
                m_inRain = IDName.FindItem(IDName.IDNameTypes.Rain, RainID);
                return m_inRain;
            }
            set
            {
                // The cache is set before RainID. The RainID setter does not clear it, so the
                // object passed in is the one Rain returns afterwards.
                m_inRain = value;
                RainID = value?.Abbreviation;
            }
        }
        /// <summary>
        /// Pole number, 16 characters
        /// </summary>
        [MaxLength(16)]
        public string PoleNumber
        {
            get { return m_strPoleNumber; }
            set { Set(ref m_strPoleNumber, value, nameof(PoleNumber)); }
        }
        /// <summary>
        /// Pole tag, 12 characters
        /// </summary>
        [MaxLength(12)]
        public string PoleTag
        {
            get { return m_strPoleTag; }
            set { Set(ref m_strPoleTag, value, nameof(PoleTag)); }
        }
        /// <summary>
        /// Text representation of wood species
        /// </summary>
        public string SpeciesID
        {
            get
            {
                return m_strSpeciesID;
            }
            set
            {
                if (Set(ref m_strSpeciesID, value, nameof(SpeciesID)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => Species);
                    RaisePropertyChanged(() => SpeciesNominal);
                    RaisePropertyChanged(() => DisplaySpeciesNominal);
                    // Save in application settings as default for next time
                    ApplicationSettings.SpeciesID = value;
                }
            }
        }
        /// <summary>
        /// Species as a programmatic object, based on SpeciesID
        /// </summary>
        [Ignore]
        public Species Species
        {
            get
            {
                if (string.IsNullOrEmpty(SpeciesID)) return null;
                if (m_sSpecies != null) return m_sSpecies;
                m_sSpecies = Species.GetItem(SpeciesID);
                return m_sSpecies;
            }
            set
            {
                m_sSpecies = value;
                SpeciesID = value?.ID;
            }
        }
        /// <summary>
        /// Nominal strength of the pole
        /// </summary>
        public double? SpeciesNominal
        {
            get
            {
                return Species?.GetNominal(PoleLength);
            }
        }
        /// <summary>
        /// Converted Nominal for display purposes.
        /// Value in the double is in <Current Displayable unit>
        /// </summary>
        [Ignore]
        public string DisplaySpeciesNominal
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(Species?.GetNominal(PoleLength));
            }
        }
        /// <summary>
        /// Converted nominal for the Excel generation.
        /// Rounded to 0 decimal if >1000.
        /// Value in the double is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSpeciesNominal
        {
            get
            {
                double? dNominal = UnitsConverter.Current.GetDisplayStrength(Species?.GetNominal(PoleLength));
                if (dNominal == null) return null;
                // Only values above 1000 are rounded, to whole units; smaller values keep their
                // decimals for export.
                if ((dNominal ?? 0d) > 1000d)
                {
                    dNominal = Math.Round(dNominal.Value, 0);
                }
                return dNominal;
            }
        }
        /// <summary>
        /// Impregnation of the wood
        /// </summary>
        public string ImpregnationID
        {
            get
            {
                return m_strImpregnationID;
            }
            set
            {
                if (Set(ref m_strImpregnationID, value, nameof(ImpregnationID)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => Impregnation);
                    // Save in application settings as default for next time
                    ApplicationSettings.ImpregnationID = value;
                }
            }
        }
        /// <summary>
        /// Impregnation as a programmatic object, based on ImpregnationID
        /// </summary>
        [Ignore]
        public Impregnation Impregnation
        {
            get
            {
                if (string.IsNullOrEmpty(ImpregnationID)) return null;
                if (m_iImpregnation != null) return m_iImpregnation;
                m_iImpregnation = Impregnation.GetItem(ImpregnationID);
                return m_iImpregnation;
            }
            set
            {
                m_iImpregnation = value;
                ImpregnationID = value?.ID;
            }
        }
        /// <summary>
        /// Year of pole impregnation (null if unspecified)
        /// </summary>
        public Int32? ImpregnationYear
        {
            get { return m_nImpregnationYear; }
            set
            {
                if (Set(ref m_nImpregnationYear, value, nameof(ImpregnationYear)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => PoleAge);
                    // Save in application settings as default for next time
                    ApplicationSettings.ImpregnationYear = value;
                }
            }
        }
        /// <summary>
        /// Ambiant temperature over zero.
        /// Value in the int is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public int? DisplayTemperature
        {
            get
            {
                return UnitsConverter.Current.GetDisplayTemperature(Temperature, UnitsConverter.TemperatureDisplayStep);
            }
            set
            {
                Temperature = UnitsConverter.Current.GetStorageTemperature(value);
            }
        }
        //
        /// <summary>
        /// Ambiant temperature over zero (-273.15 = 0 Kelvin).
        /// Real value, in Celsius.
        /// </summary>
        public double? Temperature
        {
            get { return m_dTemperature; }
            set
            {
                if (Set(ref m_dTemperature, value, nameof(Temperature)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => DisplayTemperature);
                    // Save in application settings as default for next time
                    ApplicationSettings.Temperature = value;
                }
            }
        }
        /// <summary>
        /// Circumference at pole base.
        /// Value in the string is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplayCircumference
        {

            get
            {
                return UnitsConverter.Current.GetDisplayCircumferenceString(Circumference, UnitsConverter.CircumferenceDisplayStep);
            }
            set
            {
                Circumference = UnitsConverter.Current.GetStorageCircumference(value);
            }
        }
        /// <summary>
        /// Circumference for the Excel generation.
        /// Value in the double is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelCircumference
        {
            get
            {
                int? nRounded = UnitsConverter.Current.GetDisplayLengthSmall(Circumference, UnitsConverter.CircumferenceDisplayStep);
                if (nRounded == null) return null;
                // The display helper returns an int, so the exported circumference is already
                // rounded to the display step.
                return nRounded ?? 0;
            }
        }
        /// <summary>
        /// Circumference at pole base (0 if unspecified)
        /// Real value, in Centimeter. 
        /// </summary>
        public double? Circumference
        {
            get { return m_dCircumference; }
            set
            {
                if (Set(ref m_dCircumference, value, nameof(Circumference)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => DisplayCircumference);
                    // Save in application settings as default for next time
                    ApplicationSettings.Circumference = value;
                }
            }
        }
        /// <summary>
        /// ID of structure type (pole, pole driven, pilon, etc.).
        /// Loosely mapped to database ID.
        /// </summary>
        public string StructuralTypeID
        {
            get
            {
                return m_strStructuralTypeID;
            }
            set
            {
                if (Set(ref m_strStructuralTypeID, value, nameof(StructuralTypeID)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => StructuralType);
                    // Save in application settings as default for next time
                    ApplicationSettings.StructuralTypeID = value;
                }
            }
        }
        /// <summary>
        /// Structure type (pole, pole driven, pilon, etc.).
        /// Loosely mapped to database item
        /// </summary>
        [Ignore]
        public IDName StructuralType
        {
            get
            {
                if (string.IsNullOrEmpty(StructuralTypeID)) return null;
                if (m_inStructuralType != null) return m_inStructuralType;
                m_inStructuralType = IDName.FindItem(IDName.IDNameTypes.StructuralType, StructuralTypeID);
                return m_inStructuralType;
            }
            set
            {
                m_inStructuralType = value;
                StructuralTypeID = value?.Abbreviation;
            }
        }
        /// <summary>
        /// Pole length
        /// Value in the double? is in <Current Displayable unit>, rounded
        /// </summary>
        [Ignore]
        public double? DisplayPoleLength
        {
            get
            {
                return UnitsConverter.Current.GetDisplayLengthMedium(PoleLength, UnitsConverter.PoleLengthDisplayStep);
            }
            set
            {
                PoleLength = UnitsConverter.Current.GetStorageLengthMedium(value);
            }
        }
        /// <summary>
        /// Pole length.
        /// Real value, in meters.
        /// </summary>
        public double? PoleLength
        {
            get { return m_dPoleLength; }
            set
            {
                if (Set(ref m_dPoleLength, value, nameof(PoleLength)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => DisplayPoleLength);
                    // Save in application settings as default for next time
                    ApplicationSettings.PoleLength = value;
                }
            }
        }
        /// <summary>
        /// Pole service age (years)
        /// </summary>
        [Ignore]
        public int PoleAge
        {
            get
            {
                // An unknown impregnation year is treated as 25 years of service. With a year
                // given, the age is the calendar-year difference, for example 2 for a year two
                // years back, whatever the month.
                if (ImpregnationYear == null) return 25;  // average value
                return DateTime.Today.Year - m_nImpregnationYear.Value;
            }
        }
        /// <summary>
        /// True if rains are strong
        /// </summary>
        [Ignore]
        public bool IsStrongRain
        {
            get
            {
                if (Rain == null) return false;
                return Rain.CorrespondTo(Rains.Strong);
            }
        }
        /// <summary>
        /// True if structure is a cross-beam
        /// </summary>
        [Ignore]
        public bool IsCrossBeam
        {
            get
            {
                if (StructuralType == null) return false;
                return StructuralType.CorrespondTo(StructuralTypes.CrossBeam);
            }
        }
        /// <summary>
        /// Longitude of the pole.
        /// </summary>
        public double? Longitude
        {
            get
            {
                return m_dLongitude;
            }
            set
            {
                if (Set(ref m_dLongitude, value, nameof(Longitude)))
                {
                    RaisePropertyChanged(() => HasGPSCoordinates);
                    RaisePropertyChanged(() => HasNoGPSCoordinates);
                }
            }
        }
        /// <summary>
        /// Latitude of the pole.
        /// </summary>
        public double? Latitude
        {
            get
            {
                return m_dLatitude;
            }
            set
            {
                if (Set(ref m_dLatitude, value, nameof(Latitude)))
                {
                    RaisePropertyChanged(() => HasGPSCoordinates);
                    RaisePropertyChanged(() => HasNoGPSCoordinates);
                }
            }
        }
        /// <summary>
        /// Accuracy of GPS measurement in meters.
        /// </summary>
        public double? Accuracy
        {
            get { return m_dAccuracy; }
            set { Set(ref m_dAccuracy, value, nameof(Accuracy)); }
        }
        /// <summary>
        /// GPS coordinates of the inspection point
        /// </summary>
        [Ignore]
        public bool HasGPSCoordinates
        {
            get
            {
                if (Longitude == null) return false;
                if (Latitude == null) return false;
                return true;
            }
        }
        /// <summary>
        /// Opposite of HasGPSCoordinates, see above
        /// </summary>
        [Ignore]
        public bool HasNoGPSCoordinates
        { get { return !HasGPSCoordinates; } }

        /// <summary>
        /// Says if any of the inspections from the Zone.Items is too close.
        /// </summary>
        [Ignore]
        public bool HasTooCloseNeighbour
        {
            // Scans every inspection in every line of every zone, so the cost grows with the total
            // number of stored poles each time this is read. Lines with no loaded inspections are
            // skipped.
            get
            {
                // A pole without both coordinates is never reported as too close.
                if (HasNoGPSCoordinates) return false;
                foreach (Zone zone in Zone.Items)
                {
                    foreach (Line line in zone.Lines)
                    {
                        if (line.Inspections == null) continue;
                        foreach (Inspection insp in line.Inspections)
                        {
                            if (IsTooClose(insp)) return true;
                        }
                    }
                }
                return false;
            }
        }

        #endregion

        #region Inspection data

        /// <summary>
        /// Wet ground.
        /// </summary>
        public int WetGround
        {
            get { return m_nWetGround; }
            set
            {
                if (Set(ref m_nWetGround, value, nameof(WetGround)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Mechanical Damage.
        /// </summary>
        public int MechanicalDamage
        {
            get { return m_nMechanicalDamage; }
            set
            {
                if (Set(ref m_nMechanicalDamage, value, nameof(MechanicalDamage)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Woodpecker.
        /// </summary>
        public int Woodpecker
        {
            get { return m_nWoodpecker; }
            set
            {
                if (Set(ref m_nWoodpecker, value, nameof(Woodpecker)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Cracks.
        /// </summary>
        public int Cracks
        {
            get { return m_nCracks; }
            set
            {
                if (Set(ref m_nCracks, value, nameof(Cracks)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Insects.
        /// </summary>
        public int Insects
        {
            get { return m_nInsects; }
            set
            {
                if (Set(ref m_nInsects, value, nameof(Insects)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Knots.
        /// </summary>
        public int Knots
        {
            get { return m_nKnots; }
            set
            {
                if (Set(ref m_nKnots, value, nameof(Knots)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Top decay.
        /// </summary>
        public int TopDecay
        {
            get { return m_nTopDecay; }
            set
            {
                if (Set(ref m_nTopDecay, value, nameof(TopDecay)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Carpenter ants.
        /// </summary>
        public int CarpenterAnts
        {
            get { return m_nCarpenterAnts; }
            set
            {
                if (Set(ref m_nCarpenterAnts, value, nameof(CarpenterAnts)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Butt rot.
        /// </summary>
        public int ButtRot
        {
            get { return m_nButtRot; }
            set
            {
                if (Set(ref m_nButtRot, value, nameof(ButtRot)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Fire damage.
        /// </summary>
        public int FireDamage
        {
            get { return m_nFireDamage; }
            set
            {
                if (Set(ref m_nFireDamage, value, nameof(FireDamage)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Bent pole.
        /// </summary>
        public int BentPole
        {
            get { return m_nBentPole; }
            set
            {
                if (Set(ref m_nBentPole, value, nameof(BentPole)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Lightning damage.
        /// </summary>
        public int LightningDamage
        {
            get { return m_nLightningDamage; }
            set
            {
                if (Set(ref m_nLightningDamage, value, nameof(LightningDamage)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Split top.
        /// </summary>
        public int SplitTop
        {
            get { return m_nSplitTop; }
            set
            {
                if (Set(ref m_nSplitTop, value, nameof(SplitTop)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Broken ground.
        /// </summary>
        public int BrokenGround
        {
            get { return m_nBrokenGround; }
            set
            {
                if (Set(ref m_nBrokenGround, value, nameof(BrokenGround)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Loose hardware.
        /// </summary>
        public int LooseHardware
        {
            get { return m_nLooseHardware; }
            set
            {
                if (Set(ref m_nLooseHardware, value, nameof(LooseHardware)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Termites.
        /// </summary>
        public int Termites
        {
            get { return m_nTermites; }
            set
            {
                if (Set(ref m_nTermites, value, nameof(Termites)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Vole damage.
        /// </summary>
        public int VoleDamage
        {
            get { return m_nVoleDamage; }
            set
            {
                if (Set(ref m_nVoleDamage, value, nameof(VoleDamage)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Frayed primary/neutral wire.
        /// </summary>
        public int FrayedPrimaryOrNeutralWire
        {
            get { return m_nFrayedPrimaryOrNeutralWire; }
            set
            {
                if (Set(ref m_nFrayedPrimaryOrNeutralWire, value, nameof(FrayedPrimaryOrNeutralWire)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Critical.
        /// </summary>
        public int Critical
        {
            get { return m_nCritical; }
            set
            {
                if (Set(ref m_nCritical, value, nameof(Critical)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Bad crossarm.
        /// </summary>
        public int BadCrossarm
        {
            get { return m_nBadCrossarm; }
            set
            {
                if (Set(ref m_nBadCrossarm, value, nameof(BadCrossarm)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Trim trees.
        /// </summary>
        public int TrimTrees
        {
            get { return m_nTrimTrees; }
            set
            {
                if (Set(ref m_nTrimTrees, value, nameof(TrimTrees)))
                {
                    DoPoluxCalculation();
                }
            }
        }

        /// <summary>
        /// Mechanical damage (multivariate).
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        public double? MechanicalDamageNumeric
        {
            get { return m_dMechanicalDamageNumeric; }
            set
            {
                if (Set(ref m_dMechanicalDamageNumeric, value, nameof(MechanicalDamageNumeric)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => DisplayMechanicalDamageNumeric);
                }
            }
        }
        /// <summary>
        /// Mechanical damage (multivariate).
        /// Value in the double? is in <Current Displayable unit>, rounded.
        /// </summary>
        [Ignore]
        public string DisplayMechanicalDamageNumeric
        {
            get
            {
                return UnitsConverter.Current.GetDisplayLengthSmallString(MechanicalDamageNumeric, UnitsConverter.MechanicalDamageDisplayStep);
            }
            set
            {
                MechanicalDamageNumeric = UnitsConverter.Current.GetStorageLengthSmall(value);
            }
        }
        /// <summary>
        /// MechanicalDamageNumeric converted into current display unit.
        /// Value is nullable double<Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelMechanicalDamageNumeric
        {
            get
            {
                return UnitsConverter.Current.GetDisplayLengthSmall(MechanicalDamageNumeric, UnitsConverter.MechanicalDamageDisplayStep);
            }
        }

        /// <summary>
        /// Surface decay (multivariate).
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        public double? SurfaceDecay
        {
            get { return m_dSurfaceDecay; }
            set
            {
                if (Set(ref m_dSurfaceDecay, value, nameof(SurfaceDecay)))
                {
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => DisplaySurfaceDecay);
                }
            }
        }
        /// <summary>
        /// Surface decay (multivariate).
        /// Value in the double? is in <Current Displayable unit>, rounded to the centimeter.
        /// </summary>
        [Ignore]
        public string DisplaySurfaceDecay
        {
            get
            {
                return UnitsConverter.Current.GetDisplayLengthSmallString(SurfaceDecay, UnitsConverter.SurfaceDecayDisplayStep);
            }
            set
            {
                SurfaceDecay = UnitsConverter.Current.GetStorageLengthSmall(value);
            }
        }
        /// <summary>
        /// Surface decay converted into Excel value.
        /// Value in the double? is in <Current Displayable unit>, rounded to the centimeter.
        /// </summary>
        [Ignore]
        public double? ExcelSurfaceDecay
        {
            get
            {
                return UnitsConverter.Current.GetDisplayLengthSmall(SurfaceDecay, UnitsConverter.SurfaceDecayDisplayStep);
            }
        }

        #endregion

        #region Analysis data
        /// <summary>
        /// ID of customer applying Polux
        /// </summary>
        public System.String CustomerID
        {
            get { return m_strCustomerID; }
            set { Set(ref m_strCustomerID, value, nameof(CustomerID)); }
        }
        /// <summary>
        /// Description of customer applying Polux
        /// </summary>
        public System.String CustomerDescription
        {
            get { return m_strCustomerDescription; }
            set { Set(ref m_strCustomerDescription, value, nameof(CustomerDescription)); }
        }

        // ---------------------------------------------------
        // Computed properties, quick access for measurements
        // ---------------------------------------------------
        /// <summary>
        /// Are measurements complete?
        /// </summary>
        [Ignore]
        public bool HasMeasurement
        {
            // Only the first two measurement strings are required; the third and fourth do not
            // affect this flag.
            get
            {
                if (string.IsNullOrEmpty(MeasurementString1)) return false;
                if (string.IsNullOrEmpty(MeasurementString2)) return false;
                return true;
            }
        }
        /// <summary>
        /// Polux serial number
        /// </summary>
        public System.String PoluxSerialNumber
        {
            get { return m_strPoluxSerialNumber; }
            set { Set(ref m_strPoluxSerialNumber, value, nameof(PoluxSerialNumber)); }
        }
        /// <summary>
        /// first measurement, serialized. For database.
        /// </summary>
        public string MeasurementString1
        {
            get { return m_strMeasurement1; }
            set
            {
                if (Set(ref m_strMeasurement1, value, nameof(MeasurementString1)))
                {
                    // The cached parsed measurement is dropped so GetMeasurement re-parses the new
                    // string. This must happen before DoPoluxCalculation, or the old curve would
                    // be used.
                    m_pmMeasurement1 = null;
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => HasMeasurement);
                    RaisePropertyChanged(() => Measurement1ID);
                }
            }
        }
        /// <summary>
        /// Lazily parses and caches the serialized measurement for slots 0 to 3. It returns null
        /// for an empty string or any other index. The cache is cleared by the matching
        /// MeasurementString setter.
        /// </summary>
        public PoluxMeasurement GetMeasurement(int p_nIndex)
        {
            switch (p_nIndex)
            {
                case 0:
                    if (string.IsNullOrEmpty(MeasurementString1)) return null;
                    if (m_pmMeasurement1 == null) m_pmMeasurement1 = new PoluxMeasurement(MeasurementString1);
                    return m_pmMeasurement1;
                case 1:
                    if (string.IsNullOrEmpty(MeasurementString2)) return null;
                    if (m_pmMeasurement2 == null) m_pmMeasurement2 = new PoluxMeasurement(MeasurementString2);
                    return m_pmMeasurement2;
                case 2:
                    if (string.IsNullOrEmpty(MeasurementString3)) return null;
                    if (m_pmMeasurement3 == null) m_pmMeasurement3 = new PoluxMeasurement(MeasurementString3);
                    return m_pmMeasurement3;
                case 3:
                    if (string.IsNullOrEmpty(MeasurementString4)) return null;
                    if (m_pmMeasurement4 == null) m_pmMeasurement4 = new PoluxMeasurement(MeasurementString4);
                    return m_pmMeasurement4;
                default:
                    return null;
            }
        }
        /// <summary>
        /// first measurement as programmatic instance
        /// </summary>
        [Ignore]
        public PoluxMeasurement Measurement1
        {
            get
            {
                return GetMeasurement(0);
            }
        }
        /// <summary>
        /// ID of first measurement (see PoluxMeasurement) (C131011.1.1725.0040)
        /// </summary>
        [Ignore]
        public string Measurement1ID
        {
            get
            {
                return Measurement1?.ID;
            }
        }
        /// <summary>
        /// realtime force of the first measurement
        /// </summary>
        public System.Int32? Force1
        {
            get { return m_nForce1; }
            set { Set(ref m_nForce1, value, nameof(Force1)); }
        }
        /// <summary>
        /// moisture of the first measurement
        /// </summary>
        public System.Int32? Moisture1
        {
            get { return m_nMoisture1; }
            set { Set(ref m_nMoisture1, value, nameof(Moisture1)); }
        }
        /// <summary>
        /// first sigma value
        /// </summary>
        public System.Double? Sigma1
        {
            get { return m_dSigma1; }
            set
            {
                if (Set(ref m_dSigma1, value, nameof(Sigma1)))
                {
                    RaisePropertyChanged(() => DisplaySigma1);
                }
            }
        }
        /// <summary>
        /// Formated version of Sigma1.
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplaySigma1
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(Sigma1);
            }
        }
        /// <summary>
        /// Sigma1 converted into Excel value.
        /// Value is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSigma1
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrength(Sigma1);
            }
        }
        /// <summary>
        /// first analysis text
        /// </summary>
        public System.String Analysis1
        {
            get { return m_strAnalysis1; }
            set { Set(ref m_strAnalysis1, value, nameof(Analysis1)); }
        }
        /// <summary>
        /// result of the first measurement
        /// </summary>
        public PoluxResults Result1
        {
            get { return m_prResult1; }
            set { Set(ref m_prResult1, value, nameof(Result1)); }
        }
        /// <summary>
        /// is first measurement taken only once?
        /// </summary>
        public System.Boolean IsMeasurement1Unique
        {
            get { return m_bIsMeasurement1Unique; }
            set { Set(ref m_bIsMeasurement1Unique, value, nameof(IsMeasurement1Unique)); }
        }
        /// <summary>
        /// second measurement, serialized. For database.
        /// </summary>
        public string MeasurementString2
        {
            get { return m_strMeasurement2; }
            set
            {
                if (Set(ref m_strMeasurement2, value, nameof(MeasurementString2)))
                {
                    m_pmMeasurement2 = null;
                    DoPoluxCalculation();
                    RaisePropertyChanged(() => HasMeasurement);
                    RaisePropertyChanged(() => Measurement2ID);
                }
            }
        }
        /// <summary>
        /// second measurement as programmatic instance
        /// </summary>
        [Ignore]
        public PoluxMeasurement Measurement2
        {
            get
            {
                return GetMeasurement(1);
            }
        }
        /// <summary>
        /// ID of second measurement (see PoluxMeasurement) (C131011.1.1725.0040)
        /// </summary>
        [Ignore]
        public string Measurement2ID
        {
            get
            {
                return Measurement2?.ID;
            }
        }
        /// <summary>
        /// realtime force of the second measurement
        /// </summary>
        public System.Int32? Force2
        {
            get { return m_nForce2; }
            set { Set(ref m_nForce2, value, nameof(Force2)); }
        }
        /// <summary>
        /// moisture of the second measurement
        /// </summary>
        public System.Int32? Moisture2
        {
            get { return m_nMoisture2; }
            set { Set(ref m_nMoisture2, value, nameof(Moisture2)); }
        }
        /// <summary>
        /// second sigma value
        /// </summary>
        public System.Double? Sigma2
        {
            get { return m_dSigma2; }
            set
            {
                if (Set(ref m_dSigma2, value, nameof(Sigma2)))
                {
                    RaisePropertyChanged(() => DisplaySigma2);
                }
            }
        }
        /// <summary>
        /// Formated version of Sigma2.
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplaySigma2
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(Sigma2);
            }
        }
        /// <summary>
        /// Sigma2 converted into Excel value.
        /// Value is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSigma2
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrength(Sigma2);
            }
        }
        /// <summary>
        /// second analysis text
        /// </summary>
        public System.String Analysis2
        {
            get { return m_strAnalysis2; }
            set { Set(ref m_strAnalysis2, value, nameof(Analysis2)); }
        }
        /// <summary>
        /// result of the second measurement
        /// </summary>
        public PoluxResults Result2
        {
            get { return m_prResult2; }
            set { Set(ref m_prResult2, value, nameof(Result2)); }
        }
        /// <summary>
        /// is second measurement taken only once?
        /// </summary>
        public System.Boolean IsMeasurement2Unique
        {
            get { return m_bIsMeasurement2Unique; }
            set { Set(ref m_bIsMeasurement2Unique, value, nameof(IsMeasurement2Unique)); }
        }
        /// <summary>
        /// third measurement, serialized. For database.
        /// </summary>
        public string MeasurementString3
        {
            get { return m_strMeasurement3; }
            set
            {
                if (Set(ref m_strMeasurement3, value, nameof(MeasurementString3)))
                {
                    m_pmMeasurement3 = null;
                    // The third measurement feeds the calculation only for 3-measurement
                    // customers. For 4-measurement customers its force and moisture are copied
                    // straight from the parsed curve, because the standard calculation does not
                    // read slot 2 back in that mode.
                    if (Customer.Current.MeasurementsCount == 3)    // Multivariate, 3 measurements
                    {
                        DoPoluxCalculation();
                    }
                    else if (Customer.Current.MeasurementsCount == 4)   // every Customer, 4 measurements
                    {
                        Force3 = Measurement3?.FinalForce;
                        Moisture3 = Measurement3?.Moisture;
                    }
                    RaisePropertyChanged(() => Measurement3ID);
                }
            }
        }
        /// <summary>
        /// third measurement as programmatic instance
        /// </summary>
        [Ignore]
        public PoluxMeasurement Measurement3
        {
            get
            {
                return GetMeasurement(2);
            }
        }
        /// <summary>
        /// ID of third measurement (see PoluxMeasurement) (C131011.1.1725.0040)
        /// </summary>
        [Ignore]
        public string Measurement3ID
        {
            get
            {
                return Measurement3?.ID;
            }
        }
        /// <summary>
        /// realtime force of the third measurement
        /// </summary>
        public System.Int32? Force3
        {
            get { return m_nForce3; }
            set { Set(ref m_nForce3, value, nameof(Force3)); }
        }
        /// <summary>
        /// moisture of the third measurement
        /// </summary>
        public System.Int32? Moisture3
        {
            get { return m_nMoisture3; }
            set { Set(ref m_nMoisture3, value, nameof(Moisture3)); }
        }
        /// <summary>
        /// third sigma value
        /// </summary>
        public System.Double? Sigma3
        {
            get { return m_dSigma3; }
            set
            {
                if (Set(ref m_dSigma3, value, nameof(Sigma3)))
                {
                    RaisePropertyChanged(() => DisplaySigma3);
                }
            }
        }
        /// <summary>
        /// Formated version of Sigma3.
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplaySigma3
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(Sigma3);
            }
        }
        /// <summary>
        /// Sigma3 converted into Excel value.
        /// Value is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSigma3
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrength(Sigma3);
            }
        }
        /// <summary>
        /// third analysis text
        /// </summary>
        public System.String Analysis3
        {
            get { return m_strAnalysis3; }
            set { Set(ref m_strAnalysis3, value, nameof(Analysis3)); }
        }
        /// <summary>
        /// result of the third measurement
        /// </summary>
        public PoluxResults Result3
        {
            get { return m_prResult3; }
            set { Set(ref m_prResult3, value, nameof(Result3)); }
        }
        /// <summary>
        /// is third measurement taken only once?
        /// </summary>
        public System.Boolean IsMeasurement3Unique
        {
            get { return m_bIsMeasurement3Unique; }
            set { Set(ref m_bIsMeasurement3Unique, value, nameof(IsMeasurement3Unique)); }
        }
        /// <summary>
        /// fourth measurement, serialized. For database.
        /// </summary>
        public string MeasurementString4
        {
            get { return m_strMeasurement4; }
            set
            {
                if (Set(ref m_strMeasurement4, value, nameof(MeasurementString4)))
                {
                    m_pmMeasurement4 = null;
                    // The fourth measurement never triggers a recompute. It only copies its force
                    // and moisture. DoStandardCalculation later overwrites these from the
                    // calculator when a recompute runs for a 4-measurement customer.
                    Force4 = Measurement4?.FinalForce;
                    Moisture4 = Measurement4?.Moisture;
                    RaisePropertyChanged(() => Measurement4ID);
                }
            }
        }
        /// <summary>
        /// fourth measurement as programmatic instance
        /// </summary>
        [Ignore]
        public PoluxMeasurement Measurement4
        {
            get
            {
                return GetMeasurement(3);
            }
        }
        /// <summary>
        /// ID of fourth measurement (see PoluxMeasurement) (C131011.1.1725.0040)
        /// </summary>
        [Ignore]
        public string Measurement4ID
        {
            get
            {
                return Measurement4?.ID;
            }
        }
        /// <summary>
        /// realtime force of the fourth measurement
        /// </summary>
        public System.Int32? Force4
        {
            get { return m_nForce4; }
            set { Set(ref m_nForce4, value, nameof(Force4)); }
        }
        /// <summary>
        /// moisture of the fourth measurement
        /// </summary>
        public System.Int32? Moisture4
        {
            get { return m_nMoisture4; }
            set { Set(ref m_nMoisture4, value, nameof(Moisture4)); }
        }
        /// <summary>
        /// fourth sigma value
        /// </summary>
        public System.Double? Sigma4
        {
            get { return m_dSigma4; }
            set
            {
                if (Set(ref m_dSigma4, value, nameof(Sigma4)))
                {
                    RaisePropertyChanged(() => DisplaySigma4);
                }
            }
        }
        /// <summary>
        /// Formated version of Sigma4.
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplaySigma4
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(Sigma4);
            }
        }
        /// <summary>
        /// Sigma4 converted into Excel value.
        /// Value is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSigma4
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrength(Sigma4);
            }
        }
        /// <summary>
        /// fourth analysis text
        /// </summary>
        public System.String Analysis4
        {
            get { return m_strAnalysis4; }
            set { Set(ref m_strAnalysis4, value, nameof(Analysis4)); }
        }
        /// <summary>
        /// result of the fourth measurement
        /// </summary>
        public PoluxResults Result4
        {
            get { return m_prResult4; }
            set { Set(ref m_prResult4, value, nameof(Result4)); }
        }
        /// <summary>
        /// is fourth measurement taken only once?
        /// </summary>
        public System.Boolean IsMeasurement4Unique
        {
            get { return m_bIsMeasurement4Unique; }
            set { Set(ref m_bIsMeasurement4Unique, value, nameof(IsMeasurement4Unique)); }
        }
        /// <summary>
        /// average r-value of the pole
        /// </summary>
        public System.Double? SigmaAvg
        {
            get { return m_dSigmaAvg; }
            set
            {
                if (Set(ref m_dSigmaAvg, value, nameof(SigmaAvg)))
                {
                    RaisePropertyChanged(() => DisplaySigmaAvg);
                }
            }
        }
        /// <summary>
        /// Formated version of SigmaAvg.
        /// Value in the double? is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public string DisplaySigmaAvg
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrengthString(SigmaAvg);
            }
        }
        /// <summary>
        /// SigmaAvg converted into Excel value.
        /// Value is in <Current Displayable unit>.
        /// </summary>
        [Ignore]
        public double? ExcelSigmaAvg
        {
            get
            {
                return UnitsConverter.Current.GetDisplayStrength(SigmaAvg);
            }
        }
        /// <summary>
        /// Percentage of the sigma average considering the nominal strength of the supposed species.
        /// Current strength max (preferably Max+)/sigma avg
        /// </summary>
        public int? SigmaNominalFactor
        {
            get { return m_nSigmaNominalFactor; }
            set { Set(ref m_nSigmaNominalFactor, value, nameof(SigmaNominalFactor)); }
        }
        /// <summary>
        /// maintenance result by r-value
        /// </summary>
        public PoluxResults ResultAvg
        {
            get { return m_prResultAvg; }
            set
            {
                if (Set(ref m_prResultAvg, value, nameof(ResultAvg)))
                {
                    // FinalResult, its colour and image, and IsOnlyResultCorrection have no
                    // backing fields, so they are notified from here and from the ResultCorrection
                    // setter.
                    RaisePropertyChanged(() => FinalResult);
                    RaisePropertyChanged(() => FinalResultColor);
                    RaisePropertyChanged(() => FinalResultImage);
                    RaisePropertyChanged(() => IsOnlyResultCorrection);
                }
            }
        }
        /// <summary>
        /// Maintenance result by correction.
        /// This one has priority when -1 ResultAvg is used.
        /// </summary>
        public PoluxResults ResultCorrection
        {
            get { return m_prResultCorrection; }
            set
            {
                if (Set(ref m_prResultCorrection, value, nameof(ResultCorrection)))
                {
                    RaisePropertyChanged(() => FinalResult);
                    RaisePropertyChanged(() => FinalResultColor);
                    RaisePropertyChanged(() => FinalResultImage);
                    RaisePropertyChanged(() => IsOnlyResultCorrection);
                }
            }
        }

        /// <summary>
        /// Says if only the maintenance Correction is completed,
        /// i.e. if there is no measurement and maintenance result greater than -1.
        /// </summary>
        [Ignore()]
        public bool IsOnlyResultCorrection
        {
            get
            {
                // True for poles rated by manual correction alone, with no measured curves.
                return !HasMeasurement && m_prResultCorrection != PoluxResults.Undefined;
            }
        }

        /// <summary>
        /// Result to be used for inspection validation/refusal.
        /// Priority is for Correction (ResultCorrection >= 0)
        /// </summary>
        [Ignore()]
        public PoluxResults FinalResult
        {
            get
            {
                // A correction other than Undefined always overrides the computed average result.
                if (ResultCorrection != PoluxResults.Undefined) return ResultCorrection;
                return ResultAvg;
            }
        }


        /// <summary>
        /// Maintenance image name.
        /// Something like "ResultOrange".
        /// </summary>
        [Ignore()]
        public String FinalResultImage
        {
            get
            {
                switch (FinalResult)
                {
                    case PoluxResults.Black:
                        return "ResultBlack";
                    case PoluxResults.Red:
                        {
                            // Customers with ShowNoEntryIcon show the same NoEntry icon for both
                            // Red and Orange. LightGreen and Green share one icon, and any other
                            // value maps to "None".
                            if (Customer.Current != null && Customer.Current.ShowNoEntryIcon)
                            {
                                return "NoEntry";
                            }
                            return "ResultRed";
                        }
                    case PoluxResults.Orange:
                        {
                            if (Customer.Current != null && Customer.Current.ShowNoEntryIcon)
                            {
                                return "NoEntry";
                            }
                            return "ResultOrange";
                        }
                    case PoluxResults.LightGreen:
                    case PoluxResults.Green:
                        return "ResultGreen";
                    default:
                        return "None";
                }
            }
        }
        /// <summary>
        /// Maintenance image color.
        /// Returns Xamarin.Forms.Color
        /// </summary>
        [Ignore]
        public Color FinalResultColor
        {
            get
            {
                return pgePoluxCommunication.GetMaintenanceColor(FinalResult);
            }
        }

        /// <summary>
        /// Orange threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? OrangeSigma
        {
            get { return m_dSigmaFR; }
            set { Set(ref m_dSigmaFR, value, nameof(OrangeSigma)); }
        }
        /// <summary>
        /// LightGreen threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? LightGreenSigma
        {
            get { return m_dSigmaFG; }
            set { Set(ref m_dSigmaFG, value, nameof(LightGreenSigma)); }
        }
        /// <summary>
        /// Green threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? GreenSigma
        {
            get { return m_dSigmaG; }
            set { Set(ref m_dSigmaG, value, nameof(GreenSigma)); }
        }
        /// <summary>
        /// Orange average threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? OrangeSigmaAvg
        {
            get { return m_dSigmaAvgFR; }
            set { Set(ref m_dSigmaAvgFR, value, nameof(OrangeSigmaAvg)); }
        }
        /// <summary>
        /// LightGreen average threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? LightGreenSigmaAvg
        {
            get { return m_dSigmaAvgFG; }
            set { Set(ref m_dSigmaAvgFG, value, nameof(LightGreenSigmaAvg)); }
        }
        /// <summary>
        /// Green average threshold sigma value
        /// </summary>
        [Ignore()]
        public Double? GreenSigmaAvg
        {
            get { return m_dSigmaAvgG; }
            set { Set(ref m_dSigmaAvgG, value, nameof(GreenSigmaAvg)); }
        }
        #endregion

        #region Remarks
        /// <summary>
        /// End user's own remarks
        /// </summary>
        public System.String Remarks
        {
            get { return m_strRemarks; }
            set { Set(ref m_strRemarks, value, nameof(Remarks)); }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Simple constructor for deserialization only
        /// </summary>
        public Inspection()
        {
        }

        /// <summary>
        /// Constructor for TreeView display.
        /// Title is pole number
        /// </summary>
        /// <param name="p_lLine">Line this inspection belongs to</param>
        public Inspection(Line p_lLine)
        {
            // Fields are assigned directly, bypassing the setters. This avoids recomputing and
            // writing the defaults back into ApplicationSettings while the new item is being
            // built.
            m_nLineID = p_lLine.ID;
            m_dtTime = System.DateTime.Now;
            m_nInspectorID = ApplicationSettings.InspectorID;
            m_strRainID = ApplicationSettings.RainID;
            m_dTemperature = ApplicationSettings.Temperature;
            m_dPoleLength = ApplicationSettings.PoleLength;
            m_dCircumference = ApplicationSettings.Circumference;
            // Impregnation is defaulted only for standard customers and species only for
            // multivariate ones, since each input is used by only one method.
            if (Customer.Current.IsStandardCalculation)
            {
                m_strImpregnationID = ApplicationSettings.ImpregnationID;
            }
            if (Customer.Current.IsMultivariateCalculation)
            {
                m_strSpeciesID = ApplicationSettings.SpeciesID;
            }
            m_nImpregnationYear = ApplicationSettings.ImpregnationYear;
            // Every inspection built with this constructor is added to a static list and never
            // removed here.
            m_ariItems.Add(this);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Replaces the latitude and longitude with new position.
        /// </summary>
        /// <param name="p_pNewPosition">Position with latitude and longitude</param>
        public void SetPosition(Plugin.Geolocator.Abstractions.Position p_pNewPosition)
        {
            Latitude = p_pNewPosition.Latitude;
            Longitude = p_pNewPosition.Longitude;
            Accuracy = p_pNewPosition.Accuracy;
            // HasTooCloseNeighbour has no backing field, so the change is raised explicitly after
            // the position changes.
            RaisePropertyChanged(nameof(HasTooCloseNeighbour));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// When a loading process is completed, recompute the Polux calculation
        /// </summary>
        protected override void IsLoadedChanged()
        {
            // Runs the deferred calculation once loading completes, since DoPoluxCalculation
            // returns early while IsLoaded is false.
            base.IsLoadedChanged();
            DoPoluxCalculation();
        }

        /// <summary>
        /// Central recompute, called from nearly every setter that feeds the rating. It does
        /// nothing until IsLoaded is true, so database hydration, which sets properties one by one,
        /// does not run the calculator on half-filled data; IsLoadedChanged runs it once at the end
        /// instead.
        /// </summary>
        private void DoPoluxCalculation()
        {
            if (IsLoaded == false) return;
            // Stamps the current customer's activation ID and name onto the record on each
            // recompute, so the stored inspection records which customer settings produced its
            // result. The comparisons avoid raising change notifications when nothing differs.
            if (CustomerID != Customer.Current?.ActivationID)
            {
                CustomerID = Customer.Current?.ActivationID;
            }
            if (CustomerDescription != Customer.Current?.Name)
            {
                CustomerDescription = Customer.Current?.Name;
            }
            // Any customer that is not standard is treated as multivariate; there is no third
            // path. Customer.Current is dereferenced without a null check here, unlike the two
            // lines above.
            if (Customer.Current.IsStandardCalculation)    // Standard
            {
                DoStandardCalculation();
            }
            else // Multivariate
            {
                DoMultivariateCalculation();
            }
        }

        /// <summary>
        /// Fills the shared static standard calculator from this inspection, computes, then copies
        /// per-curve and average results back into properties. Because the calculator is static and
        /// shared by every Inspection, ResetResults and ClearMeasurements must run before inputs
        /// are set, or values from the previously computed pole leak in.
        /// </summary>
        private void DoStandardCalculation()
        {
            m_scpStandardCalculator.ResetResults();
            m_scpStandardCalculator.CalcParametersID = Customer.Current.CalcParametersID;
            m_scpStandardCalculator.PoleAge = PoleAge;
            if (ImpregnationID != null)
            {
                m_scpStandardCalculator.Impregnation = Impregnation.GetItem(ImpregnationID);
            }
            else
            {
                m_scpStandardCalculator.Impregnation = null;
            }
            // Damage fields are graded integers; only a grade above 1 counts as present for the
            // standard method. For example, Insects = 1 sends false and Insects = 2 sends true.
            m_scpStandardCalculator.MoistureGround = WetGround > 1;
            m_scpStandardCalculator.StrongRain = IsStrongRain;
            m_scpStandardCalculator.Temperature = Temperature;
            m_scpStandardCalculator.Insects = Insects > 1;
            m_scpStandardCalculator.Cracks = Cracks > 1;
            m_scpStandardCalculator.Woodpecker = Woodpecker > 1;
            m_scpStandardCalculator.MechDamage = MechanicalDamage > 1;
            m_scpStandardCalculator.ClearMeasurements();
            // With 2 or 3 measurements the curves are added in order. On a cross-beam the second
            // curve is added with weight 2 instead of 1.
            if (Customer.Current.MeasurementsCount < 4)     // Every customer with 2 or 3 measurements, 
            {
                m_scpStandardCalculator.AddMeasurement(this.Measurement1, 1);
                m_scpStandardCalculator.AddMeasurement(Measurement2, IsCrossBeam ? 2 : 1);
                if (Customer.Current.MeasurementsCount == 3)    // With 3 measurements only
                {
                    m_scpStandardCalculator.AddMeasurement(Measurement3, 1);
                } // else 2 only
            }
            else      // 4 measurements
            {
                {
                    // With 4 measurements only two curves go to the calculator. The Unique flags
                    // choose which pair is used. The first flag that is false in the order 4, 3,
                    // 2, 1 decides the pair, and when all are true the first two are used.
                    if (!IsMeasurement4Unique)
                    {
                        m_scpStandardCalculator.AddMeasurement(Measurement1, 1);   // Measurement4 is missing, use two first one
                        m_scpStandardCalculator.AddMeasurement(Measurement2, 1);
                    }
                    else if (!IsMeasurement3Unique)
                    {
                        m_scpStandardCalculator.AddMeasurement(Measurement3, 1);   // Measurement3 is missing, use two last ones
                        m_scpStandardCalculator.AddMeasurement(Measurement4, 1);   // Measurement3 is missing, use two last ones
                    }
                    else if (!IsMeasurement2Unique)
                    {
                        m_scpStandardCalculator.AddMeasurement(Measurement3, 1);   // Measurement2 is missing, use two last ones
                        m_scpStandardCalculator.AddMeasurement(Measurement4, 1);   // Measurement2 is missing, use two last ones
                    }
                    else if (!IsMeasurement1Unique)
                    {
                        m_scpStandardCalculator.AddMeasurement(Measurement2, 1);   // Measurement1 is missing, use two last ones
                        m_scpStandardCalculator.AddMeasurement(Measurement3, 1);   // Measurement1 is missing, use two last ones
                    }
                    else
                    {
                        m_scpStandardCalculator.AddMeasurement(Measurement1, 1);   // Use two first ones
                        m_scpStandardCalculator.AddMeasurement(Measurement2, 1);
                    }
                }
            }
            // Compute may throw on unusable readings. The exception is swallowed so the setter
            // that triggered the recompute does not fail. The results read below then come from
            // whatever state the reset calculator holds.
            try
            {
                m_scpStandardCalculator.Compute();
                m_scpStandardCalculator.ComputeFinalDiag();
            }
            // Sometimes numbers are not usable
            catch
            {
            }
            // Individual analysis text
            Analysis1 = AnalyzeCurve(Measurement1);
            Analysis2 = AnalyzeCurve(Measurement2);
            Analysis3 = AnalyzeCurve(Measurement3);
            Analysis4 = AnalyzeCurve(Measurement4);
            // Analysis --> current result downgrade management
            PoluxResults? analysis = null;           // Exam result Worst
            int downgradeCount = 0;
            // Individual Results management
            Force1 = m_scpStandardCalculator.GetForce(0);
            Moisture1 = m_scpStandardCalculator.GetMoisture(0);
            Sigma1 = m_scpStandardCalculator.GetSigma(0);
            Result1 = GetStandardResult(0, Analysis1, ref analysis, ref downgradeCount);

            Force2 = m_scpStandardCalculator.GetForce(1);
            Moisture2 = m_scpStandardCalculator.GetMoisture(1);
            Sigma2 = m_scpStandardCalculator.GetSigma(1);
            Result2 = GetStandardResult(1, Analysis2, ref analysis, ref downgradeCount);
            // The third and fourth per-curve outputs are refreshed only for customers using that
            // many measurements. In the 4-measurement case the third slot is not read back here;
            // Force3 and Moisture3 are filled from the measurement itself in the
            // MeasurementString3 setter.
            if (Customer.Current.MeasurementsCount == 3)    // 3 mesurements customers
            {
                Force3 = m_scpStandardCalculator.GetForce(2);
                Moisture3 = m_scpStandardCalculator.GetMoisture(2);
                Sigma3 = m_scpStandardCalculator.GetSigma(2);
                Result3 = GetStandardResult(2, Analysis3, ref analysis, ref downgradeCount);
            }
            if (Customer.Current.MeasurementsCount == 4)    // Customer With 4 measurements measurements customers
            {
                Force4 = m_scpStandardCalculator.GetForce(3);
                Moisture4 = m_scpStandardCalculator.GetMoisture(3);
                Sigma4 = m_scpStandardCalculator.GetSigma(3);
                Result4 = GetStandardResult(3, Analysis4, ref analysis, ref downgradeCount);
            }
            // Final result
            SigmaAvg = m_scpStandardCalculator.SigmaAvg;
            if (SigmaAvg != null)
            {
                // The factor divides by the multivariate calculator's Nominal even on the standard
                // path, so it reflects whatever nominal that static instance last computed. When
                // either value is null, SigmaNominalFactor keeps its previous value. For example,
                // SigmaAvg 30 against a nominal 60 gives (30/60)*100 = 50.
                if (m_mcpMultivariateCalculator.Nominal != null)
                {
                    SigmaNominalFactor = (int)((SigmaAvg.Value / m_mcpMultivariateCalculator.Nominal.Value) * 100d);
                }
            }
            // Final rating rule. With no analysis downgrade, the calculator's security or
            // maintenance result is used, depending on the customer. With exactly one downgraded
            // curve, the result is Red if SigmaAvg is below ANALYSIS_RED_LIMIT (20), otherwise the
            // analysis result. With two or more downgraded curves, the result is always Red.
            if (analysis == null)     // No analysis problem
            {
                if (Customer.Current.UseSecurity)
                {
                    ResultAvg = m_scpStandardCalculator.FinalSecurity;
                }
                else
                {
                    ResultAvg = m_scpStandardCalculator.FinalMaintenance;
                }
            }
            else if (downgradeCount < 2)
            {
                // A null SigmaAvg compares false here, so a downgraded pole without an average
                // takes the analysis result, not Red.
                if (SigmaAvg < ANALYSIS_RED_LIMIT)
                {
                    ResultAvg = PoluxResults.Red;
                }
                else
                {
                    ResultAvg = analysis.Value;
                }
            }
            else
            {
                ResultAvg = PoluxResults.Red;
            }
            // Applied after the rule above, this forces Red whenever the calculator flags a red
            // curve and at least one curve was downgraded by analysis.
            if (m_scpStandardCalculator.OneCurveGivesRed && downgradeCount > 0)  // Only if a downgrade is needed for analysis text
            {
                ResultAvg = PoluxResults.Red;
            }

            // Threshold sigmas shown to the user follow the same security/maintenance choice as
            // ResultAvg, so the displayed bands match the rating scale in use.
            if (Customer.Current.UseSecurity)
            {
                OrangeSigma = m_scpStandardCalculator.SecSigmaFR;
                LightGreenSigma = m_scpStandardCalculator.SecSigmaFG;
                GreenSigma = m_scpStandardCalculator.SecSigmaG;
                OrangeSigmaAvg = m_scpStandardCalculator.SecSigmaAvgFR;
                LightGreenSigmaAvg = m_scpStandardCalculator.SecSigmaAvgFG;
                GreenSigmaAvg = m_scpStandardCalculator.SecSigmaAvgG;
            }
            else
            {
                OrangeSigma = m_scpStandardCalculator.MaintSigmaFR;
                LightGreenSigma = m_scpStandardCalculator.MaintSigmaFG;
                GreenSigma = m_scpStandardCalculator.MaintSigmaG;
                OrangeSigmaAvg = m_scpStandardCalculator.MaintSigmaAvgFR;
                LightGreenSigmaAvg = m_scpStandardCalculator.MaintSigmaAvgFG;
                GreenSigmaAvg = m_scpStandardCalculator.MaintSigmaAvgG;
            }
        }

        /// <summary>
        /// Multivariate counterpart using the shared static multivariate calculator. It uses only
        /// the first two measurements. Knots is passed as a summed diameter and
        /// MechanicalDamageNumeric and SurfaceDecay as numeric inputs, instead of the graded flags
        /// used by the standard method.
        /// </summary>
        private void DoMultivariateCalculation()
        {
            m_mcpMultivariateCalculator.ClearMeasurements();
            m_mcpMultivariateCalculator.ResetResults();
            m_mcpMultivariateCalculator.Circumference = Circumference;
            // The Knots integer is passed as a sum of diameters.
            m_mcpMultivariateCalculator.KnotsSumDiameter = (double)Knots;
            m_mcpMultivariateCalculator.AddMeasurement(Measurement1);
            m_mcpMultivariateCalculator.AddMeasurement(Measurement2);
            m_mcpMultivariateCalculator.MechanicalDamage = MechanicalDamageNumeric;
            m_mcpMultivariateCalculator.PoleAge = PoleAge;
            m_mcpMultivariateCalculator.PoleLength = PoleLength;
            m_mcpMultivariateCalculator.SpeciesID = SpeciesID;
            m_mcpMultivariateCalculator.SurfaceDecay = SurfaceDecay;
            m_mcpMultivariateCalculator.Temperature = Temperature;
            m_mcpMultivariateCalculator.Compute();

            Analysis1 = AnalyzeCurve(Measurement1);
            Analysis2 = AnalyzeCurve(Measurement2);
            // Analysis --> current result downgrade management
            PoluxResults? analysis = null;           // Exam result Worst
            int downgradeCount = 0;
            // Individual Results management
            Force1 = m_mcpMultivariateCalculator.GetCorrectedForce(0);
            // Moisture is taken directly from the measurement here, whereas the standard path
            // reads it back from the calculator.
            Moisture1 = Measurement1?.Moisture;
            Sigma1 = m_mcpMultivariateCalculator.GetSigma(0);
            Result1 = GetMultivariateResult(0, Analysis1, ref analysis, ref downgradeCount);

            Force2 = m_mcpMultivariateCalculator.GetCorrectedForce(1);
            Moisture2 = Measurement2?.Moisture;
            Sigma2 = m_mcpMultivariateCalculator.GetSigma(1);
            Result2 = GetMultivariateResult(1, Analysis2, ref analysis, ref downgradeCount);

            SigmaAvg = m_mcpMultivariateCalculator.SigmaAvg;
            if (SigmaAvg != null)
            {
                if (m_mcpMultivariateCalculator.Nominal != null)
                {
                    SigmaNominalFactor = (int)((SigmaAvg.Value / m_mcpMultivariateCalculator.Nominal.Value) * 100d);
                }
            }
            // Same downgrade rule as the standard path, except the no-downgrade result is always
            // MaintenanceAvg. There is no security variant and no extra one-red-curve override.
            if (analysis == null)     // No analysis problem
            {
                ResultAvg = m_mcpMultivariateCalculator.MaintenanceAvg;
            }
            else if (downgradeCount < 2)
            {
                if (SigmaAvg < ANALYSIS_RED_LIMIT)
                {
                    ResultAvg = PoluxResults.Red;
                }
                else
                {
                    ResultAvg = analysis.Value;
                }
            }
            else
            {
                ResultAvg = PoluxResults.Red;
            }
            OrangeSigma = m_mcpMultivariateCalculator.MaintSigmaFR;
            LightGreenSigma = m_mcpMultivariateCalculator.MaintSigmaFG;
            GreenSigma = m_mcpMultivariateCalculator.MaintSigmaG;
            // The multivariate calculator exposes only one set of thresholds, so the average
            // thresholds are filled with the same per-curve values.
            OrangeSigmaAvg = m_mcpMultivariateCalculator.MaintSigmaFR;
            LightGreenSigmaAvg = m_mcpMultivariateCalculator.MaintSigmaFG;
            GreenSigmaAvg = m_mcpMultivariateCalculator.MaintSigmaG;
        }
        /// <summary>
        /// Assuming the current position is at about 5 meters from other that one.
        /// Equivalent to the Euclidean distance in the sense it does nor consider the Earth curvature.
        /// </summary>
        /// <param name="p_iToCheck">Inspection to check for neighbouring</param>
        /// <returns>True if the GPS positions of “this” and “other” are inferior to 5e-5</returns>
        private bool IsTooClose(Inspection p_iToCheck)
        {
            // Skips comparing the inspection with itself. Items are matched by ID, so any two
            // unsaved items sharing the same default ID are also treated as the same item.
            if (p_iToCheck.ID == this.ID) return false;
            if (this.HasNoGPSCoordinates) return false;
            if (p_iToCheck.HasNoGPSCoordinates) return false;
            // The coordinates are compared per axis in raw degrees, not as a distance. Two poles
            // count as too close only if both latitude and longitude differ by less than
            // 0.00005°. At the equator that is roughly 5.5 m per axis, and the longitude span
            // shrinks further toward the poles.
            double lat = Math.Abs(p_iToCheck.Latitude.Value - this.Latitude.Value);
            double lon = Math.Abs(p_iToCheck.Longitude.Value - this.Longitude.Value);
            if (lat >= 0.00005) return false;
            if (lon >= 0.00005) return false;
            return true;
        }
        /// <summary>
        /// Analyze specified curve.
        /// ANALYSIS_DRILL if there are perturbations like the ones when drilling.
        /// ANALYSIS_END if there is a significant force at the end of the curve.
        /// ANALYSIS_ROTTEN if there is a significant rotten zone.
        /// ANALYSIS_CAVITY if there is a significant cavity (but not rotten).
        /// </summary>
        /// <param name="p_pmMeasurement">Measurement or null if not completed</param>
        /// <returns>Text of analysis items</returns>
        private string AnalyzeCurve(PoluxMeasurement p_pmMeasurement)
        {
            // Returns null, not an empty string, for a missing, invalid or zero-force curve.
            // MustDowngrade treats null as no downgrade. A curve that was analysed but had no
            // defects yields "".
            if (p_pmMeasurement == null) return null;
            if (p_pmMeasurement.IsValid == false) return null;
            if (p_pmMeasurement.FinalForce <= 0) return null;
            CurveAnalyzer curve = new CurveAnalyzer(p_pmMeasurement.SmoothForceValues);
            // The argument values set the detector sensitivity of the CurveAnalyzer. Changing them
            // changes which poles are flagged, and a flagged PXP tag downgrades the rating.
            CurveDefect endSlope = curve.GetSignificantEndSlope(-0.35, 2, 6);
            CurveDefect probableDrillCavity = curve.GetSignificantMaxtoEndSlope(-0.5, 6);
            CurveDefect rottenCavity = curve.GetRottenCavity(10, -10);
            bool rottenFromSlope = curve.GetRottenFromSlope(10, 1);
            // The rotten cavity found above is passed in so cavity detection can take it into
            // account. Only a null list skips PXC; an empty list still adds it.
            List<CurveDefect> cavities = curve.GetSignificantCavities(0, -30, 5, 2, rottenCavity);
            List<string> result = new List<string>();
            if (probableDrillCavity != null)
            {
                result.Add(ANALYSIS_DRILL);
            }
            if (rottenCavity != null || rottenFromSlope)
            {
                result.Add(ANALYSIS_ROTTEN);
            }
            if (endSlope != null)
            {
                result.Add(ANALYSIS_END);
            }
            if (cavities != null)
            {
                result.Add(ANALYSIS_CAVITY);
            }
            // Tags are space-separated in a fixed order: PXP, PXO, PXF, PXC. For example, a
            // drill-like and rotten curve gives "PXP PXO".
            return string.Join(" ", result);
        }
        /// <summary>
        /// Says if an analysis text will make the curve go to RED result
        /// </summary>
        /// <param name="p_strAnalysis">Text of analysis items</param>
        /// <returns>True if it will go RED</returns>
        private bool MustDowngrade(string p_strAnalysis)
        {
            if (p_strAnalysis == null) return false;
            // Only the drill tag (PXP) triggers a downgrade; the rotten, end and cavity tags are
            // informational here. This is a substring test, so any text containing "PXP" matches.
            return p_strAnalysis.Contains(Inspection.ANALYSIS_DRILL);
        }
        /// <summary>
        /// Get results after a downgrade from an analysis text.
        /// Counts also in p_nDowngradeCount
        /// </summary>
        /// <param name="p_nIndex">curve index (0 or 1)</param>
        /// <param name="p_strAnalysis">analysis text</param>
        /// <param name="p_prAnalysis">Worst result</param>
        /// <param name="p_nDowngradeCount">Number of downgrade for analysis</param>
        /// <returns>PoluxResult for the curve</returns>
        private PoluxResults GetMultivariateResult(int p_nIndex, string p_strAnalysis, ref PoluxResults? p_prAnalysis, ref int p_nDowngradeCount)
        {
            // A curve with no calculator result becomes Undefined before the downgrade check.
            PoluxResults result = m_mcpMultivariateCalculator.GetResult(p_nIndex) ?? PoluxResults.Undefined;
            if (MustDowngrade(p_strAnalysis))
            {
                p_nDowngradeCount++;
                // A downgraded curve becomes Red when the pole's average sigma is under 20,
                // otherwise Orange. The threshold uses the average, not this curve's own sigma. A
                // null average compares false and gives Orange.
                if (m_mcpMultivariateCalculator.SigmaAvg < ANALYSIS_RED_LIMIT)
                {
                    result = PoluxResults.Red;
                }
                else
                {
                    result = PoluxResults.Orange;
                }
                if (p_prAnalysis == null)
                {
                    p_prAnalysis = result;
                }
                else if (p_prAnalysis.Value > result)
                {
                    p_prAnalysis = result;
                }
            }
            return result;
        }

        /// <summary>
        /// Get results after a downgrade from an analysis text.
        /// Counts also in p_nDowngradeCount
        /// </summary>
        /// <param name="p_nIndex">curve index (0 or 1)</param>
        /// <param name="p_strAnalysis">analysis text</param>
        /// <param name="p_prAnalysis">Worst result</param>
        /// <param name="p_nDowngradeCount">Number of downgrade for analysis</param>
        /// <returns>PoluxResult for the curve</returns>
        private PoluxResults GetStandardResult(int p_nIndex, string p_strAnalysis, ref PoluxResults? p_prAnalysis, ref int p_nDowngradeCount)
        {
            PoluxResults result = PoluxResults.Undefined;

            // The per-curve result comes from the security or maintenance scale following the
            // customer setting, matching the scale chosen for ResultAvg.
            if (Customer.Current.UseSecurity)
            {
                result = m_scpStandardCalculator.GetSecurity(p_nIndex);
            }
            else
            {
                result = m_scpStandardCalculator.GetMaintenance(p_nIndex);
            }
            if (MustDowngrade(p_strAnalysis))
            {
                p_nDowngradeCount++;
                if (m_scpStandardCalculator.SigmaAvg < ANALYSIS_RED_LIMIT)
                {
                    result = PoluxResults.Red;
                }
                else
                {
                    result = PoluxResults.Orange;
                }
                if (p_prAnalysis == null)
                {
                    p_prAnalysis = result;
                }
                else if (p_prAnalysis.Value > result)
                {
                    p_prAnalysis = result;
                }
            }
            return result;
        }

        #endregion



    }
}
