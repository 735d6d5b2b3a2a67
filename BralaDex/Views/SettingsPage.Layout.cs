/*
 * Builds the settings page entirely in code as a scrolling stack of accented section headers,
 * separators and two-column grids of caption and input. Each input is bound by property path to
 * the page's BindingContext. The SFTP and SMB headers and grids share one separator, and each
 * header and grid is shown or hidden through its own boolean binding. Static helpers apply the
 * shared styling and grid placement.
 */
using BralaDex.Models;
using BralaDex.Views.Controls;
using BralaDex.Views.Extensions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Sections are appended in display order, so their order here is the order on screen.
        /// </summary>
        private void InitializeComponent()
        {
            var content = new StackLayout { Padding = new Thickness(5) };

            // Title bar with close button
            var titleBar = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(5),
                BackgroundColor = Color.Accent
            };
            var title = new Label
            {
                Text = Localize("SettingsPageTitle"),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            AbsoluteLayout.SetLayoutBounds(title, new Rectangle(0, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(title, AbsoluteLayoutFlags.All);
            titleBar.Children.Add(title);

            var closeButton = new ImageButton { HeightRequest = 30 };
            closeButton.SetBinding(ImageButton.SourceProperty, new Binding(".",
                converter: (IValueConverter)Application.Current.Resources["SVGToImageSourceConverter"],
                converterParameter: "30",
                source: "Close"));
            closeButton.SetBinding(ImageButton.CommandProperty, "ClosePage");
            AbsoluteLayout.SetLayoutBounds(closeButton, new Rectangle(1, -1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(closeButton, AbsoluteLayoutFlags.XProportional);
            titleBar.Children.Add(closeButton);
            content.Children.Add(titleBar);

            // General
            content.Children.Add(CreateSectionHeader("SettingsGeneral"));
            content.Children.Add(CreateSeparator());
            var generalGrid = CreateGrid(1);
            AddToGrid(generalGrid, CreateCaption("SettingsGeneralCustomer"), 0, 0);
            var customerName = new Label { VerticalOptions = LayoutOptions.Center };
            customerName.SetBinding(Label.TextProperty, "SelectedCustomer.Name");
            AddToGrid(generalGrid, customerName, 1, 0);
            AddToGrid(generalGrid, CreateCaption("SettingsGeneralDimensionsSystemOfUnits"), 0, 1);
            AddToGrid(generalGrid, CreateNamePicker(IDName.SystemsOfUnits, "SelectedDimensionsSystemOfUnits"), 1, 1);
            AddToGrid(generalGrid, CreateCaption("SettingsGeneralStrengthSystemOfUnits"), 0, 2);
            AddToGrid(generalGrid, CreateNamePicker(IDName.SystemsOfUnits, "SelectedStrengthSystemOfUnits"), 1, 2);
            AddToGrid(generalGrid, CreateCaption("SettingsGeneralTagType"), 0, 3);
            AddToGrid(generalGrid, CreateNamePicker(IDName.TagTypes, "SelectedTagType"), 1, 3);
            content.Children.Add(generalGrid);

            // Polux
            content.Children.Add(CreateSectionHeader("SettingsPoluxTitle"));
            content.Children.Add(CreateSeparator());
            var poluxGrid = CreateGrid(2);
            AddToGrid(poluxGrid, CreateCaption("SettingsPoluxCode"), 0, 0);
            var poluxCode = new ExtendEntry { VerticalOptions = LayoutOptions.Center };
            poluxCode.SetBinding(Entry.TextProperty, "PoluxCode");
            poluxCode.SetValue(InputView.MaxLengthProperty, 6);
            poluxCode.SetValue(ExtendEntry.UppercaseProperty, true);
            poluxCode.SetValue(Entry.IsPasswordProperty, true);
            AddToGrid(poluxGrid, poluxCode, 1, 0);
            content.Children.Add(poluxGrid);

            // File exchange
            var sftpHeader = CreateSectionHeader("SettingsSFTPTitle");
            sftpHeader.SetBinding(VisualElement.IsVisibleProperty, "SFTPFileExchange");
            content.Children.Add(sftpHeader);
            var smbHeader = CreateSectionHeader("SettingsSMBTitle");
            smbHeader.SetBinding(VisualElement.IsVisibleProperty, "SMBFileExchange");
            content.Children.Add(smbHeader);
            content.Children.Add(CreateSeparator());

            var sftpGrid = CreateGrid(2);
            sftpGrid.SetBinding(VisualElement.IsVisibleProperty, "SFTPFileExchange");
            AddToGrid(sftpGrid, CreateCaption("SettingsSFTPServerAddress"), 0, 0);
            AddToGrid(sftpGrid, CreateEntry("SFTPServerAddress"), 1, 0);
            AddToGrid(sftpGrid, CreateCaption("SettingsSFTPServerPort"), 0, 1);
            var sftpPort = CreateEntry("SFTPServerPort");
            sftpPort.Keyboard = Keyboard.Numeric;
            AddToGrid(sftpGrid, sftpPort, 1, 1);
            AddToGrid(sftpGrid, CreateCaption("SettingsSFTPUserName"), 0, 2);
            AddToGrid(sftpGrid, CreateEntry("SFTPUserName"), 1, 2);
            AddToGrid(sftpGrid, CreateCaption("SettingsSFTPPassword"), 0, 3);
            var sftpPassword = CreateEntry("SFTPPassword");
            sftpPassword.IsPassword = true;
            AddToGrid(sftpGrid, sftpPassword, 1, 3);
            AddToGrid(sftpGrid, CreateCaption("SettingsSFTPFolderName"), 0, 4);
            AddToGrid(sftpGrid, CreateEntry("SFTPSubFolderName"), 1, 4);
            content.Children.Add(sftpGrid);

            var smbGrid = CreateGrid(2);
            smbGrid.SetBinding(VisualElement.IsVisibleProperty, "SMBFileExchange");
            AddToGrid(smbGrid, CreateCaption("SettingsSMBServerAddress"), 0, 0);
            AddToGrid(smbGrid, CreateEntry("SMBServerAddress"), 1, 0);
            AddToGrid(smbGrid, CreateCaption("SettingsSMBUserDomain"), 0, 1);
            AddToGrid(smbGrid, CreateEntry("SMBUserDomain"), 1, 1);
            AddToGrid(smbGrid, CreateCaption("SettingsSMBUserName"), 0, 2);
            AddToGrid(smbGrid, CreateEntry("SMBUserName"), 1, 2);
            AddToGrid(smbGrid, CreateCaption("SettingsSMBPassword"), 0, 3);
            var smbPassword = CreateEntry("SMBPassword");
            smbPassword.IsPassword = true;
            AddToGrid(smbGrid, smbPassword, 1, 3);
            AddToGrid(smbGrid, CreateCaption("SettingsSMBFolderName"), 0, 4);
            AddToGrid(smbGrid, CreateEntry("SMBSubFolderName"), 1, 4);
            content.Children.Add(smbGrid);

            // GPS
            content.Children.Add(CreateSectionHeader("SettingsGPS"));
            content.Children.Add(CreateSeparator());
            var gpsGrid = CreateGrid(2);
            AddToGrid(gpsGrid, CreateCaption("Timeout"), 0, 0);
            AddToGrid(gpsGrid, CreateValueWithUnit("GPSTimeouts", "SelectedGPSTimeout", Localize("GPSTimeoutUnits")), 1, 0);
            AddToGrid(gpsGrid, CreateCaption("SettingsGPSDesiredAccuracy"), 0, 1);
            AddToGrid(gpsGrid, CreateValueWithUnit("GPSAccuracies", "SelectedGPSDesiredAccuracy", Localize("SettingsGPSDesiredAccuracyUnits")), 1, 1);
            content.Children.Add(gpsGrid);

            // Miscellaneous
            content.Children.Add(CreateSectionHeader("SettingsMiscellaneous"));
            content.Children.Add(CreateSeparator());
            var miscGrid = CreateGrid(2);
            AddToGrid(miscGrid, CreateCaption("SettingsExtendedVisual"), 0, 0);
            var extendedVisual = new Switch { VerticalOptions = LayoutOptions.Center };
            extendedVisual.SetBinding(Switch.IsToggledProperty, "ExtendedVisual");
            AddToGrid(miscGrid, extendedVisual, 1, 0);
            AddToGrid(miscGrid, CreateCaption("SettingsExcelCommentPictureHeight"), 0, 1);
            AddToGrid(miscGrid, CreateValueWithUnit("CommentPictureHeights", "SelectedExcelCommentPictureHeight", "px"), 1, 1);
            content.Children.Add(miscGrid);

            Content = new ScrollView { Content = content };
        }

        static string Localize(string key)
        {
            // Runs the XAML Localization extension from code, with a null service provider, and
            // casts its value to string.
            return (string)new Localization { Text = key }.ProvideValue(null);
        }

        static Label CreateSectionHeader(string key)
        {
            return new Label
            {
                Text = Localize(key),
                TextColor = Color.Accent,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
        }

        static BoxView CreateSeparator()
        {
            return new BoxView { Color = Color.Accent, HeightRequest = 2 };
        }

        static Grid CreateGrid(double secondColumnWeight)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // The weight is relative to the first column, so CreateGrid(2) gives the caption a
            // third of the width, and CreateGrid(1) splits the width evenly.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(secondColumnWeight, GridUnitType.Star) });
            return grid;
        }

        static void AddToGrid(Grid grid, View view, int column, int row)
        {
            Grid.SetColumn(view, column);
            Grid.SetRow(view, row);
            grid.Children.Add(view);
        }

        static Label CreateCaption(string key)
        {
            return new Label { Text = Localize(key), VerticalOptions = LayoutOptions.Center };
        }

        static Entry CreateEntry(string path)
        {
            var entry = new Entry { VerticalOptions = LayoutOptions.Center };
            entry.SetBinding(Entry.TextProperty, path);
            return entry;
        }

        static BindablePicker CreateNamePicker(object itemsSource, string selectedPath)
        {
            var picker = new BindablePicker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // Items are fixed values rather than bound, and the picker shows each item's Name.
            picker.SetValue(BindablePicker.ItemsSourceProperty, itemsSource);
            picker.SetValue(BindablePicker.DisplayPropertyProperty, "Name");
            picker.SetBinding(BindablePicker.SelectedItemProperty, selectedPath);
            return picker;
        }

        static StackLayout CreateValueWithUnit(string itemsPath, string selectedPath, string unit)
        {
            var layout = new StackLayout { Orientation = StackOrientation.Horizontal };
            var picker = new BindablePicker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // Unlike CreateNamePicker, the item list comes from a binding.
            picker.SetBinding(BindablePicker.ItemsSourceProperty, itemsPath);
            picker.SetBinding(BindablePicker.SelectedItemProperty, selectedPath);
            layout.Children.Add(picker);
            // The fixed 40 width keeps unit labels the same width in every row.
            layout.Children.Add(new Label { Text = unit, WidthRequest = 40, VerticalOptions = LayoutOptions.Center });
            return layout;
        }
    }
}
