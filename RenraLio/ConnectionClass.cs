/*
 * Holds the session state as mutable static fields shared across the whole app: user and student
 * identifiers, the chosen school's server address and database, and the SOAP endpoint. MainPage
 * reads strURL to build its pages and clears the school fields when the user switches institute.
 */
using System.Net.Http;

namespace RenraLio
{
    class ConnectionClass
    {
        public static string strUserID, strStudentID, strUserName, StudentName, strAcademicYearID;
      
        public static string strMobileNo="";
        public static string sDb ="";
        public static string strRecordID = "1";

        public static string strURL = "";
        public static string strWebURL = "";

        public static string strSchoolName="";

        private string db = "MobileAppDatabase";
        private string un = "MobileAppUser";
        private string password = "<password>";

        public static string strUserType = "";

        /// <summary>
        /// The SOAP endpoint that ClassSQL.GetJson posts to. Unlike strURL, it does not change with
        /// the chosen school.
        /// </summary>
        public static string strWSURL = "https://ws.schoolportal.example/AndroidService.asmx";
    }
}
