/*
 * Lets shared code ask the platform to close the app.
 */
namespace RenraLio
{
    public interface IAndroidMethods
    {
        void CloseApp();
    }
}
