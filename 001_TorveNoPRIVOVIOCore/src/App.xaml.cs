using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core
{
    public class App : Application
    {
        public App()
        {
            
            // The splash screen is wrapped by Lib.ConfigurePage before it becomes the main page,
            // so it gets the same page setup as other screens.
            MainPage = Lib.ConfigurePage(new SplashScreen(false)) ;
        }


        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
