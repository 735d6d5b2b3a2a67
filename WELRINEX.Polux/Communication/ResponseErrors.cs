namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Enumération des codes d'erreurs possibles.
    /// </summary>
    public enum ResponseErrors
    {
        /// <summary>
        /// Pas d'erreur.
        /// </summary>
        None,

        /// <summary>
        /// Message endomagé.
        /// </summary>
        MessageCorrupted,


        /// <summary>
        /// Opération échouée.
        /// </summary>
        OperationFailed,


        /// <summary>
        /// Résultat inattendu.
        /// </summary>
        WrongResult,


        /// <summary>
        /// Mauvais retour de code.
        /// </summary>
        WrongCode,


        /// <summary>
        /// Nécessite d'être redémarré.
        /// </summary>
        PoluxNeedsReset
    }
}
