using System;

namespace WELRINEX.Polux
{
    /// <summary>
    /// Résultats possibles pour le poteau suivant le Calcul.
    /// </summary>
    public enum PoluxResults
    {
        /// <summary>
        /// Indéfini.
        /// </summary>
        Undefined = -1,


        /// <summary>
        /// Noir.
        /// </summary>
        Black = 0,


        /// <summary>
        /// Rouge.
        /// </summary>
        Red = 1,


        /// <summary>
        /// Orange.
        /// </summary>
        Orange = 2,


        /// <summary>
        /// Vert clair.
        /// </summary>
        LightGreen = 3,


        /// <summary>
        /// Vert.
        /// </summary>
        Green = 4
    }



    /// <summary>
    /// Enumération des types de Device.
    /// </summary>
    public enum DeviceTypes
    {
        /// <summary>
        /// Non défini.
        /// </summary>
        Undefined = -1,


        /// <summary>
        /// PoluxI, 2017.
        /// </summary>
        PoluxI = 0,


        /// <summary>
        /// PoluxII, 2018.
        /// </summary>
        PoluxII = 1,


        /// <summary>
        /// PoluxIII, version calibration bésure 2018-2019.
        /// </summary>
        PoluxIII = 2,


        /// <summary>
        /// Version bénure 2019, PoluxV.
        /// </summary>
        PoluxIV = 3,


        /// <summary>
        /// Version perceuse 2020.
        /// </summary>
        PoluxV = 4,


        /// <summary>
        /// Banc de calibration (2020)
        /// </summary>
        CalibrationBench = 5,
    }


    /// <summary>
    /// Type de graphe.
    /// </summary>
    public enum ChartTypes
    {
        /// <summary>
        /// Force brute (séquentiel)
        /// </summary>
        Force,

        /// <summary>
        /// Humidité brute (séquentielle)
        /// </summary>
        Moisture,

        /// <summary>
        /// Détection résistance vissage.
        /// </summary>
        ScrewPower,

        /// <summary>
        /// Détection sur tige (TGE1110)
        /// </summary>
        PinsPower

    }


    /// <summary>
    /// A partager entre tout le monde (bench, ivpoluxtag)
    /// </summary>
    internal static class Constants
    {
        // Séprateur de mesures.
        internal const char MeasurementSeparator = '\v';


        // Séparateur de lignes.
        internal const string NewLineSeparator = "\u001D";


        // Préfixe PoluxIV.
        internal const string PoluxIVNamePrefix = "POLUX_";


        // Préfixe de noms.
        internal const string PoluxVNamePrefix = "PX05-";

        // Bluetooth originel.
        internal const string OriginalBTNamePrefix = "RNBT-";


        // Préfixe de noms pour le banc.
        internal const string CalibrationBenchVPrefix = "CB05-";
    }
}
