/*
 * Root page of the app: a master-detail page whose menu is a Master and whose detail starts as
 * Home. It stores itself in Lib.Main and sends both the toolbar item and connectivity events to
 * Lib helpers. When a menu item is chosen, it swaps the detail page. Any exception in the
 * constructor is logged and swallowed, which can leave the page partly set up.
 */
using System;
using System.Threading.Tasks;
using System.Globalization;
using Xamarin.Forms;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace TorveNo.PRIVOVIO.Core
{
	public class Main : MasterDetailPage
	{
		public Master masterPage;
		public ContentPage detailPage;

		public Main()
		{
			try
			{
			// Sets the default culture for threads that have not set their own, so formatting
			// follows en-GB conventions.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
			NavigationPage.SetHasBackButton(this, false);

			Lib.Main = this;

			// Create menu structure.
			masterPage = new Master();
			masterPage.ListView.ItemSelected += OnItemSelected;
			Master = masterPage;

			// Create content page.
			detailPage = new Home();
			Detail = Lib.ConfigurePage(detailPage);

			// Add status menu item.
			ToolbarItems.Add(new ToolbarItem
			{
				Command = new Command(async () => await Lib.DisplayConnectivityMsg())
			});

			// Configure connection changes.
			CrossConnectivity.Current.ConnectivityChanged += async delegate (object sender, ConnectivityChangedEventArgs args)
			{
				await Lib.ConnectivityChanged();
			};

			// Check current status.
			Device.BeginInvokeOnMainThread(async () => { await Lib.ConnectivityChanged(); });

			// If we're on UWP, show the menu as a popover.
			if (Device.RuntimePlatform == "UWP")
				MasterBehavior = MasterBehavior.Popover;
			}
			catch (Exception ex)
			{
				Lib.WriteToLog("Main.Initialise", ex.Source, ex.Message);
			}
		}

		private void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			MenuItem item = (MenuItem)e.SelectedItem;

			if (item != null)
			{
				// Creates a new instance of the item's TargetType on every selection, so page
				// state is not kept between visits. The cast throws if the type is not a
				// ContentPage.
				detailPage = (ContentPage)Activator.CreateInstance(item.TargetType);
				Detail = Lib.ConfigurePage(detailPage);
				// Clearing the selection lets the same item be chosen again. It also raises
				// ItemSelected with null, which the null check above ignores.
				masterPage.ListView.SelectedItem = null;
				IsPresented = false;
			}
		}
	}
}
