/*
 * Builds the About page's content each time the page appears, retrying the build when it fails.
 * CreateControls lays out a three-row grid: a top image, a middle stack of links and text, and a
 * bottom image. It puts the grid under a header and wraps it with the CF helpers. If anything
 * throws, it logs the error, shows CF's error layout and returns false so OnAppearing tries again.
 */
using System;
using Xamarin.Forms;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace TorveNo.PRIVOVIO.Core
{
	public class About : ContentPage
	{
		public About()
		{
			Title = Lib.AppTitle;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Makes at most three attempts and stops at the first success. If all three fail, the
			// page keeps the error layout from the last attempt.
			for ( int i = 1; i <= 3; i++ )
			{
				if ( CreateControls() )
					break;
			}
		}

		private Boolean CreateControls()
		{
			try
			{
				// Create contact form.
				Grid aLayout = new Grid { Padding = new Thickness(10) };

				aLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// The star row takes the leftover height, which pushes the two images to the top
				// and bottom of the page.
				aLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				aLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				// With no row or column given, the image goes into row 0, column 0.
				aLayout.Children.Add(new Image { Source = "privovio.png", Margin = new Thickness(40, 0), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start });

				StackLayout detailLayout = CF.CreateStackLayout();

				detailLayout.Children.Add(CF.CreateHyperLink("lnkPrivovio", "http://www.privovio.example/", TextAlignment.Center));
				detailLayout.Children.Add(CF.CreateLabel("lblAbout1", "This app was created on behalf of PRIVOVIO using the " +
																	  "TorveNo product by Galnotra Systems.", TextAlignment.Center, FontAttributes.None));
				detailLayout.Children.Add(CF.CreateLabel("lblAbout2", Lib.vbCrLf(1) + "For more information, visit our website " +
																	  "or contact us using the details below." + Lib.vbCrLf(2) +
																	  "+44 (0) 100 000 0000", TextAlignment.Center, FontAttributes.None));
				detailLayout.Children.Add(CF.CreateHyperLink("lnkGalnotra", "http://www.d2isystems.example/", TextAlignment.Center));
				detailLayout.Children.Add(CF.CreateEmailLink("lnkEmail", "info@d2isystems.example", TextAlignment.Center));

				// Row 1 is the star-sized middle row, so the text sits between the two images.
				aLayout.Children.Add(detailLayout, 0, 1);

				aLayout.Children.Add(new Image { Source = "galnotra.png", Margin = new Thickness(40, 0), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End }, 0, 2);

				StackLayout mainLayout = new StackLayout();

				mainLayout.Children.Add(CF.CreateHeader("About", false));
				mainLayout.Children.Add(aLayout);

				// Page content.
				Content = CF.CreateFormLayout(mainLayout);
			}
			catch ( Exception ex )
			{
				Lib.WriteToLog("About.CreateControls", ex.Source, ex.Message);
				Content = CF.FormLayoutError("About");
				// False tells OnAppearing to run another attempt if any are left.
				return false;
			}

			return true;
		}
	}
}
