using SQLite;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(BralaDex.Droid.PlatformSpecific))]

namespace BralaDex.Droid
{
    /// <summary>
    /// Android side of BralaDex.Services.IPlatformSpecific: the SQLite database and the clipboard.
    /// </summary>
    public class PlatformSpecific : Services.IPlatformSpecific
    {
        /// <summary>
        /// Opens (and creates when missing) the database file at the given path.
        /// </summary>
        public SQLiteConnection GetSQLiteConnection(string p_strDatabaseFileName)
        {
            return new SQLiteConnection(p_strDatabaseFileName);
        }

        public void CopyToClipboard(string p_strText)
        {
            Clipboard.SetTextAsync(p_strText);
        }
    }
}
