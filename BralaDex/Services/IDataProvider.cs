/*
 * Storage operations that the models call through App.Locator.DataProvider. They cover queries by
 * parent ID, inserts, saves and deletes of ObservableDataObject instances, and inspection counts.
 * They also cover backup, deletion and export preparation of the whole database.
 */
namespace BralaDex.Services
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using BralaDex.Models;

    public interface IDataProvider
    {
        event ProgressChangedEventHandler PrepareDataProgressChanged;

        string ToSendFolderPath { get; }
        string DatabaseFilePath { get; }

        Task<IList<Zone>> GetZonesAsync();

        Task<IList<Line>> GetLinesAsync( int p_nZoneID );

        Task<IList<Inspection>> GetInspectionsAsync( int p_nLineID );

        Task<IList<Inspector>> GetInspectorsAsync();

        /// <summary>
        /// Models set IsLoaded only after this completes, so the insert itself does not start an
        /// automatic save.
        /// </summary>
        Task AddAsync( ObservableDataObject p_odoNew );

        /// <summary>
        /// Returns the item's ID, read after the write.
        /// </summary>
        Task<int> SaveAsync( ObservableDataObject p_odoItem );

        Task<int> DeleteAsync( ObservableDataObject p_odoItem );

        /// <summary>
        /// Zone.DeleteAsync and Zone.DeleteLineAsync use these ID-based deletes instead of
        /// DeleteAsync.
        /// </summary>
        Task DeleteZoneAsync( int p_nZoneID );

        Task DeleteLineAsync( int p_nLineID );

        Task<string> BackupDatabaseAsync();

        Task DeleteDatabaseAsync();

        Task<string> PrepareDataToSendAsync();

        Task<int> GetZoneInspectionsCountAsync( int p_nZoneID );

        Task<int> GetInspectorInspectionsCountAsync( int p_nInspectorID );
    }
}
