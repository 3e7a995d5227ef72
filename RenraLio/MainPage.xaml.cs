/*
 * Hosts a WebView showing the chosen school's site and decides what each navigation does. The
 * connectivity handler and the navigation-failure handler both switch the view to a built-in
 * offline page when there is no internet. The Navigating handler takes certain URLs away from the
 * WebView: it resets the app to WelcomePage, downloads files into the cache and opens them, or
 * passes phone, mail, payment and meeting links to the OS. The back button walks the web history
 * or asks before exiting. Notifications raised by the platform manager are shown again as local
 * notifications.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenraLio
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The platform notification service, resolved once in the constructor and used by the
        /// schedule button.
        /// </summary>
        private INotificationManager notificationManager;
        /// <summary>
        /// Counts button-scheduled notifications. It starts at 0, so the first one is titled #1.
        /// </summary>
        private int notificationNumber = 0;

        public MainPage(int shallNavigate)
        {
            InitializeComponent();

            // Subscribes to platform notifications before any page loads, so a notification that
            // arrives early still reaches OnNotificationReceived.
            notificationManager = DependencyService.Get<INotificationManager>();
            notificationManager.NotificationReceived += OnNotificationReceived;

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // Calls the handler once by hand with the current network state, so the first page
            // loads without waiting for a connectivity change.
            Connectivity_ConnectivityChanged(this, new ConnectivityChangedEventArgs(Connectivity.NetworkAccess, null));
        }

        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (e.NetworkAccess != NetworkAccess.Internet)
            {
                wvWebSite.Source = new HtmlWebViewSource
                {
                    Html = GetHtmlPage()
                };
            }
            else
                wvWebSite.Source = ConnectionClass.strURL + "/ParentAppLogin.aspx";
        }

        void OnScheduleClick(object sender, EventArgs e)
        {
            // The counter goes up before the text is built. The third tap gives "Local
            // Notification #3" and "You have now received 3 notifications!".
            notificationNumber++;
            string title = $"Local Notification #{notificationNumber}";
            string message = $"You have now received {notificationNumber} notifications!";
            notificationManager.ScheduleNotification(title, message);
        }

        /// <summary>
        /// Resolves the notification service again through DependencyService instead of using the
        /// notificationManager field.
        /// </summary>
        void ShowNotification(string title, string message)
        {
            DependencyService.Get<INotificationManager>().ScheduleNotification(title, message);
        }

        /// <summary>
        /// Returns true on every path, so the platform never runs its default back action. The app
        /// closes only after the user confirms the prompt.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                if (wvWebSite.CanGoBack)
                {
                    // The cast gives null when the view holds the inline offline page
                    // (HtmlWebViewSource). A null here counts as a root page and leads to the exit
                    // prompt.
                    var loc = wvWebSite.Source as UrlWebViewSource;

                    // Compares in lowercase against the app's root pages, so
                    // ".../ParentApp/Home.aspx?id=1" matches through Contains. The EndsWith checks
                    // need an exact ending, so ".../parentapp/" with a trailing slash does not
                    // match and falls through to GoBack.
                    if (loc == null || loc.Url.ToLower().EndsWith("parentapp") || loc.Url.ToLower().EndsWith("parentapp/login") || loc.Url.ToLower().EndsWith("parentapp/home") || loc.Url.ToLower().Contains("parentapp/home.aspx") || loc.Url.ToLower().Contains("parentapplogin.aspx"))
                    {
                        // The confirmation must be awaited, but this override has to return at
                        // once, so the prompt runs as a queued task on the main thread.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            var res = await DisplayAlert("Exit page?", "Do you really want to exit?", "Yes", "No");
                            if (res)
                            {
                                // On Android the app closes through a platform service. Every
                                // other platform ends the process with exit code 0.
                                if (Device.RuntimePlatform == Device.Android)
                                    DependencyService.Get<IAndroidMethods>().CloseApp();
                                else
                                    Environment.Exit(0);
                            }
                        });

                        return true;
                    }
                    else
                    {
                        // Moves one step back in the WebView's own history instead of leaving the
                        // page.
                        wvWebSite.GoBack();
                        return true;
                    }
                }
                else
                {
                    // With no web history left, the user gets the same exit confirmation as on a
                    // root page.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var res = await DisplayAlert("Exit page?", "Do you really want to exit?", "Yes", "No");
                        if (res)
                        {
                            if (Device.RuntimePlatform == Device.Android)
                                DependencyService.Get<IAndroidMethods>().CloseApp();
                            else
                                Environment.Exit(0);
                        }
                    });

                    return true;
                }
            }
            catch (Exception)
            {
                // Any error still consumes the back press, so the page stays open.
                return true;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. Page names are matched on the lowercased
        /// URL, but scheme and host prefixes are case-sensitive. Every matched branch sets e.Cancel
        /// so the WebView does not load the URL itself. A URL that matches nothing loads normally.
        /// </summary>
        private void WvWebSite_Navigating(object sender, WebNavigatingEventArgs e)
        {
            try
            {
                // The indicator is shown for every navigation. The external-link branches hide it
                // right away, and the download branches leave it visible until their completion
                // handlers hide it.
                loading.IsVisible = true;

                Task.Delay(100);

                // Switches institute: clears every stored preference and the school fields in
                // ConnectionClass, then replaces the whole page with WelcomePage. The offline
                // page's "Not your institute?" link leads here.
                if (e.Url.ToLower().Contains("welcomeactivity.aspx"))
                {
                    Preferences.Clear();

                    ConnectionClass.sDb = "";
                    ConnectionClass.strURL = "";
                    ConnectionClass.strSchoolName = "";
                    ConnectionClass.strWebURL = "";
                    ConnectionClass.strUserType = "";

                    loading.IsVisible = false;

                    Application.Current.MainPage = new WelcomePage();

                    e.Cancel = true;
                }
                else if (e.Url.ToLower().Contains("download.ashx"))
                {
                    pDownloadHomeWork(e.Url);
                    e.Cancel = true;
                }
                else if (e.Url.ToLower().Contains("parentappreportcalling.aspx")
                    || e.Url.ToLower().Contains("pafeereceipt.aspx")
                    || e.Url.ToLower().Contains("pafeerequisitionslip.aspx"))
                {
                    pDownloadReport(e.Url);
                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("tel:"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url);

                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("upi:")
                    || e.Url.StartsWith("phonepe:")
                    || e.Url.StartsWith("paytmmp:")
                    || e.Url.StartsWith("gpay:")
                    || e.Url.StartsWith("tez:")
                    || e.Url.StartsWith("credpay:"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url);

                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("mailto:"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url);

                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("https://api.whatsapp.com")
                    || e.Url.StartsWith("meet.google.com")
                    || e.Url.StartsWith("https://meet.google.com")
                    || e.Url.StartsWith("http://meet.google.com"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url);
                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("https://us05web.zoom.us")
                    || e.Url.StartsWith("http://us05web.zoom.us")
                    || e.Url.StartsWith("https://us04web.zoom.us")
                    || e.Url.StartsWith("https://us05web.zoom.us"))
                {
                    loading.IsVisible = false;
                    Launcher.OpenAsync(e.Url);
                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("https://www.facebook.com")
                    || e.Url.EndsWith("https://www.facebook.com"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url);

                    e.Cancel = true;
                }
                else if (e.Url.StartsWith("newwindow4610")
                    || e.Url.EndsWith("newwindow4610"))
                {
                    loading.IsVisible = false;

                    Launcher.OpenAsync(e.Url.Replace("newwindow4610", ""));

                    e.Cancel = true;
                }
            }
            catch (Exception er)
            {
                // The alert is not awaited, so the handler returns without waiting for the user.
                DisplayAlert("EDUCONNECT", er.Message, "OK");
            }
        }

        private void WvWebSite_Navigated(object sender, WebNavigatedEventArgs e)
        {
            try
            {
                // Hides the indicator after every finished navigation, whether it succeeded or
                // failed.
                loading.IsVisible = false;

                if (e.Result == WebNavigationResult.Failure)
                {
                    // On failure with no network, the offline page replaces the browser's error
                    // page.
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        wvWebSite.Source = new HtmlWebViewSource
                        {
                            Html = GetHtmlPage()
                        };
                    }
                    else
                    {
                        // When the OS reports network access but the load failed, the failed URL
                        // is probed directly and may block for up to the 5-second timeout. If the
                        // probe succeeds, the failed page is left as it is.
                        if (!ClassSQL.CheckInternetConnection(e.Url))
                        {
                            wvWebSite.Source = new HtmlWebViewSource
                            {
                                Html = GetHtmlPage()
                            };
                        }
                    }
                }
            }
            catch (Exception er)
            {
                DisplayAlert("EDUCONNECT INFO", er.Message, "OK");
            }
        }

        /// <summary>
        /// Downloads a report and opens it in the device's default viewer. The fixed file name
        /// means each report overwrites the last one in the cache directory.
        /// </summary>
        private async void pDownloadReport(string url)
        {
            string localFilename = "";

            try
            {
                Uri Uri = new Uri(url);

                localFilename = "StudentReport.pdf";

                System.Net.WebClient wc = new System.Net.WebClient();

                // Sends a fixed browser user-agent with the download request.
                wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

                // The completion handler writes the bytes and opens the file. It must be attached
                // before the download starts.
                wc.DownloadDataCompleted += (s, e) =>
                {
                    if (e.Error == null)
                    {
                        byte[] bytes = e.Result;

                        string filePath = System.IO.Path.Combine(FileSystem.CacheDirectory, localFilename);

                        loading.IsVisible = false;

                        System.IO.File.WriteAllBytes(filePath, bytes);
                        Launcher.OpenAsync(new OpenFileRequest() { File = new ReadOnlyFile(filePath) });
                    }
                    else
                    {
                        loading.IsVisible = false;
                        DisplayAlert("EDUCONNECTINFO", e.Error.Message, "OK");
                    }
                };

                await wc.DownloadDataTaskAsync(Uri);
            }
            catch (Exception e)
            {
                loading.IsVisible = false;

                await DisplayAlert("EDUCONNECTINFO", e.Message, "OK");
            }
        }

        /// <summary>
        /// Downloads a homework file and opens it under its own name. For
        /// ".../download.ashx?file=docs/hw1.pdf", the file is saved as "hw1.pdf" in the cache
        /// directory.
        /// </summary>
        private async void pDownloadHomeWork(string url)
        {
            string localFilename;

            try
            {
                Uri Uri = new Uri(url);

                string path2 = HttpUtility.ParseQueryString(Uri.Query).Get("file");
                // GetFileName drops any folder part of the query value, so the file always lands
                // directly in the cache directory.
                localFilename = System.IO.Path.GetFileName(path2);

                System.Net.WebClient wc = new System.Net.WebClient();

                wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

                wc.DownloadDataCompleted += (s, e) =>
                {
                    if (e.Error == null)
                    {
                        byte[] bytes = e.Result;

                        string filePath = System.IO.Path.Combine(FileSystem.CacheDirectory, localFilename);

                        System.IO.File.WriteAllBytes(filePath, bytes);

                        loading.IsVisible = false;

                        Launcher.OpenAsync(new OpenFileRequest() { File = new ReadOnlyFile(filePath) });
                    }
                    else
                    {
                        loading.IsVisible = false;
                        DisplayAlert("EDUCONNECTINFO", e.Error.Message, "OK");
                    }
                };

                await wc.DownloadDataTaskAsync(Uri);
            }
            catch (Exception)
            {
                loading.IsVisible = false;
            }
        }

        /// <summary>
        /// Builds a self-contained offline page. Its Retry link points at the current strURL login
        /// page, and its "Not your institute?" link contains welcomeactivity.aspx, which
        /// WvWebSite_Navigating turns into the switch-institute reset.
        /// </summary>
        private string GetHtmlPage()
        {
            var HtmlPage = new StringBuilder();

            HtmlPage.Append("<!DOCTYPE html>");
            HtmlPage.Append("<html lang=\"en\">");
            HtmlPage.Append("<head>");
            HtmlPage.Append("    <meta charset=\"UTF-8\">");
            HtmlPage.Append("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            HtmlPage.Append("    <meta http-equiv=\"X-UA-Compatible\" content=\"ie=edge\">");
            HtmlPage.Append("    <title>EduConnect</title>");
            HtmlPage.Append("");
            HtmlPage.Append("    <style>");
            HtmlPage.Append("        #noNetworkError{");
            HtmlPage.Append("            width: 100px;");
            HtmlPage.Append("            position: absolute;");
            HtmlPage.Append("            left: calc(50% - 50px);");
            HtmlPage.Append("            top: calc(30% - 50px);");
            HtmlPage.Append("        }");
            HtmlPage.Append("        h4,p{");
            HtmlPage.Append("            position: absolute;");
            HtmlPage.Append("            bottom: 300px;");
            HtmlPage.Append("            width: 100%;");
            HtmlPage.Append("            text-align: center;");
            HtmlPage.Append("            color: rgb(138, 0, 0);");
            HtmlPage.Append("        }");
            HtmlPage.Append("        .change{");
            HtmlPage.Append("            position: absolute;");
            HtmlPage.Append("            bottom: 288px;");
            HtmlPage.Append("            width: 100%;");
            HtmlPage.Append("            text-align: center;");
            HtmlPage.Append("            color: rgb(160, 0, 0);");
            HtmlPage.Append("        }");
            HtmlPage.Append("        .retry{");
            HtmlPage.Append("             background-color:white;");
            HtmlPage.Append("border: 0px;");
            HtmlPage.Append("font - weight: bold;");
            HtmlPage.Append("margin: auto;");
            HtmlPage.Append("position: absolute;");
            HtmlPage.Append("left: calc(50% - 40px);");
            HtmlPage.Append("bottom: 60px;");
            HtmlPage.Append("color: rgb(138, 0, 0)!important;");
            HtmlPage.Append("        }");
            HtmlPage.Append("        h4{");
            HtmlPage.Append("            bottom: 335px;");
            HtmlPage.Append("        }");
            // The icon's paths keep switching their fill between blue and red on a 2-second cycle.
            HtmlPage.Append("        #noNetworkError path{");
            HtmlPage.Append("            fill: rgb(0, 123, 255);");
            HtmlPage.Append("            animation: changeFill 2s ease-in alternate infinite;");
            HtmlPage.Append("        }");
            HtmlPage.Append("        @keyframes changeFill{");
            HtmlPage.Append("            50%{");
            HtmlPage.Append("                fill:rgb(180, 0, 0)");
            HtmlPage.Append("            }");
            HtmlPage.Append("            100%{");
            HtmlPage.Append("                fill:rgb(180, 0, 0)");
            HtmlPage.Append("            }");
            HtmlPage.Append("        }");
            HtmlPage.Append("    </style>");
            HtmlPage.Append("</head>");
            HtmlPage.Append("<body>");
            HtmlPage.Append("    <svg id=\"noNetworkError\" width=\"189\" height=\"60\" viewBox=\"0 0 189 124\" fill=\"none\" xmlns=\"www.w3.org/2000/svg\">");
            HtmlPage.Append("        <path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M41.548 11.2475C58.1672 3.65958 76.6505 -0.175868 95.3024 0.00619074C113.954 0.188248 132.339 4.38362 148.767 12.3019C165.196 20.2211 179.264 31.675 189.48 45.792L166.797 62.208C159.518 52.1492 149.195 43.5911 136.609 37.5247C124.022 31.4575 109.711 28.1482 95.0291 28.0049C80.3468 27.8615 65.9411 30.8906 53.1772 36.7183C40.4146 42.5453 29.8431 50.9144 22.2778 60.8508L0 43.8891C10.5767 29.9975 24.9274 18.836 41.548 11.2475Z\" fill=\"black\" />");
            HtmlPage.Append("        <path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M64.158 52.5227C73.7476 48.1104 84.3668 45.8985 95.051 46.0036C105.735 46.1087 116.302 48.5291 125.788 53.1366C135.275 57.7452 143.495 64.4572 149.51 72.8336L126.767 89.1664C123.668 84.8504 119.181 81.0562 113.553 78.3224C107.923 75.5875 101.457 74.0679 94.7756 74.0022C88.0942 73.9365 81.5796 75.3285 75.8618 77.9593C70.1457 80.5894 65.5391 84.3085 62.3092 88.5836L39.9685 71.7049C46.1899 63.4702 54.5667 56.9358 64.158 52.5227Z\" fill=\"black\" />");
            HtmlPage.Append("        <path d=\"M109.139 109C109.139 117.284 102.423 124 94.1389 124C85.8546 124 79.1389 117.284 79.1389 109C79.1389 100.716 85.8546 94 94.1389 94C102.423 94 109.139 100.716 109.139 109Z\" fill=\"black\" />");
            HtmlPage.Append("    </svg>");
            // strURL is read each time the page is built, so Retry always targets the school
            // chosen at that moment.
            HtmlPage.Append("    <a class=\"retry\" style=\"cursor: pointer;\" href='" + ConnectionClass.strURL + "/ParentAppLogin.aspx" + "'>Retry</a>");
            HtmlPage.Append("    <a class=\"change\" style=\"cursor: pointer;\" href='welcomeactivity.aspx'>Not your institute?</a>");
            HtmlPage.Append("    <h4>NO NETWORK</h4>");
            HtmlPage.Append("    <p>please check your network connection</p>");
            HtmlPage.Append("</body>");
            HtmlPage.Append("</html>");

            return HtmlPage.ToString();
        }

        private void OnNotificationReceived(object sender, EventArgs eventArgs)
        {
            // The cast expects the manager to raise NotificationEventArgs. Any other EventArgs
            // type throws an InvalidCastException here.
            var eventData = (NotificationEventArgs)eventArgs;
            ShowNotification(eventData.Title, eventData.Message);
        }
    }

    /// <summary>
    /// Carries the title and message of a received notification from the platform manager to
    /// OnNotificationReceived.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
