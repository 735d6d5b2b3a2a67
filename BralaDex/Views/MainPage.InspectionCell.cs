/*
 * Builds the row template for an inspection list: each row is a ViewCell whose grid holds a large
 * pole-number label beside a stack of small detail labels, with a thin light divider underneath.
 * Labels bind by property name to the row's item, and three of them pass values through converters
 * taken from the page's Resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BralaDex.Views
{
	public partial class MainPage : ContentPage
	{
		/// <summary>
		/// The factory runs for each cell created, so every row gets its own labels, and the
		/// converter keys must already be in Resources by then.
		/// </summary>
		DataTemplate CreateInspectionItemTemplate ()
			=> new DataTemplate(() =>
				{
					var poleNumberLabel = new Label
					{
						FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
						VerticalOptions = LayoutOptions.CenterAndExpand,
						HorizontalOptions = LayoutOptions.Center,
					};
					poleNumberLabel.SetBinding(Label.TextProperty, new Binding("PoleNumber", converter: (IValueConverter)Resources["m_cPoleNumber"]));
					// Column 0 is the one-part column defined on the grid below.
					Grid.SetColumn(poleNumberLabel, 0);

					var timeLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
					// The "g" format shows Time as the current culture's short date plus short
					// time, without seconds.
					timeLabel.SetBinding(Label.TextProperty, new Binding("Time", stringFormat: "{0:g}"));

					var impregnationYearLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
					impregnationYearLabel.SetBinding(Label.TextProperty, new Binding("ImpregnationYear"));

					// The 5-unit left margin keeps this label from touching the year beside it in
					// the same horizontal row.
					var impregnationLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), Margin = new Thickness(5, 0, 0, 0) };
					impregnationLabel.SetBinding(Label.TextProperty, new Binding("Impregnation", converter: (IValueConverter)Resources["m_cImpregnationName"]));

					var speciesLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), Margin = new Thickness(5, 0, 0, 0) };
					speciesLabel.SetBinding(Label.TextProperty, new Binding("Species", converter: (IValueConverter)Resources["m_cSpeciesName"]));

					var detailsLayout = new StackLayout
					{
						Orientation = StackOrientation.Vertical,
						Spacing = 0,
						Children =
						{
							new StackLayout
							{
								Orientation = StackOrientation.Horizontal,
								Children =
								{
									timeLabel
								}
							},
							new StackLayout
							{
								Orientation = StackOrientation.Horizontal,
								Children =
								{
									impregnationYearLabel,
									impregnationLabel,
									speciesLabel
								}
							}
						}
					};
					// Column 1 is the two-part column.
					Grid.SetColumn(detailsLayout, 1);

					return new ViewCell
					{
						View = new StackLayout
						{
							Children =
							{
								new Grid
								{
									// Star and 2-Star widths split the row 1:2, so a 300-unit row
									// gives 100 to the pole number and 200 to the details.
									HorizontalOptions = LayoutOptions.FillAndExpand,
									ColumnDefinitions = 
									{
										new ColumnDefinition { Width = GridLength.Star },
										new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }
									},
									Children =
									{
										poleNumberLabel,
										detailsLayout,
									}
								},
								new BoxView { HeightRequest = 1, Color = Color.FromRgb(236, 240, 241) }
							}
						}
					};
				});
	}
}
