/*
 * Builds the slide-out menu page and the MenuItem data type that its rows bind to. Six entries
 * each map a title, subtitle and icon to a page type. A template shows each entry as an icon
 * beside two stacked labels. Main subscribes to the public ListView field to react to selections.
 * A themed spacer bar sits above the list and a version label below it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
	public class Master : ContentPage
	{
		public ListView ListView;

		public Master()
		{
			List<MenuItem> menuItems = new List<MenuItem>();
			// List order is menu order. Each TargetType needs a parameterless constructor and must
			// be a ContentPage, because Main creates it with Activator and casts it.
			menuItems.Add(new MenuItem { Title = "Home", SubTitle = "Home / Information", IconSource = "menu_home.png", TargetType = typeof(Home) });
			menuItems.Add(new MenuItem { Title = "Scanner", SubTitle = "Scan new contacts", IconSource = "menu_scanner.png", TargetType = typeof(Scanner) });
			menuItems.Add(new MenuItem { Title = "Contacts", SubTitle = "Scanned contacts", IconSource = "menu_contacts.png", TargetType = typeof(Contacts) });
			menuItems.Add(new MenuItem { Title = "Stats", SubTitle = "Graphical dashboard", IconSource = "menu_stats.png", TargetType = typeof(Stats) });
			menuItems.Add(new MenuItem { Title = "Settings", SubTitle = "Application options", IconSource = "menu_settings.png", TargetType = typeof(Settings) });
			menuItems.Add(new MenuItem { Title = "About", SubTitle = "About us and this app", IconSource = "menu_about.png", TargetType = typeof(About) });

			ListView = new ListView
			{
				ItemsSource = menuItems,
				RowHeight = 70,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				SeparatorVisibility = SeparatorVisibility.None,
				ItemTemplate = new DataTemplate(() =>
				{
					// The template runs once per row. Column 0 is a fixed 60 units wide to hold
					// the 40-unit icon, and column 1 takes the rest for the text.
					Grid grid = new Grid { Padding = new Thickness(10) };
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

					Image icon = new Image { HeightRequest = 40, WidthRequest = 40 };
					// Bindings use property names as strings. Renaming a MenuItem property breaks
					// the binding without any compile error.
					icon.SetBinding(Image.SourceProperty,"IconSource");

					// The main details.
					StackLayout details = new StackLayout
					{
						Padding = new Thickness(0),
						Margin = new Thickness(0),
						Spacing = 0,
						VerticalOptions = LayoutOptions.Start
					};

					Label titleLabel = new Label { FontSize = Lib.FontSize(NamedSize.Large) };
					titleLabel.SetBinding(Label.TextProperty, "Title");
					details.Children.Add(titleLabel);

					Label subTitleLabel = new Label { FontSize = Lib.FontSize(NamedSize.Default) };
					subTitleLabel.SetBinding(Label.TextProperty, "SubTitle");
					details.Children.Add(subTitleLabel);

					// With no position given, the icon goes into column 0, row 0.
					grid.Children.Add(icon);
					grid.Children.Add(details, 1, 0);

					return new ViewCell
					{
						View = grid
					};
				})
			};

			// Add extra margins to devices with large screens.
			if ( Lib.Height > 900 )
				ListView.Margin = new Thickness(0, 10);

			Icon = "menu_icon.png";
			Title = Lib.AppTitle;

			// This label has no text. It only draws a 45-high bar in the theme colour above the
			// list.
			Label spacerLabel = new Label
			{
				HeightRequest = 45,
				BackgroundColor = Lib.ThemeColour,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			Label versionLabel = new Label
			{
				FontSize = Lib.FontSize(NamedSize.Medium),
				Text = "Powered by Galnotra Systems" + Lib.vbCrLf(1) + Lib.AppVersion,
				TextColor = Lib.ThemeColour,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center
			};

			versionLabel.Margin = new Thickness(10);

			Content = new StackLayout
			{
				Children =
				{
					spacerLabel,
					ListView,
					versionLabel
				}
			};
		}
	}

	/// <summary>
	/// Its property names must match the binding strings in Master's row template.
	/// </summary>
	public class MenuItem
	{
		public string Title { get; set; }

		public string SubTitle { get; set; }

		public string IconSource { get; set; }

		public Type TargetType { get; set; }
	}
}
