// Replacement for SharpCifs.Smb.NtlmPasswordAuthentication: the domain, user and password an SmbFile logs in with.
namespace SharpCifs.Smb
{
    public class NtlmPasswordAuthentication
    {
        public NtlmPasswordAuthentication(string domain, string username, string password)
        {
            Domain = domain ?? string.Empty;
            Username = username ?? string.Empty;
            Password = password ?? string.Empty;
        }

        internal string Domain { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }
    }
}
