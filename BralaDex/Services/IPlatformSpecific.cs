/*
 * Per-platform services: opening a SQLite connection for a file name, and copying text to the
 * clipboard.
 */
namespace BralaDex.Services
{
    using SQLite;

    public interface IPlatformSpecific
    {
        SQLiteConnection GetSQLiteConnection( string p_strDatabaseFileName );
        void CopyToClipboard( string p_strText );
    }
}
