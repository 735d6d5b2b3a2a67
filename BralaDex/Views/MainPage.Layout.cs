/*
 * Builds the main page's view tree in code: a header, zone and line pickers with action buttons,
 * an inspection list with tools, and a main-menu overlay. Controls bind by path to the page's
 * binding context, which supplies their data and commands. The overlay spans both rows of the main
 * grid, covering the selection and inspection frames.
 */
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BralaDex.Views.Extensions;
using Xamarin.Essentials;
using BralaDex.Models;
using BralaDex.Views.Controls;
using BralaDex.Views.Converters;

namespace BralaDex.Views
{
	public partial class MainPage : ContentPage
	{
		private void InitializeComponent()
		{
			var svgConverter = (IValueConverter)Application.Current.Resources["SVGToImageSourceConverter"];

			Title = "Main page";
			Resources = new ResourceDictionary
			{
				{ "m_cPoleNumber", new PoleNumberConverter() },
				{ "m_cImpregnationName", new ImpregnationNameConverter() },
				{ "m_cSpeciesName", new SpeciesNameConverter() }
			};

			// Header: main menu button and application / customer description
			var mainMenuButton = CreateImageButton("MainMenu", 40, "DisplayMainMenuCommand", svgConverter);
			mainMenuButton.HorizontalOptions = LayoutOptions.Center;

			var descriptionLabel = new Label
			{
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			descriptionLabel.SetBinding(Label.TextProperty, new Binding(".", source: App.SoftwareDescription));

			var customerLabel = new Label
			{
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			customerLabel.SetBinding(Label.TextProperty, "CustomerName");

			var parameterLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			parameterLabel.SetBinding(Label.TextProperty, "ParameterDesignation");

			var headerTexts = new StackLayout { HorizontalOptions = LayoutOptions.CenterAndExpand };
			headerTexts.Children.Add(descriptionLabel);
			headerTexts.Children.Add(customerLabel);
			headerTexts.Children.Add(parameterLabel);

			var header = new StackLayout { Orientation = StackOrientation.Horizontal };
			header.Children.Add(mainMenuButton);
			header.Children.Add(headerTexts);

			var separator = new BoxView { HeightRequest = 1, Color = Color.Black };

			// Zone and line selection
			var selectionGrid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var zoneLabel = new Label
			{
				Text = Translate("MainPageZone"),
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			AddToGrid(selectionGrid, zoneLabel, 0, 0);

			var zonePicker = new BindablePicker
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			zonePicker.SetValue(BindablePicker.ItemsSourceProperty, Zone.Items);
			zonePicker.SetValue(BindablePicker.DisplayPropertyProperty, "Name");
			zonePicker.SetBinding(BindablePicker.SelectedItemProperty, "SelectedZone");
			AddToGrid(selectionGrid, zonePicker, 0, 1);

			AddToGrid(selectionGrid, CreatePickerButton("ClearPicker", "ClearZoneCommand", svgConverter), 0, 2);
			AddToGrid(selectionGrid, CreatePickerButton("EditPickerItem", "EditZoneCommand", svgConverter), 0, 3);
			AddToGrid(selectionGrid, CreatePickerButton("AddPickerItem", "AddZoneCommand", svgConverter), 0, 4);
			AddToGrid(selectionGrid, CreatePickerButton("DeletePickerItem", "DeleteZoneCommand", svgConverter), 0, 5);

			var lineLabel = new Label
			{
				Text = Translate("MainPageLine"),
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			AddToGrid(selectionGrid, lineLabel, 1, 0);

			var linePicker = new BindablePicker
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			linePicker.SetBinding(BindablePicker.ItemsSourceProperty, "Lines");
			linePicker.SetValue(BindablePicker.DisplayPropertyProperty, "Name");
			linePicker.SetBinding(BindablePicker.SelectedItemProperty, "SelectedLine");
			linePicker.SetBinding(VisualElement.IsEnabledProperty, "IsZoneSelected");
			AddToGrid(selectionGrid, linePicker, 1, 1);

			AddToGrid(selectionGrid, CreatePickerButton("ClearPicker", "ClearLineCommand", svgConverter), 1, 2);
			AddToGrid(selectionGrid, CreatePickerButton("EditPickerItem", "EditLineCommand", svgConverter), 1, 3);
			AddToGrid(selectionGrid, CreatePickerButton("AddPickerItem", "AddLineCommand", svgConverter), 1, 4);
			AddToGrid(selectionGrid, CreatePickerButton("DeletePickerItem", "DeleteLineCommand", svgConverter), 1, 5);

			var selectionFrame = new Frame { Content = selectionGrid };
			selectionFrame.SetBinding(VisualElement.IsVisibleProperty, "IsMainMenuHidden");
			Grid.SetRow(selectionFrame, 0);

			// Inspections list and tools
			var inspectionsGrid = new Grid();
			inspectionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			inspectionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var inspectionsFrame = new Frame
			{
				Padding = new Thickness(5),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = inspectionsGrid
			};
			inspectionsFrame.SetBinding(VisualElement.IsVisibleProperty, "IsMainMenuHidden");
			Grid.SetRow(inspectionsFrame, 1);

			var inspectionsList = new ListView { SeparatorVisibility = SeparatorVisibility.None };
			inspectionsList.SetBinding(ListView.ItemsSourceProperty, "Inspections");
			inspectionsList.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedInspection", BindingMode.TwoWay));

			var mainGrid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
			var rootLayout = new StackLayout { Padding = new Thickness(5) };

			var inspectionTemplateLoader = new InspectionItemTemplate { root = this };
			var inspectionTemplate = new DataTemplate(inspectionTemplateLoader.LoadDataTemplate);
			inspectionTemplateLoader.parentValues = new object[] { inspectionTemplate, inspectionsList, inspectionsGrid, inspectionsFrame, mainGrid, rootLayout, this };
			inspectionsList.ItemTemplate = inspectionTemplate;
			inspectionsGrid.Children.Add(inspectionsList);

			var inspectionsTools = new Grid
			{
				Padding = new Thickness(5),
				BackgroundColor = Color.Accent
			};
			Grid.SetRow(inspectionsTools, 1);
			inspectionsTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			inspectionsTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			inspectionsTools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			var addInspectionButton = CreateImageButton("Add", 30, "AddInspectionCommand", svgConverter);
			Grid.SetColumn(addInspectionButton, 0);
			inspectionsTools.Children.Add(addInspectionButton);

			var editInspectionButton = CreateImageButton("Edit", 30, "EditInspectionCommand", svgConverter);
			Grid.SetColumn(editInspectionButton, 1);
			inspectionsTools.Children.Add(editInspectionButton);

			var deleteInspectionButton = CreateImageButton("Delete", 30, "DeleteInspectionCommand", svgConverter);
			Grid.SetColumn(deleteInspectionButton, 2);
			inspectionsTools.Children.Add(deleteInspectionButton);

			inspectionsGrid.Children.Add(inspectionsTools);
			m_grdInspectionsTools = inspectionsTools;

			// Main menu overlay
			var menuGrid = new Grid
			{
				BackgroundColor = Color.FromHex("#8F000000"),
				Padding = new Thickness(0),
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			Grid.SetRow(menuGrid, 0);
			Grid.SetRowSpan(menuGrid, 2);
			menuGrid.SetBinding(VisualElement.IsVisibleProperty, "IsMainMenuVisible");
			menuGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			menuGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

			var menuList = new ListView
			{
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Start,
				RowHeight = 75,
				VerticalOptions = LayoutOptions.Start
			};
			Grid.SetRow(menuList, 0);
			menuList.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedMainMenuItem", BindingMode.TwoWay));
			menuList.SetBinding(ListView.ItemsSourceProperty, "MainMenuItems");

			var menuTemplateLoader = new MainMenuItemTemplate { root = this };
			var menuTemplate = new DataTemplate(menuTemplateLoader.LoadDataTemplate);
			menuTemplateLoader.parentValues = new object[] { menuTemplate, menuList, menuGrid, mainGrid, rootLayout, this };
			menuList.ItemTemplate = menuTemplate;
			menuGrid.Children.Add(menuList);

			mainGrid.SetBinding(VisualElement.IsVisibleProperty, "IsLoaded");
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
			mainGrid.Children.Add(selectionFrame);
			mainGrid.Children.Add(inspectionsFrame);
			mainGrid.Children.Add(menuGrid);

			rootLayout.Children.Add(header);
			rootLayout.Children.Add(separator);
			rootLayout.Children.Add(mainGrid);

			Content = rootLayout;
		}

		private static string Translate(string key)
		{
			return (string)new Localization { Text = key }.ProvideValue(null);
		}

		private static void AddToGrid(Grid grid, View view, int row, int column)
		{
			Grid.SetRow(view, row);
			Grid.SetColumn(view, column);
			grid.Children.Add(view);
		}

		private static ImageButton CreatePickerButton(string image, string commandPath, IValueConverter svgConverter)
		{
			var button = CreateImageButton(image, 25, commandPath, svgConverter);
			button.VerticalOptions = LayoutOptions.CenterAndExpand;
			return button;
		}

		private static ImageButton CreateImageButton(string image, double height, string commandPath, IValueConverter svgConverter)
		{
			var button = new ImageButton { HeightRequest = height };
			// The image name is the binding source, and the converter gets the height as an
			// invariant-culture string (25 becomes "25"), so the text does not depend on the
			// device locale.
			button.SetBinding(ImageButton.SourceProperty, new Binding(".", converter: svgConverter, converterParameter: height.ToString(CultureInfo.InvariantCulture), source: image));
			button.SetBinding(ImageButton.CommandProperty, commandPath);
			return button;
		}
	}
}
