using System;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Type de la partie resultat.
    /// </summary>
    public enum ResponseResultTypes
    {
        /// <summary>
        /// No result part is expected, so there is nothing to parse after the command echo.
        /// </summary>
        None,


        /// <summary>
        /// "OK" ou "KO".
        /// </summary>
        OKFailed,


        /// <summary>
        /// Chaine de caractère.
        /// </summary>
        String,


        /// <summary>
        /// Entier 32 bits.
        /// </summary>
        Integer,


        /// <summary>
        /// Décimal
        /// </summary>
        Double,


        /// <summary>
        /// DateTime sous la forme JJ.MM.AA à joindre avec le separateur HH:MM:SS.
        /// </summary>
        DateTime,


        /// <summary>
        /// 3 bytes sous forme de décimal.
        /// 
        /// pos 0 : l_yb = (mm <<2) | ((mm10>5)?2:0) | 1.
        /// pos 1 : m_yb = 10*(mm - 35) | ((mm25>12)?0x80:0) | 0x40
        /// pos 2 : l_dRatio
        /// </summary>
        DetectionSlope
    }
}
