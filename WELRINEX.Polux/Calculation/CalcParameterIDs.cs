namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// Identifiants de paramètres.
    /// </summary>
    public enum CalcParameterIDs
    {
        /// <summary>
        /// Générique sans contexte.
        /// </summary>
        Generic = 0,


        /// <summary>
        /// Entretien France.
        /// </summary>
        FranceMaintenance = 1,


        /// <summary>
        /// France Before ascension.
        /// </summary>
        FranceBeforeAscension = 2,


        /// <summary>
        /// France FranceTéléCom.
        /// </summary>
        FranceTelecom = 3,


        /// <summary>
        /// Allemagne.
        /// </summary>
        Germany = 4,


        /// <summary>
        /// Feuillus 25.
        /// </summary>
        HardWood25 = 5,


        /// <summary>
        /// Feuillus 30.
        /// </summary>
        HardWood30 = 6,


        /// <summary>
        /// France en stock.
        /// </summary>
        FranceOnStock = 7,


        /// <summary>
        /// Multivariate.
        /// </summary>
        Multivariate = 8,


        /// <summary>
        /// Orange.
        /// </summary>
        Orange = 9,


        /// <summary>
        /// Switzerland (2023).
        /// </summary>
        Switzerland = 10,


        /// <summary>
        /// Feuillu et Résineux mélangés.
        /// </summary>
        HardAndSoftWood = 11,


        /// <summary>
        /// UTE (three measurements a pole).
        /// </summary>
        UTE = 12,


        /// <summary>
        /// Additional damage found with the probe (cross-beam poles).
        /// </summary>
        AdditionalDamageWithProbe = 13,


        /// <summary>
        /// Weidmann (with the pole's structural type).
        /// </summary>
        Weidmann = 14
    }
}
