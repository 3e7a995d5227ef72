/*
 * Chooses the first page from the startup argument. Zero or any negative value opens WelcomePage,
 * and a positive value opens MainPage with that number passed through, so App(3) shows
 * MainPage(3).
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenraLio
{
    public partial class App : Application
    {
        public App(int shallNavigate)
        {
            InitializeComponent();

            if (shallNavigate == 0)
                MainPage = new WelcomePage();
            else if (shallNavigate > 0)
                MainPage = new MainPage(shallNavigate);
            else
                MainPage = new WelcomePage();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
        public static string Data { get; set; }
    }
}
