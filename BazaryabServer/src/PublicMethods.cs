/*
 * Shared static helpers for a server that answers HTTP requests from client apps: they read
 * visitor settings, customer account rows, a visitor percentage and license status from SQL
 * Server, and handle POST bodies, error replies, JSON logging and digit conversion. Each database
 * helper opens its own connection from a connection string in PublicFeilds and runs one
 * parameterised query or stored procedure. The row is copied into an entity object, or a default
 * value is returned. None of these helpers throw database errors to the caller: they store the
 * message in PublicFeilds.ErrorOnException, which is shared state that the last failing call
 * overwrites. Usernames are 19 characters, and their last 12 characters form a license key that is
 * split into owner, company and visitor parts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Bazaryab_Server
{
    class PublicMethods
    {
        /// <summary>
        /// Persian digit characters, in the same order as en, so index j maps pn[j] to en[j] in
        /// ToEnlishNumber.
        /// </summary>
        static readonly string[] pn = { "۰", "۱", "۲", "۳", "۴", "۵", "۶", "۷", "۸", "۹" };
        static readonly string[] en = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        public static string GetUnicodeString(String s)
        {
            StringBuilder sb = new StringBuilder();
            
            foreach (char c in s)
            {
                sb.Append("\\u");
                sb.Append(string.Format("{0:x4}", (int)c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up the visitor row whose LisenceCode matches the key taken from User, and copies
        /// its flags into a new VisitorParams. Pass is not read. There is no await, so the method
        /// runs synchronously and returns an already completed task.
        /// </summary>
        public static async Task<SolrirexEntity.VisitorParams> GetVisitorParamsInClientSide(string User, string Pass)
        {
            SolrirexEntity.VisitorParams VisitorParams = new SolrirexEntity.VisitorParams();
            SqlConnection ConnectionApp;
            SqlCommand CommandSql;
            string sql;
            sql = @"SELECT Top 1 *  FROM [V_D_Visitors] Where ([LisenceCode] = @LisenceCode)";
            ConnectionApp = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            try
            {
                ConnectionApp.Open();
                CommandSql = new SqlCommand(sql, ConnectionApp);
                SqlDataReader MyReader;
                SqlParameter parameter = new SqlParameter();
                parameter.ParameterName = "@LisenceCode";
                // A username that is not exactly 19 characters gives null. The default
                // VisitorParams is then returned, and the finally block still closes the
                // connection.
                if (Parsing_Username_GetLicenseKey(User) == null) return VisitorParams;
                parameter.Value = Parsing_Username_GetLicenseKey(User);
                CommandSql.Parameters.Add(parameter);
                MyReader = CommandSql.ExecuteReader();

                DataTable VisitorDataTable = new DataTable();
                VisitorDataTable.Load(MyReader);
                // No matching visitor also gives the default object, with all flags false.
                if (VisitorDataTable.Rows.Count <= 0) return VisitorParams;
                // The title is sent in escaped form so that non-ASCII text survives. A DBNull
                // title converts to an empty string.
                VisitorParams.VisitorName = GetUnicodeString(Convert.ToString(VisitorDataTable.Rows[0]["Title"]).Trim());
                VisitorParams.LisenceCode = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["LisenceCode"])) ? Convert.ToString(VisitorDataTable.Rows[0]["LisenceCode"]) : "";
                // Each column falls back to 0 or false when it is DBNull, so a missing permission
                // always means it is denied.
                VisitorParams.GpsInterval = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["GpsInterval"])) ? Convert.ToInt32(VisitorDataTable.Rows[0]["GpsInterval"]) : 0;
                VisitorParams.Enable = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["Enable"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["Enable"]) : false;
                VisitorParams.AccDefCustomer = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccDefCustomer"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccDefCustomer"]) : false;
                VisitorParams.AccViewFactor = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewFactor"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewFactor"]) : false;
                VisitorParams.AccViewRemainHesab = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewRemainHesab"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewRemainHesab"]) : false;
                VisitorParams.AccInsertFactor = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccInsertFactor"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccInsertFactor"]) : false;
                VisitorParams.AccInsertFactorBG = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccInsertFactorBG"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccInsertFactorBG"]) : false;
                VisitorParams.AccViewVisitList = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewVisitList"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewVisitList"]) : false;
                VisitorParams.AccViewRemainKala = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewRemainKala"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewRemainKala"]) : false;
                VisitorParams.AccView5Price = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccView5Price"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccView5Price"]) : false;
                VisitorParams.AccViewDiscountPercent = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewDiscountPercent"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewDiscountPercent"]) : false;
                VisitorParams.AccChangeSettings = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccChangeSettings"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccChangeSettings"]) : false;
                VisitorParams.AccChangePrice = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccChangePrice"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccChangePrice"]) : false;
                VisitorParams.AccSetDiscount = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccSetDiscount"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccSetDiscount"]) : false;
                VisitorParams.AccViewReports = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewReports"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewReports"]) : false;
                VisitorParams.AccManagerAssistant = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccManagerAssistant"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccManagerAssistant"]) : false;
                VisitorParams.ShowAllCustomers = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["ShowAllCustomers"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["ShowAllCustomers"]) : false;
                VisitorParams.AccViewListInvoices = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewListInvoices"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewListInvoices"]) : false;
                VisitorParams.AccViewListInvoiceDetails = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewListInvoiceDetails"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewListInvoiceDetails"]) : false;
                VisitorParams.AccViewListBanks = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewListBanks"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewListBanks"]) : false;
                VisitorParams.AccViewListChequeGet = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewListChequeGet"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewListChequeGet"]) : false;
                VisitorParams.AccViewListChequeGive = (!Convert.IsDBNull(VisitorDataTable.Rows[0]["AccViewListChequeGive"])) ? Convert.ToBoolean(VisitorDataTable.Rows[0]["AccViewListChequeGive"]) : false;
            }
            catch (Exception exp)
            {
                // On failure the caller still gets VisitorParams with whatever fields were set
                // before the exception, and only ErrorOnException shows that something went wrong.
                PublicFeilds.ErrorOnException = "Can not open Connection ! :2 " + exp.Message;
            }
            finally { ConnectionApp.Close(); }
            return VisitorParams;
        }

        /// <summary>
        /// Splits a 12-character key by position: "AABBBBCCCCCC" gives Owner_ID "AA", Company_ID
        /// "BBBB" and VisitorID "CCCCCC". Any other length returns an empty LicenseKey, and null
        /// throws.
        /// </summary>
        public static SolrirexEntity.LicenseKey Parsing_LisenceKey(string LicenseKey)
        {
            SolrirexEntity.LicenseKey LK = new SolrirexEntity.LicenseKey();
            if (LicenseKey.Length != 12)
            {
                return LK;
            }
            LK.Owner_ID = LicenseKey.Substring(0, 2);
            LK.Company_ID = LicenseKey.Substring(2, 4);
            LK.VisitorID = LicenseKey.Substring(6, 6);
            return LK;
        }
        /// <summary>
        /// Skips the first 7 characters of a 19-character username and splits the remaining 12 the
        /// same way Parsing_LisenceKey does. For example, "xxxxxxxAABBBBCCCCCC" gives "AA", "BBBB"
        /// and "CCCCCC". Other lengths give an empty LicenseKey.
        /// </summary>
        public static SolrirexEntity.LicenseKey Parsing_Username(string Username)
        {
            SolrirexEntity.LicenseKey LK = new SolrirexEntity.LicenseKey();
            if (Username.Length != 19)
            {
                return LK;
            }

            string licensekey = Username.Substring(7, 12);
            LK.Owner_ID = licensekey.Substring(0, 2);
            LK.Company_ID = licensekey.Substring(2, 4);
            LK.VisitorID = licensekey.Substring(6, 6);
            return LK;
        }


        /// <summary>
        /// Runs STP_D_CustomersDets for one visitor and returns one CustomersDetails for each row,
        /// in the order the procedure returns them. ShowAllCustomers is sent as the string "1" or
        /// "0".
        /// </summary>
        public static async Task<List<SolrirexEntity.CustomersDetails>> GetAllCustomersDetails2Json(string visitorID,bool ShowAllCustomers)
        { 
            List<SolrirexEntity.CustomersDetails> lstCustomersDetails = new List<SolrirexEntity.CustomersDetails>();
            SolrirexEntity.CustomersDetails Cust;
            SqlConnection ConnectionApp;
            string sql;
            sql = @"EXEC	[dbo].[STP_D_CustomersDets] @VisitorID = @VisitorId,@ShowAllCustomers = @ShowAllCust";
            ConnectionApp = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            try
            {
                ConnectionApp.Open();
                SqlCommand CommandSql = new SqlCommand(sql, ConnectionApp);
                SqlDataReader MyReader;
                string ShowCust = "1";
                if (ShowAllCustomers == false)
                {
                    ShowCust = "0";
                }
                SqlParameter parameter = new SqlParameter();
                parameter.ParameterName = "@ShowAllCust";
                parameter.Value = ShowCust;
                // Parameters are bound by name, so the order in which they are added does not
                // matter.
                CommandSql.Parameters.Add(parameter);
                SqlParameter parameter2 = new SqlParameter();
                parameter2.ParameterName = "@VisitorId";
                parameter2.Value = visitorID;
                CommandSql.Parameters.Add(parameter2);
                MyReader = CommandSql.ExecuteReader();

                DataTable VisitorDataTable = new DataTable();
                VisitorDataTable.Load(MyReader);
                int length = VisitorDataTable.Rows.Count;
                for (int i = 0; i < length; i++)
                {
                    Cust = new SolrirexEntity.CustomersDetails();
                    Cust.Syscode = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["Syscode"])) ? Convert.ToInt32(VisitorDataTable.Rows[i]["Syscode"]) : 0;
                    Cust.Fk_docSysCode = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["Fk_docSysCode"])) ? Convert.ToInt32(VisitorDataTable.Rows[i]["Fk_docSysCode"]) : 0;
                    Cust.Fk_AccountSyscode = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["Fk_AccountSyscode"])) ? Convert.ToInt32(VisitorDataTable.Rows[i]["Fk_AccountSyscode"]) : 0;
                    // Amounts are read as decimal, and DBNull numeric columns become 0.
                    Cust.AmmountIN = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["AmmountIN"])) ? Convert.ToDecimal(VisitorDataTable.Rows[i]["AmmountIN"]) : 0;
                    Cust.AmmountOUT = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["AmmountOUT"])) ? Convert.ToDecimal(VisitorDataTable.Rows[i]["AmmountOUT"]) : 0;
                    Cust.SndFk_AccountSyscode = (!Convert.IsDBNull(VisitorDataTable.Rows[i]["SndFk_AccountSyscode"])) ? Convert.ToInt32(VisitorDataTable.Rows[i]["SndFk_AccountSyscode"]) : 0;
                    // Comment and Title are escaped like the visitor name. DocDate is passed
                    // through as trimmed text without any date parsing.
                    Cust.Comment = GetUnicodeString(Convert.ToString(VisitorDataTable.Rows[i]["Comment"]).Trim());
                    Cust.Title = GetUnicodeString(Convert.ToString(VisitorDataTable.Rows[i]["Title"]).Trim());
                    Cust.DocDate = Convert.ToString(VisitorDataTable.Rows[i]["DocDate"]).Trim();
                    lstCustomersDetails.Add(Cust);
                }   
            }
            catch (Exception exp)
            {
                // An error part-way through the loop leaves the rows already read in the returned
                // list.
                PublicFeilds.ErrorOnException = "Can not open connection ! :9 " + exp.Message;
            } 
            finally { ConnectionApp.Close(); }
            return lstCustomersDetails;
        }
      
        /// <summary>
        /// Returns the last 12 characters of a 19-character username, or null for any other length.
        /// GetVisitorParamsInClientSide treats null as "no such visitor".
        /// </summary>
        public static string Parsing_Username_GetLicenseKey(string Username)
        {
            if (Username.Length != 19)
            {
                return null;
            }

            string licensekey = Username.Substring(7, 12);
            return licensekey;
        }
       
        /// <summary>
        /// Only a C# null is replaced. DBNull.Value and empty strings are returned unchanged.
        /// </summary>
        public static object NullFilter(object Value, object ReturnValue)
        {
            if (Value == null)
            {
                return ReturnValue;
            }
            else
            {
                return Value;
            }
        }
 
        /// <summary>
        /// Runs STP_D_GetVisitorPer and returns BasePercent from the first row as a float. No rows,
        /// DBNull or any exception all return 0, so a caller cannot tell a real zero from a
        /// failure.
        /// </summary>
        public static float GetVisitorPercent(int VID)
        {
            SqlConnection ConnectionApp;
            string sql;
            sql = @"EXEC	[dbo].[STP_D_GetVisitorPer]	@VID = @VID";
            ConnectionApp = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            try
            {
                ConnectionApp.Open();
                SqlCommand CommandSql = new SqlCommand(sql, ConnectionApp);
                SqlDataReader MyReader;
                SqlParameter parameter = new SqlParameter();
                parameter.ParameterName = "@VID";
                parameter.Value = VID;
                CommandSql.Parameters.Add(parameter);
                MyReader = CommandSql.ExecuteReader();

                DataTable VisitorDataTable = new DataTable();
                VisitorDataTable.Load(MyReader);
                if (VisitorDataTable.Rows.Count <= 0) return 0;
                // The finally block closes the connection after this return value has been
                // computed.
                return (!Convert.IsDBNull(VisitorDataTable.Rows[0]["BasePercent"])) ? (float)Convert.ToDouble(VisitorDataTable.Rows[0]["BasePercent"]) : 0;
            }
            catch (Exception exp)
            {
                PublicFeilds.ErrorOnException = "Can not open Connection ! :2 " + exp.Message;
                return 0;
            }  
            finally { ConnectionApp.Close(); }
        }
        
        /// <summary>
        /// Checks the master database for a license row keyed by ServerIP, and returns its Enable
        /// flag. If there is no row or an error occurs, it returns false.
        /// </summary>
        public static bool LicenseAuth_Master(String IP)
        {
            bool License = false;
            SqlConnection ConnectionApp;
            string sql;

            sql = @"SELECT Top 1 [Enable],[CompanyName],[CompanyLogo],[Version] FROM [dbo].[Tbl_LicenseforAll] where ServerIP = @IP";
            ConnectionApp = new SqlConnection(PublicFeilds.connetionString_Master);
            try
            {
                ConnectionApp.Open();
                SqlCommand CommandSql = new SqlCommand(sql, ConnectionApp);
                SqlDataReader MyReader;
                SqlParameter parameter = new SqlParameter();
                parameter.ParameterName = "@IP";
                // Collapses doubled backslashes, so @"HOST\\SQL" is matched as @"HOST\SQL".
                parameter.Value = IP.Replace(@"\\", @"\");
                CommandSql.Parameters.Add(parameter);
                MyReader = CommandSql.ExecuteReader();

                DataTable DurationDataTable = new DataTable();
                DurationDataTable.Load(MyReader);
                if (DurationDataTable.Rows.Count > 0)
                {
                    // A DBNull Enable, or a DBNull logo that fails the byte[] cast, throws and is
                    // reported as false. CompanyName may already have been updated by then.
                    License = Convert.ToBoolean(DurationDataTable.Rows[0]["Enable"]);
                    // As a side effect this sets the shared CompanyName and a base64 CompanyLogo,
                    // which later code can read from PublicFeilds.
                    PublicFeilds.CompanyName = Convert.ToString(DurationDataTable.Rows[0]["CompanyName"]).Trim();
                    PublicFeilds.CompanyLogo = Convert.ToBase64String((byte[])DurationDataTable.Rows[0]["CompanyLogo"]);
                    return License;
                }
                return false;
            }
            catch (Exception exp)
            {
                PublicFeilds.ErrorOnException = "Can not authorize with master server ! :100 " + exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses a form-encoded request body into a dictionary. GET requests get a plain-text
        /// reply and an empty dictionary, and disposing the output stream ends that response, so
        /// callers must not write to it again. Any other method is parsed.
        /// </summary>
        public static Dictionary<String, String> GetPostParameters(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "GET")
            {
                byte[] errorbuf = Encoding.Default.GetBytes("Please Send with Post Method!");
                context.Response.ContentLength64 = errorbuf.Length;
                using (Stream writer = context.Response.OutputStream)
                    writer.Write(errorbuf, 0, errorbuf.Length);
                return new Dictionary<String, String>();
            }
            HttpListenerRequest request = context.Request;
            string text;
            using (StreamReader reader = new StreamReader(request.InputStream,
                                                 request.ContentEncoding))
            {
                // Reads the whole body with the encoding the request declares.
                text = reader.ReadToEnd();
            }
            var parameters = new Dictionary<String, String>();
            foreach (string item in text.Split(new Char[] { '&' }))
            {
                string[] keyvalue = item.Split(new Char[] { '=' });
                // Pairs without an "=" are skipped. Only the text between the first and second "="
                // is kept, so "a=b=c" stores "b".
                if (keyvalue.Length < 2) continue;
                string key = keyvalue[0];
                string value = HttpUtility.UrlDecode(keyvalue[1]);
                // Only values are URL-decoded, and keys are used as sent. A repeated key keeps its
                // last value.
                parameters[key] = value;
            }
            return parameters;
        }

        /// <summary>
        /// Ends a request whose handling failed with status 500, or drops the connection when the
        /// answer had already begun, so that the client is not left waiting.
        /// </summary>
        public static void CloseWithError(HttpListenerContext context)
        {
            // Setting the status fails once headers have been sent, and the catch then aborts the
            // connection.
            try { context.Response.StatusCode = (int)HttpStatusCode.InternalServerError; context.Response.Close(); }
            catch (Exception) { context.Response.Abort(); }
        }

        /// <summary>
        /// Appends each JSON payload to the file at path, separated from the previous one by a
        /// blank line. The first write creates the file without a leading separator.
        /// </summary>
        public static void SaveJsonData(string path, string JsonData)
        {
            if (!File.Exists(path))
            {
                // Create a file to write to.
                File.WriteAllText(path, JsonData);
            }
            else
            {
                File.AppendAllText(path,Environment.NewLine + Environment.NewLine + JsonData);
            }
        }

        /// <summary>
        /// Returns FK_AccountSysCode0 for the given AccountSysCode from TBL_AccountsL1.
        /// Convert.ToInt32 turns a null scalar into 0.
        /// </summary>
        public static int GetAccountCode0(int AccountSysCode)
        {
            var temp = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, @"SELECT FK_AccountSysCode0 FROM TBL_AccountsL1 WHERE (AccountSysCode = @Code)", CommandType.Text);
            temp.Parameters("@Code", AccountSysCode);

            return Convert.ToInt32(temp.ExecuteScalar());
        }

        /// <summary>
        /// Replaces each Persian digit with its ASCII digit and leaves all other characters as they
        /// are, so "۱۲a" becomes "12a". Null input throws.
        /// </summary>
        public static string ToEnlishNumber(string strNum)
        {
             string newNum = strNum;
            for (int j = 0; j < 10; j++)
            {
                newNum = newNum.Replace(pn[j], en[j]);
            }
            return newNum;
        }
    }
}
