/*
 * Closes the app by finishing the current activity and the activities below it in its task.
 */
using Xamarin.Forms;

[assembly: Dependency(typeof(RenraLio.Droid.AndroidMethods))]
namespace RenraLio.Droid
{
    public class AndroidMethods : IAndroidMethods
    {
        public void CloseApp()
        {
            Xamarin.Essentials.Platform.CurrentActivity.FinishAffinity();
        }
    }
}
