// Stand-in for Xamarin.Essentials Clipboard: the clipboard text is kept in memory.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        private static string m_strText;

        /// <summary>Put the text on the clipboard.</summary>
        public static Task SetTextAsync(string p_strText)
        {
            m_strText = p_strText;
            return Task.CompletedTask;
        }
        /// <summary>Get the text on the clipboard.</summary>
        public static Task<string> GetTextAsync()
        {
            return Task.FromResult(m_strText);
        }
    }
}
