/*
 * Holds static, process-wide settings and state shared by the request handlers: connection
 * strings, host and SQL login details, the listener address, company details, and the last error
 * text.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Data.SqlTypes;
using static SolrirexEntity;
using Newtonsoft.Json;
using MessageBox = System.Windows.Forms.MessageBox;


namespace Bazaryab_Server
{
    class PublicFeilds
    {

       public static string[] ResponseAuthorizeParamList; 
       public static String[] PConfig;

        public static int Ifexists;
        public static int IfexistsVisit;

 

        /// <summary>
        /// Every handler assigns rather than appends, so only the most recent error message is
        /// kept.
        /// </summary>
        public static String ErrorOnException = "";
        public static string connetionString_Master = null;
        public static string connetionString_OwnerDB = null;
        /// <summary>
        /// Starts null; the product handlers pass this value to each MySqlCommand they build.
        /// </summary>
        public static string connetionString_CustomerDB = null;
        public static string connetionString_BazaryabDB = null;

        public static string connetionString_CustomerViaAndroid = null;
        public static string IP_SolrirexMaster = null;
        public static string IP_DastyarOwnerCo = null;
        public static string SQLInstanceName_DastyarOwnerCo = null;
        public static string SQLUser_DastyarOwnerCo = null;
        public static string SQLPass_DastyarOwnerCo = null;



        /// <summary>
        /// Written as an HttpListener prefix, where "*" matches any host name on port 9095.
        /// </summary>
        public static string MarketingAssitantPort = "http://*:9095/";

        public static string CompanyName = null;
        public static string CompanyLogo = null;
    }
}
