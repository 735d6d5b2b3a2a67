/*
 * Provides Android versions of platform services through the Xamarin.Forms dependency service:
 * password-based encryption of a string to Base64, a device identifier, and the package name and
 * version. The methods share no state, except that the version lookup reuses the package name.
 */
using Android.App;
using Android.OS;
using Android.Provider;
using Android.Util;
using Java.Lang;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

[assembly: Xamarin.Forms.Dependency(typeof(WELRINEX.SoftwareLock.Droid.PlatformSpecificAndroid))]

namespace WELRINEX.SoftwareLock.Droid
{
    public class PlatformSpecificAndroid : IPlatformSpecific
    {
        private const int LENGTH = 16;
        public string EncryptString(string p_strPlain, string p_strPassword)
        {
            RijndaelManaged rm = new RijndaelManaged();
            byte[] strToEncrypt = Encoding.Unicode.GetBytes(p_strPlain);
            // The salt is the ASCII digits of the password length, so a six-character password
            // gives the salt "6".
            byte[] iv = (Encoding.ASCII.GetBytes(p_strPassword.Length.ToString()));
            PasswordDeriveBytes pwdBytes = new PasswordDeriveBytes(p_strPassword, iv);
            // Key and IV are consecutive 16-byte draws from one derivation, with the key drawn
            // first, so swapping these calls changes every ciphertext.
            ICryptoTransform encryptor = rm.CreateEncryptor(pwdBytes.GetBytes(LENGTH), pwdBytes.GetBytes(LENGTH));
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);

            cs.Write(strToEncrypt, 0, strToEncrypt.Length);
            // Writes the padded final block, which ms would lack if read before this call.
            cs.FlushFinalBlock();
            byte[] encrypted = ms.ToArray();
            ms.Close();
            cs.Close();

            return Convert.ToBase64String(encrypted);
        }
        public string GetDeviceID()
        {
            string id = Android.OS.Build.Serial;
            // The Android ID is used only when the serial is blank or "unknown". If that lookup
            // throws, the serial value is returned unchanged.
            if (id == "unknown" || string.IsNullOrWhiteSpace(id))
            {
                try
                {
                    id = Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
                }
                catch (System.Exception ex)
                {
                    Log.Warn("DeviceInfo", $"Unable to get id: {ex.ToString()}");

                }
            }
            return id;
        }
        public string GetPackageName()
        {
            return Android.App.Application.Context.PackageName;
        }
        public string GetPackageVersion()
        {
            return Android.App.Application.Context.PackageManager.GetPackageInfo(GetPackageName(), 0).VersionName;
        }
    }

}
