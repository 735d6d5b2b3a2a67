/*
 * Declares platform hooks for device ID, password-keyed string encryption, and package name and
 * version.
 */
namespace WELRINEX.SoftwareLock
{
    public interface IPlatformSpecific
    {
        string GetDeviceID();
        string EncryptString(string p_strPlain, string p_strPassword);
        string GetPackageName();
        string GetPackageVersion();
    }
}
