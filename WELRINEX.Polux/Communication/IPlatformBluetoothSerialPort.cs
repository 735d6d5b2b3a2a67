using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Interface pour la création du port bluetooth en temps que service ( accès via DependencyService ).
    /// </summary>
    public interface IPlatformBluetoothSerialPort
    {
        /// <summary>
        /// Retourne la liste des Devices Polux.
        /// </summary>
        /// <returns></returns>
        Task<List<PoluxDevice>> GetPoluxDevicesListAsync();


        /// <summary>
        /// Ouvre le port série.
        /// </summary>
        Task OpenSerialPortAsync( string p_strDeviceID);


        /// <summary>
        /// Lit une chaine de caractères (Basée ETX).
        /// </summary>
        /// <param name="p_ctToken"></param>
        Task<string> ReadStringAsync( CancellationToken p_ctToken);


        /// <summary>
        /// Ecrit une chaine de caractères.
        /// </summary>
        /// <param name="p_strValue"></param>
        Task WriteStringAsync( string p_strValue);


        /// <summary>
        /// Ferme le port série.
        /// </summary>
        void CloseSerialPort();
    }  
}
