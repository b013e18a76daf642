/*
 * Returns a visitor's settings as JSON. Handle reads the posted user and pass, awaits
 * GetConfigDataDetail and always serializes what it returns, so a rejected login still yields an
 * object whose Status explains why. GetConfigDataDetail first cuts a 12-character license key out
 * of the username. It then joins all visit status descriptions into one pipe-separated string, and
 * finally looks the key up in V_D_Visitors to copy each permission flag as "1" or "0".
 * Intermediate values are kept in instance fields that are reset or overwritten at the start of
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static SolrirexEntity;

namespace Bazaryab_Server
{
    class GetSettingsDetail_RH : HttpRequestHandler
    {
        public const string NAME = "/getsettingsdetail";
        private string user = "";
        private string pass = "";
        private byte[] messageBytes;
        private Dictionary<string, string> postParams;
        private string text;
        private ConfigDataDetail ConfigurationJson;
        private Task<ConfigDataDetail> Configuration_;
        private string Json;

        private ConfigDataDetail Configs_tmp;
        private ConfigDataDetail Configs_result;

        private string LicenseKey = "";
        private string Owner_ID = "";
        private string Company_ID = "";
        private string LicenseCode = "";

        private string StatusTypeStr = "";
        private bool ErrorInVisits = false;

        /// <summary>
        /// Declared async void, so the catch below is the only place failures are handled; they end
        /// the request through CloseWithError instead of a JSON body.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);

                Configuration_ = GetConfigDataDetail(user, pass);
                ConfigurationJson = await Configuration_;
                Json = JsonConvert.SerializeObject(ConfigurationJson);

                messageBytes = Encoding.Default.GetBytes(Json);

                context.Response.ContentLength64 = messageBytes.Length;
                using (var output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error111 ! :" + ex.Message;
                PublicMethods.CloseWithError(context);
            }
        }



        /// <summary>
        /// Fresh result objects and a cleared status string are created on each call, so values
        /// from an earlier request on this handler do not carry over. Database failures are
        /// recorded in ErrorOnException and never thrown to Handle.
        /// </summary>
        async Task<ConfigDataDetail> GetConfigDataDetail(string Username, string Password)
        {
            Configs_tmp = new ConfigDataDetail();
            Configs_result = new ConfigDataDetail();
            StatusTypeStr = "";

            #region Parsing LicenseCode
            try
            {
                // Username must be at least 19 characters or Substring throws; characters 7 to 18
                // form the key. For a 19-character username, the key splits into a 2-character
                // Owner_ID, a 4-character Company_ID and a 6-character LicenseCode.
                LicenseKey = Username.Substring(7, 12);
                Owner_ID = LicenseKey.Substring(0, 2);
                Company_ID = LicenseKey.Substring(2, 4);
                LicenseCode = LicenseKey.Substring(6, 6);
            }
            catch (Exception)
            {
                // Both a null username and one shorter than 19 characters end up here.
                Configs_result.Status = "Wrong License Code Length. Username:" + Username + " Password:" + Password;
                return Configs_result;
            }


            // Substring alone accepts longer usernames, so this check rejects anything but exactly
            // 19 characters.
            if (Username.Length != 19)
            {
                Configs_result.Status = "Wrong License Code Length. Username:" + Username + " Password:" + Password;
                return Configs_result;
            }
            #endregion

            #region Get StatusType 

            try
            {
                using (SqlConnection connection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    string commandStr = @"SELECT [Idx],[VisitType],[Description],[Status] FROM [dbo].[Tbl_D_VisitStatusType]";

                    connection.Open();
                    using (SqlCommand command = new SqlCommand(commandStr, connection))
                    {

                        SqlDataReader reader;
                        reader = command.ExecuteReader();
                        DataTable dataTable = new DataTable();
                        dataTable.Load(reader);
                        int lenRows = dataTable.Rows.Count;
                        // Descriptions are joined with "|" between them, so rows "A", "B", "C"
                        // give "A|B|C", and no rows give an empty string.
                        for (int i = 0; i < lenRows; i++)
                        {
                            if (i != 0)
                                StatusTypeStr = StatusTypeStr + ("|");
                            StatusTypeStr = StatusTypeStr + Convert.ToString(dataTable.Rows[i]["Description"]).Trim();

                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // A failure here is recorded but not returned. The license lookup still runs, and
                // UnSuccVisitTypes carries whatever had been joined so far, possibly nothing.
                PublicFeilds.ErrorOnException = ex.Message;
                ErrorInVisits = true;
            }


            #endregion

            #region Check License Key in DB
            string commandText2 = null;


            // Matches on the full 12-character key, not the 6-character LicenseCode, and takes
            // only the first matching row.
            commandText2=@"SELECT        TOP (1) Title, LisenceCode, GpsInterval, Enable, AccDefCustomer, AccViewFactor, AccViewRemainHesab, AccInsertFactor, AccInsertFactorBG, AccViewVisitList, AccViewRemainKala, AccView5Price, AccViewDiscountPercent, 
                         AccChangeSettings, AccChangePrice, AccSetDiscount, AccViewReports, AccManagerAssistant, ShowAllCustomers, AccViewListInvoices, AccViewListInvoiceDetails, AccViewListBanks, AccViewListChequeGet, 
                         AccViewListChequeGive, InvoiceShareSystem, GPSsystem
            FROM            V_D_Visitors Where [LisenceCode] = @LicenseCode";

            #endregion

            // Closed in the finally block, which also runs on the early return for an unknown key.
            SqlConnection con2 = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            try
            {
                con2.Open();
                SqlCommand command2 = new SqlCommand(commandText2, con2);
                SqlParameter paramLicenseKey = new SqlParameter();

                paramLicenseKey.ParameterName = "@LicenseCode";
                paramLicenseKey.Value = LicenseKey;
                command2.Parameters.Add(paramLicenseKey);

                SqlDataReader reader2 = command2.ExecuteReader();
                DataTable dataTable2 = new DataTable();
                dataTable2.Load(reader2);

                // An unknown key returns a result whose only content is the Status message.
                if (dataTable2.Rows.Count == 0)
                {
                    Configs_result.Status = "LicenseKey is not Exists. Username:" + Username + " Password:" + Password;
                    return Configs_result;
                }

                Configs_tmp.UnSuccVisitTypes = PublicMethods.GetUnicodeString(StatusTypeStr);

                // The visitor id comes from the username, not from the database row: "000123"
                // becomes "123", and a non-numeric LicenseCode throws into the catch below.
                Configs_tmp.VisitorID = Convert.ToString(Convert.ToInt32(LicenseCode.Trim()));

                Configs_tmp.GpsInterval = Convert.ToString(dataTable2.Rows[0]["GpsInterval"]).Trim();
                // Each bit column becomes "1" or "0". A NULL value makes Convert.ToBoolean throw,
                // which sends control to the catch and leaves the result blank.
                Configs_tmp.AccDefCustomer = Convert.ToBoolean(dataTable2.Rows[0]["AccDefCustomer"]) == true ? "1" : "0";
                Configs_tmp.AccViewFactor = Convert.ToBoolean(dataTable2.Rows[0]["AccViewFactor"]) == true ? "1" : "0";
                Configs_tmp.AccViewRemainHesab = Convert.ToBoolean(dataTable2.Rows[0]["AccViewRemainHesab"]) == true ? "1" : "0";
                Configs_tmp.AccInsertFactor = Convert.ToBoolean(dataTable2.Rows[0]["AccInsertFactor"]) == true ? "1" : "0";
                Configs_tmp.AccInsertFactorBG = Convert.ToBoolean(dataTable2.Rows[0]["AccInsertFactorBG"]) == true ? "1" : "0";
                Configs_tmp.AccViewVisitList = Convert.ToBoolean(dataTable2.Rows[0]["AccViewVisitList"]) == true ? "1" : "0";
                Configs_tmp.AccViewRemainKala = Convert.ToBoolean(dataTable2.Rows[0]["AccViewRemainKala"]) == true ? "1" : "0";
                Configs_tmp.AccView5Price = Convert.ToBoolean(dataTable2.Rows[0]["AccView5Price"]) == true ? "1" : "0";
                Configs_tmp.AccViewDiscountPercent = Convert.ToBoolean(dataTable2.Rows[0]["AccViewDiscountPercent"]) == true ? "1" : "0";
                Configs_tmp.AccChangeSettings = Convert.ToBoolean(dataTable2.Rows[0]["AccChangeSettings"]) == true ? "1" : "0";
                Configs_tmp.AccChangePrice = Convert.ToBoolean(dataTable2.Rows[0]["AccChangePrice"]) == true ? "1" : "0";
                Configs_tmp.AccSetDiscount = Convert.ToBoolean(dataTable2.Rows[0]["AccSetDiscount"]) == true ? "1" : "0";
                Configs_tmp.AccViewReports= Convert.ToBoolean(dataTable2.Rows[0]["AccViewReports"]) == true ? "1" : "0";
                Configs_tmp.AccManagerAssistant = Convert.ToBoolean(dataTable2.Rows[0]["AccManagerAssistant"]) == true ? "1" : "0";
                Configs_tmp.ShowAllCustomers = Convert.ToBoolean(dataTable2.Rows[0]["ShowAllCustomers"]) == true ? "1" : "0";

                Configs_tmp.AccViewListInvoices = Convert.ToBoolean(dataTable2.Rows[0]["AccViewListInvoices"]) == true ? "1" : "0"; 
                Configs_tmp.AccViewListInvoiceDetails = Convert.ToBoolean(dataTable2.Rows[0]["AccViewListInvoiceDetails"]) == true ? "1" : "0"; 
                Configs_tmp.AccViewListBanks = Convert.ToBoolean(dataTable2.Rows[0]["AccViewListBanks"]) == true ? "1" : "0"; 
                Configs_tmp.AccViewListChequeGet = Convert.ToBoolean(dataTable2.Rows[0]["AccViewListChequeGet"]) == true ? "1" : "0"; 
                Configs_tmp.AccViewListChequeGive = Convert.ToBoolean(dataTable2.Rows[0]["AccViewListChequeGive"]) == true ? "1" : "0"; 

                Configs_tmp.InvoiceShareSystem= Convert.ToBoolean(dataTable2.Rows[0]["InvoiceShareSystem"]) == true ? "1" : "0";
                Configs_tmp.GPSsystem= Convert.ToBoolean(dataTable2.Rows[0]["GPSsystem"]) == true ? "1" : "0";

                // Only a fully mapped row replaces the result; a failure midway leaves
                // Configs_result as the blank object created at the top.
                Configs_result = Configs_tmp;

            }
            catch (Exception ex)
            {
                // Any failure during the lookup or the mapping, not only opening the connection,
                // is recorded with this message.
                PublicFeilds.ErrorOnException = "Can not open connection ! :117 " + ex.Message;
            }
            finally { con2.Close(); }

            return Configs_result;
        }

        public string GetName()
        {
            return NAME;
        }


    }
}
