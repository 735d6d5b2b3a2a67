/*
 * Builds the main menu's row template: a horizontal stack holding an icon button and a label, all
 * bound to the row item's properties, with a tap anywhere on the row running the item's Command.
 * The icon's image converter is looked up by key in the page's resources, then in the
 * application's.
 */
using Xamarin.Forms;

using BralaDex.Views.Extensions;

using BralaDex.Models;
using System.Timers;

namespace BralaDex.Views
{
	public partial class MainPage : ContentPage
	{
		private DataTemplate CreateMainMenuItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var itemLayout = new StackLayout
				{
					Padding = new Thickness(5),
					Orientation = StackOrientation.Horizontal,
					BackgroundColor = Color.FromHex("#01000000")
				};

				var tapGesture = new TapGestureRecognizer();
				tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "Command");
				itemLayout.GestureRecognizers.Add(tapGesture);

				var iconButton = new ImageButton
				{
					HeightRequest = 40,
					VerticalOptions = LayoutOptions.CenterAndExpand
				};
				// The converter parameter "40" matches the button's HeightRequest of 40.
				iconButton.SetBinding(ImageButton.SourceProperty,
					new Binding("Svg", converter: FindConverter("SVGToImageSourceConverter"), converterParameter: "40"));
				// The icon binds its own DeleteInspectionCommand, separate from the row's Command.
				iconButton.SetBinding(ImageButton.CommandProperty, "DeleteInspectionCommand");
				itemLayout.Children.Add(iconButton);

				var textLabel = new Label
				{
					FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
					VerticalOptions = LayoutOptions.CenterAndExpand,
					Margin = new Thickness(10, 0, 0, 0)
				};
				textLabel.SetBinding(Label.TextProperty, "Text");
				itemLayout.Children.Add(textLabel);

				return new ViewCell { View = itemLayout };
			});
		}

		private IValueConverter FindConverter(string key)
		{
			object converter;
			// Page resources win over application resources for the same key; a found value that
			// isn't an IValueConverter returns null without checking the application.
			if (Resources != null && Resources.TryGetValue(key, out converter))
				return converter as IValueConverter;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out converter))
				return converter as IValueConverter;
			// Reached when neither dictionary has the key, so the binding gets no converter.
			return null;
		}
	}
}
