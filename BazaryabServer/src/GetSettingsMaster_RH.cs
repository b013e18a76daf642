/*
 * Serves settings requests on /getsettingsmaster by checking a licence key and device code against
 * a chain of databases, then returning the outcome as JSON. Handle parses the posted lic and mac
 * fields, awaits GetConfigDataMaster, serializes the ConfigDataMaster it returns and writes it as
 * the response body. GetConfigDataMaster splits the key into owner, company and licence parts. It
 * then looks up the owner through LicenseAuth_MasterWithOwnerID, reads the company row from the
 * owner's server, compares licence counts and finally matches the device code, where
 * IsTrusted_MacAddress can skip that comparison. Most failed checks return early with a Status
 * text, and the working values live in static fields shared by every call.
 */
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using static Bazaryab_Server.PublicFeilds;
using static Bazaryab_Server.PublicMethods;
namespace Bazaryab_Server
{
    /// <summary>
    /// Request handler registered under NAME; values for one request sit in instance fields, while
    /// the licence lookup keeps its working values in static fields.
    /// </summary>
    class GetSettingsMaster_RH : HttpRequestHandler
    {
        public const string NAME = "/getsettingsmaster";
        /// <summary>
        /// Filled from the posted form on each Handle call; TryGetValue sets these to null when the
        /// field is absent.
        /// </summary>
        private string LicenceCode = "";
        private string UniqCode = "";
        private Dictionary<string, string> postParams;
        private byte[] messageBytes;
        private ConfigDataMaster ConfigurationJson;
        private Task<ConfigDataMaster> Configuration_;

        /// <summary>
        /// Any exception, including one raised inside the awaited lookup, reaches the catch, which
        /// records the message and closes the response through CloseWithError.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = GetPostParameters(context);
                // A missing lic field leaves LicenceCode null, so the Length check in
                // GetConfigDataMaster throws and the request ends in the catch below.
                postParams.TryGetValue("lic", out LicenceCode);
                postParams.TryGetValue("mac", out UniqCode);
                Configuration_ = GetConfigDataMaster(LicenceCode, UniqCode);
                ConfigurationJson = await Configuration_;

