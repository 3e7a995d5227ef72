/*
 * Drives the app from start to finish on the Phone and Internet classes that AppTest sets up, with
 * one fact per behaviour: where a start lands, registering a mobile number with the web service,
 * how the portal WebView treats its links, offline handling, the back button and notifications.
 * Each test sends typed commands through Do and checks the printed screen, the page shown, saved
 * preferences and ConnectionClass fields. An alert or action sheet takes the next command as its
 * answer, so the step after one is usually Do("OK") or a button name. Static state such as
 * ConnectionClass and Web.LatestVersion is shared, which is why tests don't run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace RenraLio.Tests
{
    public class JobTests : AppTest
    {
        [Fact]
        public void Start_ShowsWelcomePage_OrTheMainPageForAPositiveNumber()
        {
            // With no school saved, start -1 lands on WelcomePage; strURL is set first so that
            // start 1 has a portal for MainPage to load.
            Do("start -1");
            Assert.IsType<WelcomePage>(Phone.Phone.Page);
            ConnectionClass.strURL = PortalA;
            Assert.Contains(LoginA, Do("start 1"));
            Assert.IsType<MainPage>(Phone.Phone.Page);
        }

        [Fact]
        public void RememberedSchool_GoesStraightToItsPortal()
        {
            Assert.Contains(LoginA, Remember(PortalA));
            Assert.IsType<MainPage>(Phone.Phone.Page);
            Assert.Equal("ADB", ConnectionClass.sDb);
        }

        [Fact]
        public void Register_OneSchool_IsSavedAndItsPortalShown()
        {
            // The expected values show that the data gives 1111111111 a single school, A School on
            // ADB, so no choice is asked and all three preferences are written.
            Assert.Contains(LoginA, Register("1111111111"));
            Assert.Equal(PortalA, Preferences.Get("strURL", ""));
            Assert.Equal("ADB", Preferences.Get("sDB", ""));
            Assert.Equal("1111111111", Preferences.Get("strMobileNo", ""));
            Assert.Equal("A School", ConnectionClass.strSchoolName);
        }

        [Fact]
        public void Register_RefusesAnEmptyOrNon10DigitNumber()
        {
            // Each refusal raises an alert that must be answered with OK before the next command
            // reaches the page; 123456789 has nine digits and 12345abcde has letters.
            Assert.Contains("ALERT ERROR: Please Enter Mobile No", Register(""));
            Do("OK");
            Do("type 123456789");
            Assert.Contains("Please Enter 10 Digit Mobile No", Do("tap Next"));
            Do("OK");
            Do("type 12345abcde");
            Assert.Contains("Please Enter 10 Digit Mobile No", Do("tap Next"));
        }

        [Fact]
        public async Task Register_EachFailedLookupHasItsAlert_AndNothingIsSaved()
        {
            // The same tap is repeated under each failure in turn: an unknown number, no network,
            // an sDb whose query fails, an sDb with no database, an outdated app version and an
            // address that is not the service.
            Assert.Contains("Mobile No is not registered", Register("9999999999"));
            Do("OK");
            Do("network off");
            Assert.Contains("Unable to connect to server", Do("tap Next"));
            Do("OK");
            Do("network on");
            ConnectionClass.sDb = "NoView";
            Assert.Contains("Connection Failure", Do("tap Next"));
            Do("OK");
            ConnectionClass.sDb = "Closed";
            Assert.Contains("INFO: Your Server is down", Do("tap Next"));
            Do("OK");
            ConnectionClass.sDb = "";
            // Service checks intVersion before strDb, so LatestVersion 16 gives the update message
            // even with an empty sDb; it goes back to 15 for the later taps.
            Web.LatestVersion = 16;
            Assert.Contains("INFO: Latest Version is available, Please Update", Do("tap Next"));
            Do("OK");
            Web.LatestVersion = 15;
            ConnectionClass.strWSURL = "https://google.com/";
            Assert.Contains("Unknown Error Occured", Do("tap Next"));
            Do("OK");
            // While the service is answering, the main thread runs what is posted to it.
            var service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            ConnectionClass.strWSURL = "http://127.0.0.1:" + ((IPEndPoint)service.LocalEndpoint).Port + "/";
            // The listener accepts the call but never answers. While the app waits, the test posts
            // to the main thread and expects that work to run within 5 seconds; once it has run,
            // disposing the connection ends the call with the Unknown Error alert.
            var free = Task.Run(() =>
            {
                using var call = service.AcceptTcpClient();
                var ran = new ManualResetEventSlim();
                Device.BeginInvokeOnMainThread(ran.Set);
                return ran.Wait(5000);
            });
            Assert.Contains("Unknown Error Occured", Do("tap Next"));
            service.Stop();
            Assert.True(await free);
            Assert.False(Preferences.ContainsKey("strMobileNo"));
        }

        [Fact]
        public void Register_SeveralSchools_AsksWhich_AndCancelStays()
        {
            // This number has two schools, so the action sheet lists Cancel and then both; Cancel
            // stays on WelcomePage with nothing saved, and a second tap picks B School by name.
            Assert.Contains("CHOOSE Select Your School? [Cancel/A School/B School]", Register("2222222222"));
            Do("Cancel");
            Assert.IsType<WelcomePage>(Phone.Phone.Page);
            Assert.False(Preferences.ContainsKey("strURL"));
            Do("tap Next");
            Assert.Contains("[web] https://b.school.example/ParentApp/ParentAppLogin.aspx", Do("B School"));
            Assert.Equal("BDB", Preferences.Get("sDB", ""));
            Assert.Equal("Staff", ConnectionClass.strUserType);
        }

        [Fact]
        public void Portal_ShowsTheLoadingFrameWhileAPageLoads_AndItsOwnPagesAreNotCancelled()
        {
            Remember(PortalA);
            var page = (MainPage)Phone.Phone.Page;
            var loading = page.FindByName<Frame>("loading");
            bool? loadingWhileNavigating = null;
            page.FindByName<WebView>("wvWebSite").Navigating += (s, e) => loadingWhileNavigating = loading.IsVisible;
            // Link 1 of the login page leads to Notice.aspx on the same portal; it must load
            // rather than be cancelled, with the frame shown during Navigating and hidden
            // afterwards.
            var screen = Do("link 1");
            Assert.Contains("[web] " + PortalA + "/Notice.aspx", screen);
            Assert.True(loadingWhileNavigating);
            Assert.False(loading.IsVisible);
        }

        [Fact]
        public void PortalLinks_DownloadsAndReportsAreSavedInTheCacheAndOpened()
        {
            Remember(PortalA);
            var homework = Path.Combine(FileSystem.CacheDirectory, "hw.txt");
            // Links 3 and 4 of the login page are a download and a report; each is expected to be
            // saved under CacheDirectory and then handed to Launcher, which prints OPENED with the
            // path.
            Assert.Contains("OPENED " + homework, Do("link 3"));
            Assert.Equal("homework\n", File.ReadAllText(homework));
            var report = Path.Combine(FileSystem.CacheDirectory, "StudentReport.pdf");
            Assert.Contains("OPENED " + report, Do("link 4"));
            Assert.StartsWith("%PDF", File.ReadAllText(report));
        }

        [Fact]
        public void PortalLinks_OtherAppsAreOpenedOutside_AndCancelledInTheWebView()
        {
            Remember(PortalA);
            string[] opened = { "tel:100", "upi://pay?pa=fees", "mailto:office@a.school.example", "https://api.whatsapp.com/send?phone=1",
                "https://us05web.zoom.us/j/1", "https://www.facebook.com/aschool", "https://news.example/a.html" };
            // Links 5 to 11 match these addresses in order; each should be printed as OPENED while
            // the WebView stays on the login page.
            for (int i = 0; i < opened.Length; i++)
            {
                var screen = Do("link " + (i + 5));
                Assert.Contains("OPENED " + opened[i] + Environment.NewLine, screen);
                Assert.Contains(LoginA, screen);
            }
        }

        [Fact]
        public void PortalLinks_WelcomeActivityForgetsTheSchool()
        {
            Remember(PortalA);
            Do("link 12");
            Assert.IsType<WelcomePage>(Phone.Phone.Page);
            Assert.False(Preferences.ContainsKey("strURL"));
            Assert.Equal("", ConnectionClass.strURL);
        }

        [Fact]
        public void Offline_LosingTheNetworkShowsTheOfflinePage_AndGettingItBackReloadsTheLogin()
        {
            Remember(PortalA);
            Assert.Contains("NO NETWORK", Do("network off"));
            Assert.Contains(LoginA, Do("network on"));
        }

        [Fact]
        public void Offline_AFailedLoadShowsTheOfflinePage_WithRetryAndNotYourInstitute()
        {
            // Nothing is expected to listen on port 1, so the first load fails and the offline
            // page shows; its link 1 retries, and link 2 leads back to WelcomePage.
            Assert.Contains("NO NETWORK", Remember("http://127.0.0.1:1/ParentApp"));
            Do("network off");
            Assert.Contains("NO NETWORK", Do("start 0"));
            Assert.Contains("NO NETWORK", Do("link 1"));
            Do("network on");
            Do("link 2");
            Assert.IsType<WelcomePage>(Phone.Phone.Page);
        }

        [Fact]
        public void Back_GoesBackInTheWebHistory_ElseAsksToExit()
        {
            // Back first goes through the WebView's history: the Phone class pops the shown
            // address and reloads the one before it, so going back is possible only after a link
            // has loaded.
            Remember(PortalA);
            Assert.Contains("Do you really want to exit?", Do("back"));
            Assert.Contains(LoginA, Do("No"));
            Do("link 1");
            Assert.Contains(LoginA, Do("back"));
            Do("link 2");
            Assert.Contains("Do you really want to exit?", Do("back"));
            Do("No");
            Do("network off");
            Assert.Contains("Do you really want to exit?", Do("back"));
        }

        [Fact]
        public void Back_OnTheWelcomePage_YesClosesTheApp()
        {
            // The phone runs as its own process so that closing the app ends only that process; a
            // fresh XDG_DATA_HOME gives it an empty data folder, so it starts on WelcomePage.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Phone.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory().FullName;
            using var phone = Process.Start(start);
            phone.StandardInput.WriteLine("back");
            phone.StandardInput.WriteLine("Yes");
            Assert.True(phone.WaitForExit(30000));
            Assert.Contains("Do you really want to exit?", phone.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void Notifications_ScheduledAndReceivedOnesAreShown()
        {
            Remember(PortalA);
            // Each tap of Notification should schedule a numbered notification, which the Phone
            // class prints; notify raises NotificationReceived with the title and message split at
            // the bar.
            Assert.Contains("NOTIFICATION Local Notification #1: You have now received 1 notifications!", Do("tap Notification"));
            Assert.Contains("NOTIFICATION Local Notification #2:", Do("tap Notification"));
            Assert.Contains("NOTIFICATION Homework: Maths is due", Do("notify Homework|Maths is due"));
        }
    }
}
