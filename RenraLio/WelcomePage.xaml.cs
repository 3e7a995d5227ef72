/*
 * Signs the user in by mobile number and keeps the resulting connection settings between launches.
 * On construction it clears the shared static ConnectionClass fields, then restores them from
 * Preferences and opens MainPage if a saved session exists. Otherwise the Next handler checks the
 * number, asks the server for matching school rows, lets the user pick one when several match, and
 * writes the chosen row to both ConnectionClass and Preferences. The Preferences keys written
 * after sign-in are the same keys read at startup, so both places must change together.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenraLio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        /// <summary>
        /// Blanking every ConnectionClass field first means no values from an earlier session
        /// survive when nothing is restored.
        /// </summary>
        public WelcomePage()
        {
            try
            {
                InitializeComponent();
                ConnectionClass.sDb = "";
                ConnectionClass.strURL = "";
                ConnectionClass.strSchoolName = "";
                ConnectionClass.strWebURL = "";
                ConnectionClass.strUserType = "";
                ConnectionClass.strMobileNo = "";
                // strURL must be non-empty, but strMobileNo only has to exist as a key, so a
                // stored empty number still counts as a saved session.
                if(Preferences.Get("strURL", "")!="" && Preferences.ContainsKey("strMobileNo"))
                {
                    ConnectionClass.sDb = Preferences.Get("sDB", "");
                    ConnectionClass.strURL = Preferences.Get("strURL", "");
                    ConnectionClass.strSchoolName = Preferences.Get("strSchoolName", "");
                    ConnectionClass.strWebURL = Preferences.Get("strWebURL", "");
                    ConnectionClass.strUserType = Preferences.Get("strUserType", "");
                    ConnectionClass.strMobileNo = Preferences.Get("strMobileNo", "");
                    loading.IsVisible = false;
                    // The page is pushed modally over this one, and the lines below still run
                    // after the push starts.
                    Navigation.PushModalAsync(new MainPage(0));
                }
                loading.IsVisible = false;
            }
            catch
            {
                // Any failure during setup only hides the spinner, leaving the sign-in form
                // usable.
                loading.IsVisible = false;
            }
        }
        /// <summary>
        /// Returns true at once so the back press is consumed before the user answers; the
        /// confirmation dialog runs later on the main thread.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    bool answer = await DisplayAlert("Exit page?", "Do you really want to exit?", "Yes", "No");
                    if (answer)
                    {
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            // Android closes through a platform service resolved by
                            // DependencyService, and other platforms call Environment.Exit.
                            DependencyService.Get<IAndroidMethods>().CloseApp();
                        }
                        else
                        {
                            Environment.Exit(0);
                        }
                    }
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Every branch hides the spinner before showing a message or leaving, including the catch.
        /// </summary>
        private async void BtnNext_Clicked(object sender, EventArgs e)
        {
            loading.IsVisible = true;
            // The short delay gives the UI a chance to draw the spinner before the work starts.
            await Task.Delay(100);
            try
            {
                // The checks need exactly ten digit characters, so "98765 43210" fails because it
                // is eleven characters long and has a space.
                if (string.IsNullOrEmpty(txtMobileNo.Text) == true)
                {
                    loading.IsVisible = false;
                    await DisplayAlert("ERROR", "Please Enter Mobile No", "OK");

                }
                else if (txtMobileNo.Text.Length != 10 || !txtMobileNo.Text.All(char.IsDigit))
                {
                    loading.IsVisible = false;
                    await DisplayAlert("ERROR", "Please Enter 10 Digit Mobile No", "OK");
                }
                else
                {
                    ClassSQL bn = new ClassSQL();
                    // The query runs through Task.Run so the UI thread stays responsive while
                    // waiting.
                    string stringResult = await Task.Run(() => bn.GetJson("SELECT DBName,URLName,SchoolName,WebURL,UserType FROM viewGetDataBaseName WHERE MobileNo='" + txtMobileNo.Text + "'"));
                    // GetJson replies with a sentinel code, a plain message, or JSON; only text
                    // matching none of these is parsed as an object holding a "Table" array.
                    if (stringResult == "-1")
                    {
                        loading.IsVisible = false;
                        await DisplayAlert("ERROR", "Unable to connect to server" + System.Environment.NewLine + "check your internet connection", "OK");
                    }
                    else if (stringResult == "-2")
                    {
                        loading.IsVisible = false;
                        await DisplayAlert("ERROR", "Connection Failure", "OK");

                    }
                    else if (stringResult == "-3")
                    {
                        loading.IsVisible = false;
                        await DisplayAlert("ERROR", "Unknown Error Occured", "OK");
                    }
                    else if (stringResult == "Latest Version is available, Please Update")
                    {
                        loading.IsVisible = false;
                        await DisplayAlert("INFO", stringResult, "OK");
                    }
                    else if (stringResult == "Your Server is down")
                    {
                        loading.IsVisible = false;
                        await DisplayAlert("INFO", stringResult, "OK");
                    }
                    else
                    {
                        JObject o = JObject.Parse(stringResult);
                        JArray table = (JArray)o["Table"];
                        int i = 0;
                        if (table.Count > 0)
                        {
                            // With three rows where the user picks the second school name, IndexOf
                            // gives i = 1; if two rows share a name, the first one is used.
                            if (table.Count > 1)
                            {
                                var sch = new string[table.Count];
                                for (int j = 0; j < table.Count; j++)
                                {
                                    sch[j] = table[j]["SchoolName"].ToString();
                                }
                                var choice = await DisplayActionSheet("Select Your School?", "Cancel",null, sch);
                                // A cancel or a dismissed sheet (null) returns without saving
                                // anything.
                                if(choice == "Cancel" || choice == null)
                                {
                                    loading.IsVisible = false;
                                    return;
                                }
                                else
                                {
                                    i = Array.IndexOf(sch, choice);
                                }
                            }
                            JToken jsonResult = table[i];
                            ConnectionClass.sDb = jsonResult["DBName"].ToString();
                            ConnectionClass.strURL = jsonResult["URLName"].ToString();
                            ConnectionClass.strSchoolName = jsonResult["SchoolName"].ToString();
                            ConnectionClass.strWebURL = jsonResult["WebURL"].ToString();
                            ConnectionClass.strUserType = jsonResult["UserType"].ToString();
                            // Validation has already rejected any non-digit, so Trim never changes
                            // the stored number here.
                            ConnectionClass.strMobileNo = txtMobileNo.Text.Trim();
                            Preferences.Set("sDB", ConnectionClass.sDb);
                            Preferences.Set("strURL", ConnectionClass.strURL);
                            Preferences.Set("strSchoolName", ConnectionClass.strSchoolName);
                            Preferences.Set("strWebURL", ConnectionClass.strWebURL);
                            Preferences.Set("strUserType", ConnectionClass.strUserType);
                            Preferences.Set("strMobileNo", ConnectionClass.strMobileNo);
                            loading.IsVisible = false;
                            // The app's root page is replaced instead of pushed, so going back
                            // cannot return to this page.
                            Application.Current.MainPage = new MainPage(0);


                        }
                        else
                        {
                            // Zero rows means the number has no registration.
                            loading.IsVisible = false;
                            await DisplayAlert("ERROR", "Mobile No is not registered", "OK");
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                loading.IsVisible = false;
                await DisplayAlert("ERROR", erro.Message, "OK");
            }
        }
    }
}