                // The whole ConfigDataMaster is serialized, so a rejected lookup is still sent as
                // a normal body whose Status field carries the reason.
                Json = Newtonsoft.Json.JsonConvert.SerializeObject(ConfigurationJson);
                messageBytes = System.Text.Encoding.Default.GetBytes(Json);
                // Content length is set from the encoded byte count before writing, and the using
                // block disposes the output stream once the body is written.
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception exc)
            {
                ErrorOnException = "Error1 ! :" + exc.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        /// <summary>
        /// Configs_tmp collects settings as they are read and becomes the result only after the
        /// device check passes; Configs_result carries either a failure Status or that finished
        /// object. Both are replaced at the start of every lookup.
        /// </summary>
        private static ConfigDataMaster Configs_tmp = new ConfigDataMaster();
        private static ConfigDataMaster Configs_result = new ConfigDataMaster();
        /// <summary>
        /// Licence ceiling read from the company row and usage read from the customer database; the
        /// request is refused when usage exceeds the ceiling.
        /// </summary>
        static int LicenseCount_Cus_FromMaster = 0, LicenseCount_Cus_FromCusDB = 0;
        static string Enable_Cus = "";
        static string Cus_ServerInstanceName = "";
        static string OwnerIP = "";
        static string OwnerDBUser = "";
        static string OwnerDBPass = "";
        static string OwnerCompanyName = "";
        static string OwnerCompanyLogo = "";
        static string Cus_DbName = "";
        /// <summary>
        /// Serialized response text; unlike the fields around it, this is an instance field.
        /// </summary>
        private string Json;
        static string Owner_ID;
        static string Company_ID;
        static string LicenseCode;
        static int Result_MasterCommand;
        static string connetionString_forOwner;
        static decimal Version = 1;
        /// <summary>
        /// The checks run in a fixed order: key length, owner record, company row and its Enable
        /// flag, licence count, then the visitor row and device code. Most failures return early
        /// with a Status; only when the last stage passes does the result hold the collected
        /// settings.
        /// </summary>
        private static async Task<ConfigDataMaster> GetConfigDataMaster(string LicenceKey, string UniqCode)
        {
            Configs_tmp = new ConfigDataMaster();
            Configs_result = new ConfigDataMaster();
            // Any key that is not 12 characters is treated as a test key and replaced by the value
            // LicenseTest_Get returns; an empty return rejects the request.
            if (LicenceKey.Length != 12)
            {
                lic = LicenseTest_Get(LicenceKey);
                if (lic != "")
                {
                    LicenceKey = lic;
                }
                else
                {
                    Configs_result.Status = "Wrong License Code Length.";
                    return Configs_result;
                }
            }

            // A 12-character key is split by position: for AB1234XYZ789, Owner_ID is AB,
            // Company_ID is 1234 and LicenseCode is XYZ789. A substituted key shorter than 12
            // characters makes Substring throw, which surfaces in Handle's catch.
            Owner_ID = LicenceKey.Substring(0, 2);
            Company_ID = LicenceKey.Substring(2, 4);
            LicenseCode = LicenceKey.Substring(6, 6);

            // The owner lookup returns -2 on a database error, -1 when no owner row exists and
            // otherwise the row's Enable value, so 0 stops here and any other value continues. It
            // also fills the owner's server address, database credentials, name and logo.
            Result_MasterCommand = LicenseAuth_MasterWithOwnerID(Owner_ID, out OwnerIP, out OwnerDBUser, out OwnerDBPass, out OwnerCompanyName, out OwnerCompanyLogo);
            if (Result_MasterCommand == -2)
            {
                Configs_result.Status = "Can not authorize with Master Server.";
                return Configs_result;
            }
            else
            if (Result_MasterCommand == -1)
            {
                Configs_result.Status = "Owner is not Exists.";
                return Configs_result;
            }
            else
            if (Result_MasterCommand == 0)
            {
                Configs_result.Status = "Owner is Disabled.";
                return Configs_result;
            }
            // The server address from the owner lookup decides which server is asked for the
            // company settings below.
            connetionString_forOwner = "Data Source= " + OwnerIP + ";Initial Catalog=BazaryabDB;User ID=dbuser;Password=YOUR_DB_PASSWORD";

            try
            {
                // Reads the company row by the trimmed Company_ID; no row ends the lookup with a
                // CompanyID status.
                MySqlCommand MyOpConn_CustomerForOwnerDB = new MySqlCommand(connetionString_forOwner, "STP_D_MasterSettingsWithUserAccessByCompanyId", CommandType.StoredProcedure);
                MyOpConn_CustomerForOwnerDB.Parameters("@CompanyID", Company_ID.Trim());

                var dt_CusDBDetail_MasterDB = MyOpConn_CustomerForOwnerDB.ExecuteReader();
                if (dt_CusDBDetail_MasterDB.Rows.Count == 0)
                {
                    Configs_result.Status = "CompanyID is not Exists.";
                    return Configs_result;
                }

                Configs_tmp.ServerIP = Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["ServerIP"]).Trim();
                Configs_tmp.ServerPort = Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["ServerPort"]).Trim();

                //حالت اندروید برای آینده 
                Configs_tmp.Username = "android" + LicenceKey;
                Configs_tmp.Password = "android";

                Configs_tmp.CoName = PublicMethods.GetUnicodeString(OwnerCompanyName);
                Configs_tmp.CoLogo = OwnerCompanyLogo;

                Cus_ServerInstanceName = Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["ServerInstanceName"]).Trim();
                Cus_DbName = Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["DbName"]).Trim();
                // LicenseCount must hold an integer; a non-numeric value throws into this block's
                // catch.
                LicenseCount_Cus_FromMaster = Convert.ToInt32(Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["LicenseCount"]).Trim());
                Enable_Cus = Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["Enable"]).Trim();
                // Enable is compared as text, so only a value whose string form is exactly True
                // lets the company through.
                if (Enable_Cus != "True")
                {
                    Configs_result.Status = "Company is Disabled.";
                    return Configs_result;
                }
                // The four permission flags are read only when Version equals 2; for any other
                // version they are left unset.
                Version = Convert.ToDecimal(Convert.ToString(dt_CusDBDetail_MasterDB.Rows[0]["Version"]).Trim());
                if (Version == 2)
                {
                    //مجوز ها
                    Configs_tmp.ManagerAssistant = Convert.ToBoolean(dt_CusDBDetail_MasterDB.Rows[0]["ManagerAssistant"]);
                    Configs_tmp.GPSsystem = Convert.ToBoolean(dt_CusDBDetail_MasterDB.Rows[0]["GPSsystem"]);
                    Configs_tmp.InvoiceShareSystem = Convert.ToBoolean(dt_CusDBDetail_MasterDB.Rows[0]["InvoiceShareSystem"]);
                    Configs_tmp.Document = Convert.ToBoolean(dt_CusDBDetail_MasterDB.Rows[0]["Document"]);
                }

            }
            catch (Exception exc)
            {
                // A failure in this block only records the message and moves on to the licence
                // count check, so the pending settings may be partly filled or empty.
                PublicFeilds.ErrorOnException = "Can not open connection ! :110 " + exc.Message;
            }

            try
            {
                // Usage comes from the customer database through
                // PublicFeilds.connetionString_CustomerDB, not from the owner's server. A reader
                // with no rows makes Rows[0] throw, and unlike the block above, this catch ends
                // the lookup with the exception message as Status.
                MySqlCommand MyOpConn_CustomerForOwnerDB = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_LicenseCount", CommandType.StoredProcedure);
                var result_CusDBDetail_CustomerDB = MyOpConn_CustomerForOwnerDB.ExecuteReader();
                var dt_LicenseCount_FromCusDB = result_CusDBDetail_CustomerDB; //Just For LicenseCount
                LicenseCount_Cus_FromCusDB = Convert.ToInt32(Convert.ToString(dt_LicenseCount_FromCusDB.Rows[0]["LicenseCount"]).Trim());
                // Example: with LicenseCount 5 in the company row and 6 from the customer database
                // the request is refused; 5 against 5 passes.
                if (LicenseCount_Cus_FromCusDB > LicenseCount_Cus_FromMaster)
                {
                    Configs_result.Status = "License is toomany.";
                    return Configs_result;
                }

            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = "Can not open connection ! :111 " + exc.Message;
                Configs_result.Status = exc.Message;
                return Configs_result;
            }

            // Rebuilds a connection string in PublicFeilds from the company row's instance and
            // database names and the owner's credentials. The visitor query below reads it, and it
            // stays set after this call returns.
            PublicFeilds.connetionString_CustomerViaAndroid = "Data Source=" + Cus_ServerInstanceName + ";Initial Catalog=" + Cus_DbName + ";User ID=" + OwnerDBUser + ";Password=" + OwnerDBPass; //حالت اندروید برای آینده 

            try
            {
                // Looks up the stored device code for the full licence key; exactly one row must
                // match.
                MySqlCommand MyOpConn_CustomerForOwnerDB = new MySqlCommand(PublicFeilds.connetionString_CustomerViaAndroid, "SELECT MacAddress FROM V_D_Visitors WHERE (LisenceCode = @LicenseCode)", CommandType.Text);
                //حالت اندروید برای آینده 
                MyOpConn_CustomerForOwnerDB.Parameters("@LicenseCode", LicenceKey);

                var result_CusDBDetail_CustomerDB = MyOpConn_CustomerForOwnerDB.ExecuteReader();
                var dt_CusDBDetail_CustomerDB = result_CusDBDetail_CustomerDB;
                var _RowsCount = dt_CusDBDetail_CustomerDB.Rows.Count;
                if (_RowsCount < 1)
                {
                    Configs_result.Status = "LicenseCode not Exists.";
                    return Configs_result;
                }
                else
                if (_RowsCount > 1)
                {
                    Configs_result.Status = "LicenseCode is more than once in DB.";
                    return Configs_result;
                }
                else
                if (_RowsCount == 1)
                {
                    // A device code accepted by IsTrusted_MacAddress skips the comparison.
                    // Otherwise the posted code must equal the stored MacAddress, or the stored
                    // value must be empty, which accepts any device.
                    if (IsTrusted_MacAddress(UniqCode))
                    {
                        // Configs_result now refers to the same object as Configs_tmp, which
                        // carries the collected settings and no Status.
                        Configs_result = Configs_tmp;
                    }
                    else
                    if (UniqCode == Convert.ToString(dt_CusDBDetail_CustomerDB.Rows[0]["MacAddress"]).Trim() || Convert.ToString(dt_CusDBDetail_CustomerDB.Rows[0]["MacAddress"]).Trim() == "")
                    {
                        Configs_result = Configs_tmp;
                    }
                    else
                    {
                        Configs_result.Status = "MAC Address does not match.";
                        return Configs_result;
                    }
                }
            }
            catch (Exception exc)
            {
                // If this stage throws, Configs_result is still the fresh object from the start,
                // so the caller gets an empty result without a Status.
                PublicFeilds.ErrorOnException = "Can not open connection ! :112 " + exc.Message;
            }
            return Configs_result;
        }
        public string GetName()
        {
            return NAME;
        }

        /// <summary>
        /// lic holds the substituted test key between LicenseTest_Get and the length check; is_Auth
        /// holds the last LicenseAuth_Master result.
        /// </summary>
        static string lic = null;
        static bool is_Auth = false;
        /// <summary>
        /// Looks up owner settings by IP on the master database. On a match it stores the company
        /// name and Base64 logo in PublicFeilds and returns the row's Enable flag. No row returns
        /// false, and so does any exception, including a DBNull logo failing the byte-array cast.
        /// </summary>
        public static bool LicenseAuth_Master(string IP)
        {
            try
            {
                MySqlCommand MyOpConn_CustomerForOwnerDB = new MySqlCommand(PublicFeilds.connetionString_Master, "STP_D_GetSettingForOwners", CommandType.StoredProcedure);
                // The verbatim pattern collapses each pair of backslashes into one, so SRV\\SQL is
                // sent as SRV\SQL.
                MyOpConn_CustomerForOwnerDB.Parameters("@IP", IP.Replace(@"\\", @"\"));

                var result_CusDBDetail_CustomerDB = MyOpConn_CustomerForOwnerDB.ExecuteReader();
                var Dt = result_CusDBDetail_CustomerDB;
                if (Dt.Rows.Count > 0)
                {
                    is_Auth = Convert.ToBoolean(Dt.Rows[0]["Enable"]);
                    PublicFeilds.CompanyName = Convert.ToString(Dt.Rows[0]["CompanyName"]).Trim();
                    PublicFeilds.CompanyLogo = Convert.ToBase64String((byte[])Dt.Rows[0]["CompanyLogo"]);

                    return is_Auth;
                }
            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = "Can not authorize with master server ! :100 " + exc.Message;
                return false;
            }
            return false;
        }
        static bool Result_ = false;
        /// <summary>
        /// Asks the master database whether the device code is trusted; the procedure's scalar
        /// result is converted with Convert.ToBoolean.
        /// </summary>
        public static bool IsTrusted_MacAddress(string MacAddress)
        {
            try
            {
                MySqlCommand MyOpConn_IsAdminUser = new MySqlCommand(PublicFeilds.connetionString_Master, "STP_D_MacAddress_Test", CommandType.StoredProcedure);
                MyOpConn_IsAdminUser.Parameters("@Mac", MacAddress);
                MyOpConn_IsAdminUser.Parameter("@Result", 0, ParameterDirection.ReturnValue);
                Result_ = Convert.ToBoolean(MyOpConn_IsAdminUser.ExecuteScalar());
            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = "MacAddress is Wrong ! :2 " + exc.Message;
                return Result_;
            }
            return Result_;
        }
        /// <summary>
        /// Every out value is assigned first, so callers see empty strings and a null logo on the
        /// -1 and -2 paths.
        /// </summary>
        public static int LicenseAuth_MasterWithOwnerID(string OwnerID, out string OwnerIP, out string ServerUser, out string ServerPass, out string CompanyName, out string CompLogo)
        {
            OwnerIP = ""; ServerUser = ""; ServerPass = ""; CompanyName = ""; CompLogo = null;
            int Result = -1;
            try
            {
                MySqlCommand MyOpConn_CustomerForOwnerDB = new MySqlCommand(PublicFeilds.connetionString_Master, "STP_D_GetOwnerSettingByID", CommandType.StoredProcedure);
                MyOpConn_CustomerForOwnerDB.Parameters("OwnerID", OwnerID);
                var result_CusDBDetail_CustomerDB = MyOpConn_CustomerForOwnerDB.ExecuteReader();
                var Dt = result_CusDBDetail_CustomerDB;
                if (Dt.Rows.Count > 0)
                {
                    Result = Convert.ToInt32(Dt.Rows[0]["Enable"]);
                    OwnerIP = Convert.ToString(Dt.Rows[0]["ServerIP"]).Trim();
                    ServerUser = Convert.ToString(Dt.Rows[0]["ServerUser"]).Trim();
                    ServerPass = Convert.ToString(Dt.Rows[0]["ServerPass"]).Trim();
                    // A NULL logo leaves CompLogo null instead of reaching the byte-array cast.
                    if (!Convert.IsDBNull(Dt.Rows[0]["CompanyLogo"]))
                    {
                        CompLogo = Convert.ToBase64String((byte[])Dt.Rows[0]["CompanyLogo"]);
                    }
                    CompanyName = Convert.ToString(Dt.Rows[0]["CompanyName"]).Trim();
                    return Result;
                }
                else
                {
                    return Result;
                }
            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = "Can not authorize with master server ! :101 " + exc.Message;
                return -2;
            }
        }
        /// <summary>
        /// Maps a test key to a licence key through a BazaryabDB procedure. A null scalar makes
        /// ToString throw, so both no match and a database error return an empty string.
        /// </summary>
        public static string LicenseTest_Get(string LicenseTest)
        {
            try
            {
                MySqlCommand MyOpConn_License_Test = new MySqlCommand(PublicFeilds.connetionString_BazaryabDB, "STP_D_License_Test", CommandType.StoredProcedure);
                MyOpConn_License_Test.Parameters("@LicenseTest", LicenseTest);
                return MyOpConn_License_Test.ExecuteScalar().ToString();
            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = "License Testi is Wrong ! :2 " + exc.Message;
                return "";
            }
        }

    }
}
