/*
 * Hosts the Xamarin.Forms app in the single launcher activity and passes notification taps on to
 * the notification manager. OnCreate sets up Xamarin.Essentials and Forms before loading App, then
 * checks the intent that started it. Because the activity is single-top, a tap while it is already
 * on top arrives through OnNewIntent instead. ReceiveNotification acts only on intents that carry
 * the title extra, so an ordinary launch passes nothing on.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;

namespace RenraLio.Droid
{
    [Activity(Label = "RenraLio", Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            LoadApplication(new App(0));

            ReceiveNotification(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            ReceiveNotification(intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        // A tapped notification opens this activity with its title and message.
        void ReceiveNotification(Intent intent)
        {
            if (intent != null && intent.HasExtra(AndroidNotificationManager.TitleKey))
            {
                // The cast relies on the assembly attribute in AndroidNotificationManager, which
                // registers that class for INotificationManager.
                var manager = (AndroidNotificationManager)DependencyService.Get<INotificationManager>();
                manager.ReceiveNotification(intent.GetStringExtra(AndroidNotificationManager.TitleKey), intent.GetStringExtra(AndroidNotificationManager.MessageKey));
            }
        }
    }
}
