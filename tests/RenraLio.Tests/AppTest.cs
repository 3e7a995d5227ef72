using System;
using System.IO;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenraLio.Tests
{
    // Runs the app on the stand-in phone, whose network goes through the stand-in internet on this test's data.
    // SSL_CERT_FILE names where the internet writes its CA (the README's test command sets it).
    public abstract class AppTest
    {
        protected const string PortalA = "https://a.school.example/ParentApp", LoginA = "[web] " + PortalA + "/ParentAppLogin.aspx";
        protected static readonly Internet.Internet Web;
        readonly StringWriter screen = new StringWriter();
        readonly Phone.Phone phone;

        static AppTest()
        {
            Web = new Internet.Internet(Path.Combine(AppContext.BaseDirectory, "data"), 0, Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:" + Web.Port);
        }

        protected AppTest()
        {
            FileSystem.AppDataDirectory = Directory.CreateTempSubdirectory().FullName;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            ConnectionClass.strWSURL = Internet.Internet.ServiceUrl;
            Console.SetOut(screen);
            phone = new Phone.Phone();
        }

        // What the phone showed for this command: its screen, and what it opened or notified on the way.
        protected string Do(string command)
        {
            screen.GetStringBuilder().Clear();
            if (command.StartsWith("start"))
                phone.Start(int.Parse(command.Substring(5)));
            else
                phone.Run(command);
            return screen.ToString();
        }

        protected string Register(string mobileNo)
        {
            Do("start 0");
            Do("type " + mobileNo);
            return Do("tap Next");
        }

        // A school saved as WelcomePage saves it, then a start.
        protected string Remember(string url)
        {
            Preferences.Set("sDB", "ADB");
            Preferences.Set("strURL", url);
            Preferences.Set("strMobileNo", "1111111111");
            return Do("start 0");
        }
    }
}
