/*
 * Builds the settings screen in code as a single vertical stack wrapped in a scroll view, with one
 * control per setting and no labels. Every control gets its value from the page's BindingContext
 * through a string path, so the property names here must match that context exactly. A mistyped
 * path shows an empty control instead of throwing. Two nested stacks hold the SFTP and SMB
 * connection fields, and each one shows or hides itself from the same flag as its matching switch.
 * The method only builds the controls, so the page must call it before it is shown.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlFilePath("Views\\SettingsPage.xaml")]
    public partial class SettingsPage : ContentPage
    {
        private void BuildLayout()
        {
            // The toolbar item has no BindingContext of its own, so its Command resolves
            // "ClosePage" against the page's context like the other controls.
            var closeItem = new ToolbarItem { Text = "Close" };
            closeItem.SetBinding(MenuItem.CommandProperty, "ClosePage");
            ToolbarItems.Add(closeItem);

            var layout = new StackLayout();

            var customerNameEntry = new Entry();
            customerNameEntry.SetBinding(Entry.TextProperty, "SelectedCustomer.Name");
            layout.Children.Add(customerNameEntry);

            var dimensionsUnitsPicker = new Picker();
            dimensionsUnitsPicker.SetBinding(Picker.SelectedItemProperty, "SelectedDimensionsSystemOfUnits");
            layout.Children.Add(dimensionsUnitsPicker);

            var strengthUnitsPicker = new Picker();
            strengthUnitsPicker.SetBinding(Picker.SelectedItemProperty, "SelectedStrengthSystemOfUnits");
            layout.Children.Add(strengthUnitsPicker);

            var tagTypePicker = new Picker();
            tagTypePicker.SetBinding(Picker.SelectedItemProperty, "SelectedTagType");
            layout.Children.Add(tagTypePicker);

            var poluxCodeEntry = new Entry();
            poluxCodeEntry.SetBinding(Entry.TextProperty, "PoluxCode");
            layout.Children.Add(poluxCodeEntry);

            var sftpSwitch = new Switch();
            // Bound OneWay, so the switch only mirrors SFTPFileExchange. Toggling it in the UI
            // does not write the value back to the source.
            sftpSwitch.SetBinding(Switch.IsToggledProperty, "SFTPFileExchange", BindingMode.OneWay);
            layout.Children.Add(sftpSwitch);

            var smbSwitch = new Switch();
            smbSwitch.SetBinding(Switch.IsToggledProperty, "SMBFileExchange", BindingMode.OneWay);
            layout.Children.Add(smbSwitch);

            var sftpLayout = new StackLayout();
            // Visibility follows the same flag as the switch above, so the whole SFTP group
            // appears or disappears as a unit when SFTPFileExchange changes on the source.
            sftpLayout.SetBinding(IsVisibleProperty, "SFTPFileExchange", BindingMode.OneWay);

            var sftpAddressEntry = new Entry();
            sftpAddressEntry.SetBinding(Entry.TextProperty, "SFTPServerAddress");
            sftpLayout.Children.Add(sftpAddressEntry);

            // The numeric keyboard only limits what is easy to type. The text still passes through
            // the binding to SFTPServerPort, which does any conversion to a number.
            var sftpPortEntry = new Entry { Keyboard = Keyboard.Numeric };
            sftpPortEntry.SetBinding(Entry.TextProperty, "SFTPServerPort");
            sftpLayout.Children.Add(sftpPortEntry);

            var sftpUserNameEntry = new Entry();
            sftpUserNameEntry.SetBinding(Entry.TextProperty, "SFTPUserName");
            sftpLayout.Children.Add(sftpUserNameEntry);

            // IsPassword masks the typed characters on screen, but the binding still writes the
            // plain text to SFTPPassword.
            var sftpPasswordEntry = new Entry { IsPassword = true };
            sftpPasswordEntry.SetBinding(Entry.TextProperty, "SFTPPassword");
            sftpLayout.Children.Add(sftpPasswordEntry);

            var sftpSubFolderEntry = new Entry();
            sftpSubFolderEntry.SetBinding(Entry.TextProperty, "SFTPSubFolderName");
            sftpLayout.Children.Add(sftpSubFolderEntry);

            layout.Children.Add(sftpLayout);

            var smbLayout = new StackLayout();
            // Mirrors the SFTP group: the SMB fields show only while SMBFileExchange is true on
            // the source.
            smbLayout.SetBinding(IsVisibleProperty, "SMBFileExchange", BindingMode.OneWay);

            var smbAddressEntry = new Entry();
            smbAddressEntry.SetBinding(Entry.TextProperty, "SMBServerAddress");
            smbLayout.Children.Add(smbAddressEntry);

            var smbDomainEntry = new Entry();
            smbDomainEntry.SetBinding(Entry.TextProperty, "SMBUserDomain");
            smbLayout.Children.Add(smbDomainEntry);

            var smbUserNameEntry = new Entry();
            smbUserNameEntry.SetBinding(Entry.TextProperty, "SMBUserName");
            smbLayout.Children.Add(smbUserNameEntry);

            var smbPasswordEntry = new Entry { IsPassword = true };
            smbPasswordEntry.SetBinding(Entry.TextProperty, "SMBPassword");
            smbLayout.Children.Add(smbPasswordEntry);

            var smbSubFolderEntry = new Entry();
            smbSubFolderEntry.SetBinding(Entry.TextProperty, "SMBSubFolderName");
            smbLayout.Children.Add(smbSubFolderEntry);

            layout.Children.Add(smbLayout);

            var gpsTimeoutPicker = new Picker();
            // ItemsSource is bound before SelectedItem so the list exists when the selection is
            // applied, and the selected value can then match one of its items.
            gpsTimeoutPicker.SetBinding(Picker.ItemsSourceProperty, "GPSTimeouts", BindingMode.OneWay);
            gpsTimeoutPicker.SetBinding(Picker.SelectedItemProperty, "SelectedGPSTimeout");
            layout.Children.Add(gpsTimeoutPicker);

            var gpsAccuracyPicker = new Picker();
            gpsAccuracyPicker.SetBinding(Picker.ItemsSourceProperty, "GPSAccuracies", BindingMode.OneWay);
            gpsAccuracyPicker.SetBinding(Picker.SelectedItemProperty, "SelectedGPSDesiredAccuracy");
            layout.Children.Add(gpsAccuracyPicker);

            var extendedVisualSwitch = new Switch();
            // Unlike the two file-exchange switches, this one keeps the default two-way mode, so
            // toggling it writes ExtendedVisual back.
            extendedVisualSwitch.SetBinding(Switch.IsToggledProperty, "ExtendedVisual");
            layout.Children.Add(extendedVisualSwitch);

            var pictureHeightPicker = new Picker();
            pictureHeightPicker.SetBinding(Picker.ItemsSourceProperty, "CommentPictureHeights", BindingMode.OneWay);
            pictureHeightPicker.SetBinding(Picker.SelectedItemProperty, "SelectedExcelCommentPictureHeight");
            layout.Children.Add(pictureHeightPicker);

            // The scroll view lets the tall stack, which can grow further when both server groups
            // are visible, scroll on small screens.
            Content = new ScrollView { Content = layout };
        }
    }
}
