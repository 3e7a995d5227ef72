/*
 * Checks for a working internet connection and calls a SOAP web service to fetch a result string.
 * IsInternet asks Xamarin.Essentials whether the device reports internet access, then confirms it
 * by requesting a real URL through CheckInternetConnection. GetJson runs that check before every
 * request, posts a SOAP 1.2 envelope to ConnectionClass.strWSURL and pulls the result text out of
 * the reply. Failures come back as short string codes, not as exceptions.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;

namespace RenraLio
{
    internal class ClassSQL
    {
        /// <summary>
        /// Returns true only when the OS reports internet access and a GET to the school server
        /// succeeds. The OS check alone can report internet access on a network that reaches
        /// nothing.
        /// </summary>
        public static bool IsInternet()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                var sURL = ConnectionClass.strURL;

                // strURL stays empty until a school is chosen, so a fixed public address is probed
                // instead.
                if (sURL == "")
                {
                    sURL = "https://google.com";
                }

                if (CheckInternetConnection(sURL))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Runs a blocking GET with a 5-second timeout and closes the response at once, because
        /// only reachability matters. A WebException, which covers timeouts, DNS failures and error
        /// status codes, gives false. Other exception types, such as one from a malformed URL, are
        /// not caught here and reach the caller.
        /// </summary>
        public static bool CheckInternetConnection(string CheckUrl)
        {
            try
            {
                HttpWebRequest iNetRequest;
                iNetRequest = (HttpWebRequest)WebRequest.Create(CheckUrl);
                iNetRequest.Timeout = 5000;
                iNetRequest.Method = "GET";
                iNetRequest.GetResponse().Close();
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the service's result text, or "-1" when IsInternet fails, "-2" when the HTTP
        /// status is not a success, and "-3" for any exception. Callers must tell these codes apart
        /// from real data.
        /// </summary>
        public async Task<string> GetJson(string strInput)
        {
            try
            {
                if (IsInternet())
                {
                    int intVersion = 15;
                    var sDb="MobileAppDatabase";
                    var rDb= "MobileAppDatabase";

                    // Uses the database name in ConnectionClass.sDb. When that is empty, it falls
                    // back to the local default name.
                    if (ConnectionClass.sDb.Equals(""))
                        rDb = sDb;
                    else
                        rDb = ConnectionClass.sDb;

                    var serviceUri = new Uri(ConnectionClass.strWSURL);

                    var httpClient = new HttpClient();

                    // This setting is process-wide, so it also changes the protocols allowed for
                    // every other ServicePointManager-based request in the app.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
                    httpClient.DefaultRequestHeaders.Add("SOAPAction", "http://ws.schoolportal.example/getStudentData");

                    // Both string arguments are XML-escaped. A value such as "a<b" is sent as
                    // "a&lt;b", so input cannot break the envelope.
                    String str = "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                         "<soap12:Body>" +
                           "<getStudentData xmlns = \"http://ws.schoolportal.example/\" >" +
                            "<strInput>" + System.Security.SecurityElement.Escape(strInput) + "</strInput>" +
                            "<strDb>" + System.Security.SecurityElement.Escape(rDb) + "</strDb>" +
                            "<intVersion>" + intVersion + "</intVersion>" +
                            "</getStudentData></soap12:Body></soap12:Envelope>";

                    var responseGet = await httpClient.PostAsync(serviceUri, new StringContent(str, Encoding.UTF8, "text/xml"));

                    var resultGet = await responseGet.Content.ReadAsStringAsync();
                    // The body has already been read, but only a success status leads to XML
                    // parsing. Any other status returns "-2" without looking at the body.
                    if (responseGet.IsSuccessStatusCode)
                    {
                        XmlDocument xmlGet = new XmlDocument();
                        // A null resolver stops LoadXml from fetching external DTDs or entities
                        // named in the reply.
                        xmlGet.XmlResolver = null;

                        xmlGet.LoadXml(resultGet);

                        // Takes the first getStudentDataResult element anywhere in the reply. If
                        // there is none, the list gives null, the InnerText access throws, and the
                        // catch returns "-3".
                        return (xmlGet.GetElementsByTagName("getStudentDataResult")[0].InnerText);
                    }
                    else
                        return "-2";
                }
                else
                    return "-1";
            }
            catch (Exception)
            {
                return "-3";
            }
        }
    }
}
