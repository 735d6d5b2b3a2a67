/*
 * Drives CopyProtection through its check and through an EditActivationCodePage bound to it, then
 * asserts the status, failure text, option and deadline that each entered code leaves. Tests that
 * only read state use the shared CopyProtection.Current. Tests that type a code build their own
 * lock through TypeCodeAsync, which leaves the shared instance unchanged. Each test body runs
 * through Ui.Run and waits through Ui.Until, and every entered code is refused without an
 * activation file being written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WELRINEX.SoftwareLock;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.SoftwareLock
{
    /// <summary>The licence check, always behind the check: no test makes a valid code.</summary>
    public class CopyProtectionTests
    {
        /// <summary>
        /// Flags tried against the hexadecimal option: Second is bit 1 and Third bit 2, so the
        /// option 03 holds First and Second but not Third.
        /// </summary>
        public enum Options { First = 1, Second = 2, Third = 4, Fifth = 16 }

        /// <summary>
        /// The file where an accepted code would be saved; the refusing tests assert that it does
        /// not exist afterwards.
        /// </summary>
        private static readonly string s_strCodeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ActivationCode.txt");

        /// <summary>Types the code on the activation page of a lock of its own, and waits for the check.</summary>
        private static async Task<CopyProtection> TypeCodeAsync(string p_strCode, bool p_bIsOptionMandatory = false)
        {
            // A lock of its own, so the typed code and its failed status stay out of
            // CopyProtection.Current.
            var l_cpLock = new CopyProtection { IsActivationOptionMandatory = p_bIsOptionMandatory };
            await l_cpLock.CheckActivationAsync();
            var l_pgePage = new EditActivationCodePage { BindingContext = l_cpLock };
            // The page must hold exactly one Entry in its top StackLayout; Single throws if it
            // holds none or more than one.
            Entry l_entCode = ((StackLayout)l_pgePage.Content).Children.OfType<Entry>().Single();
            // The code reaches the lock only through the page's binding; the wait below ends once
            // the lock no longer reports a pending activation.
            l_entCode.Text = p_strCode;
            await Ui.Until(() => !l_cpLock.IsActivationPending);
            return l_cpLock;
        }

        [Fact]
        public void CheckActivationWithoutCodeGivesNoCodeAndDeviceID()
        {
            Ui.Run(async () =>
            {
                Assert.False(await CopyProtection.Current.CheckActivationAsync());
                Assert.Equal(ActivationStatus.NoCode, CopyProtection.Current.ActivationStatus);
                Assert.Equal("No activation code is entered.", CopyProtection.Current.ActivationFailedDescription);
                // The device ID is ten digits or upper-case letters even before any code is
                // entered.
                Assert.Matches("^[A-Z0-9]{10}$", CopyProtection.Current.DeviceID);
            });
        }

        /// <summary>
        /// ABC fails on length, ten characters with a # fail on format, and ten lower-case letters
        /// pass the format check and fail only against the device.
        /// </summary>
        [Theory]
        [InlineData("ABC", ActivationStatus.InvalidCode, "The activation code does not have a valid length.")]
        [InlineData("ABCDE#GHIJ", ActivationStatus.InvalidFormat, "The activation code may only hold digits and upper-case letters.")]
        [InlineData("abcdefghij", ActivationStatus.InvalidCode, "The activation code does not match this device.")]
        public void EnteringAWrongCodeIsRefusedAndNotSaved(string p_strCode, ActivationStatus p_asStatus, string p_strReason)
        {
            Ui.Run(async () =>
            {
                CopyProtection l_cpLock = await TypeCodeAsync(p_strCode);
                Assert.Equal(p_asStatus, l_cpLock.ActivationStatus);
                Assert.Equal(p_strReason, l_cpLock.ActivationFailedDescription);
                Assert.True(l_cpLock.IsActivationFailed);
                Assert.False(File.Exists(s_strCodeFile));
            });
        }

        [Fact]
        public void CopyingTheDeviceIDShowsTheCopiedFlagForAWhile()
        {
            Ui.Run(async () =>
            {
                await CopyProtection.Current.CheckActivationAsync();
                CopyProtection.Current.CopyDeviceIDToClipboard.Execute(null);
                // The flag turns on after the copy, is still on a second later, and must turn off
                // within the limit of 10 given to Ui.Until.
                await Ui.Until(() => CopyProtection.Current.IsDeviceIDCopiedToClipboardVisible);
                Assert.Equal(CopyProtection.Current.DeviceID, await Xamarin.Essentials.Clipboard.GetTextAsync());
                await Task.Delay(1000);
                Assert.True(CopyProtection.Current.IsDeviceIDCopiedToClipboardVisible);
                await Ui.Until(() => !CopyProtection.Current.IsDeviceIDCopiedToClipboardVisible, 10);
            });
        }

        [Theory]
        [InlineData("unknown", false)]
        [InlineData("R58M91XK2LB", true)]
        public void DeviceIDComesFromTheSerialElseTheAndroidID(string p_strSerial, bool p_bSameForAnotherAndroidID)
        {
            // Both variables are saved here and restored in finally, so the values this test sets
            // do not reach later tests.
            string l_strSerial = Environment.GetEnvironmentVariable("BRALADEX_DEVICE_SERIAL");
            string l_strAndroidID = Environment.GetEnvironmentVariable("BRALADEX_ANDROID_ID");
            try
            {
                Environment.SetEnvironmentVariable("BRALADEX_DEVICE_SERIAL", p_strSerial);
                var l_ardIDs = Ui.Run(async () =>
                {
                    var l_ardResult = new string[2];
                    for (int i = 0; i < 2; i++)
                    {
                        // The two Android IDs differ only in their last character: with the serial
                        // unknown the device IDs differ, while with a real serial they are the
                        // same, so a known serial decides the ID.
                        Environment.SetEnvironmentVariable("BRALADEX_ANDROID_ID", "9f2e4c71b08a3d5" + i);
                        var l_cpLock = new CopyProtection();
                        Assert.False(await l_cpLock.CheckActivationAsync());
                        Assert.Equal(ActivationStatus.NoCode, l_cpLock.ActivationStatus);
                        l_ardResult[i] = l_cpLock.DeviceID;
                    }
                    return l_ardResult;
                });
                Assert.All(l_ardIDs, l_strID => Assert.Matches("^[A-Z0-9]{10}$", l_strID));
                Assert.Equal(p_bSameForAnotherAndroidID, l_ardIDs[0] == l_ardIDs[1]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRALADEX_DEVICE_SERIAL", l_strSerial);
                Environment.SetEnvironmentVariable("BRALADEX_ANDROID_ID", l_strAndroidID);
            }
        }

        /// <summary>
        /// Without a mandatory option, lengths 12, 14 and 16 pass the length check: 12 brings an
        /// option, 14 a deadline, 16 both. With the option mandatory only 12 passes, and 10 and 14
        /// fail on length.
        /// </summary>
        [Theory]
        [InlineData("ABCDEFGHIJKL", false, "The activation code does not match this device.", true, null)]
        [InlineData("ABCDEFGHIJKLMN", false, "The activation code does not match this device.", false, "2014-12-31")]
        [InlineData("ABCDEFGHIJKLMNOP", false, "The activation code does not match this device.", true, "2014-12-31")]
        [InlineData("ABCDEFGHIJKL", true, "The activation code does not match this device.", true, null)]
        [InlineData("ABCDEFGHIJ", true, "The activation code does not have a valid length.", false, null)]
        [InlineData("ABCDEFGHIJKLMN", true, "The activation code does not have a valid length.", false, null)]
        public void CodeLengthGivesOptionAndDeadline(string p_strCode, bool p_bIsOptionMandatory, string p_strReason, bool p_bHasOption, string p_strDeadline)
        {
            Ui.Run(async () =>
            {
                CopyProtection l_cpLock = await TypeCodeAsync(p_strCode, p_bIsOptionMandatory);
                // A deadline field that is no number counts from the origin, a deadline long reached: the device check refuses the code first.
                Assert.Equal(ActivationStatus.InvalidCode, l_cpLock.ActivationStatus);
                Assert.Equal(p_strReason, l_cpLock.ActivationFailedDescription);
                Assert.Equal(p_bHasOption, l_cpLock.ActivationHasOption);
                Assert.Equal(p_strDeadline, l_cpLock.ActivationDeadline?.ToString("yyyy-MM-dd"));
                Assert.False(l_cpLock.IsDemoCode);
                // Checking again after the refusal still gives false.
                Assert.False(await l_cpLock.CheckActivationAsync());
                Assert.False(File.Exists(s_strCodeFile));
            });
        }

        [Theory]
        [InlineData("03", Options.Second, true, "Full")]
        [InlineData("03", Options.Third, false, "Full")]
        [InlineData("1F", Options.Fifth | Options.First, true, "1F")]
        [InlineData("G1", Options.First, false, "G1")]
        [InlineData(null, Options.First, false, null)]
        public void OptionIsReadAsHexadecimalFlags(string p_strOption, Options p_eAsked, bool p_bContains, string p_strDescription)
        {
            Ui.Run(async () =>
            {
                var l_cpLock = new CopyProtection();
                // Asking about an option before any check throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => l_cpLock.ActivationOptionContains(p_eAsked));
                await l_cpLock.CheckActivationAsync();
                // Only 03 is given a description; 1F and G1 fall back to the option text itself,
                // and null stays null.
                l_cpLock.AddOrUpdateOptionDescription("03", "Full");
                l_cpLock.ActivationOption = p_strOption;
                // The option is read as hexadecimal flags: 1F is 31, which holds 16 and 1, while
                // G1 is no hexadecimal number and holds nothing.
                Assert.Equal(p_bContains, l_cpLock.ActivationOptionContains(p_eAsked));
                Assert.Equal(p_strDescription, l_cpLock.ActivationOptionDescription);
            });
        }
    }
}
