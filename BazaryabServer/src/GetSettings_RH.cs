/*
 * Serves settings requests on /getsettings: a POST carrying lic and mac is answered with a
 * ConfigData JSON object read from the BazaryabDB licence tables. Handle rejects GET with a
 * plain-text message, decodes the form body itself, awaits GetConfigData and writes the serialized
 * result. GetConfigData first joins all visit-status descriptions into one string. It then loads
 * the licence row, checks the device code and copies server, visitor and permission values into
 * the result. Failures are recorded in ErrorOnException, and an empty or partly filled ConfigData
 * is still returned, so the client gets a JSON body unless Handle itself throws.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using static SolrirexEntity;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using static Bazaryab_Server.PublicFeilds;
using static Bazaryab_Server.PublicMethods;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    class GetSettings_RH : HttpRequestHandler
    {
        public const string NAME = "/getsettings";        
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only GET gets the notice; any other method is treated as a form post.
                if (context.Request.HttpMethod == "GET")
                {
                    var message = "Please Send with Post Method!";
                    var messageBytes_2 = Encoding.Default.GetBytes(message);
                    context.Response.ContentLength64 = messageBytes_2.Length;
                    using (Stream output = context.Response.OutputStream)
                    {
                        output.Write(messageBytes_2, 0, messageBytes_2.Length);
                    }
                    return;
                }
                //Answer to HTTP Post -request(AJAX) 
                var httpPost = context.Request;
                string text;
                // The body is decoded with the encoding the request declares.
                using (var reader = new StreamReader(httpPost.InputStream,

                httpPost.ContentEncoding))
                { text = reader.ReadToEnd(); }
                //Convert request to key-value paires
                var postParams = new Dictionary<string, string>();
                // Pairs without '=' are skipped, only the value is URL-decoded, and a repeated key
                // keeps its last value. For example, lic=AB12&mac=00%3A1A gives lic AB12 and mac
                // 00:1A.
                foreach (var param in text.Split('&'))
                { var parts = param.Split('='); if (parts.Length < 2) continue; var key = parts[0]; var value = System.Web.HttpUtility.UrlDecode(parts[1]); postParams[key] = value; }

                //Client defines which and how much variables are sent. 
                var LicenceKey = "";
                // Missing fields leave LicenceKey or UniqCode null.
                postParams.TryGetValue("lic", out LicenceKey);
                var UniqCode = ""; //Mac Address
                postParams.TryGetValue("mac", out UniqCode);
                var ConfigurationJson = new ConfigData();
                //حالت اندروید برای آینده 
                ConfigurationJson = await GetConfigData(LicenceKey, UniqCode);
                var Json = Newtonsoft.Json.JsonConvert.SerializeObject(ConfigurationJson);
                var messageBytes = Encoding.Default.GetBytes(Json);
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
        private static async Task<ConfigData> GetConfigData(string LicenceKey, string UniqCode)
        {
            // Configs starts empty and is what every early exit returns; the reason for an exit
            // goes only to ErrorOnException.
            var Configs = new ConfigData();
       
            var VisiType = "";

            try
            {
                // Visit-status descriptions are joined with '|' in row order, so rows A, B, C give
                // A|B|C. An empty table or a failed query leaves VisiType empty, and the lookup
                // still continues.
                using (SqlConnection conn = new SqlConnection(PublicFeilds.connetionString_BazaryabDB))
                {
                    var sqlQuery = "SELECT [Idx],[VisitType],[Description],[Status] FROM [dbo].[Tbl_VisitStatusType]";

                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sqlQuery, conn))
                    {
                        var dt = cmd.ExecuteReader();
                        var table = new DataTable();
                        table.Load(dt);
                        var count = table.Rows.Count;
                        for (int i = 0; i < count; i++)
                        {
                            if (i != 0)
                            {
                                VisiType += "|";
                            }
                            VisiType += Convert.ToString(table.Rows[i]["Description"]).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOnException = ex.Message;
            }
            var SelectByLisenceQuery = "";
            // Joins the licence master row to its detail rows on company ID and keeps the first
            // row whose LicenceCode equals the posted key, which is bound as a parameter.
            SelectByLisenceQuery = "SELECT  Top 1   dbo.Tbl_License_Master.CompanyIDSys, dbo.Tbl_License_Master.CompanyName, dbo.Tbl_License_Master.Owner, dbo.Tbl_License_Master.ServerInstanceName,";
            SelectByLisenceQuery += "dbo.Tbl_License_Master.ServerIP, dbo.Tbl_License_Master.ServerPort, dbo.Tbl_License_Master.DbName, dbo.Tbl_License_Master.Enable AS IsLicenseActive,";
            SelectByLisenceQuery += "dbo.Tbl_License_Master.ExpireDate AS ExpDateLicense, dbo.Tbl_License_Master.PanelToken, dbo.Tbl_License_Details.VisitorIDSys,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.VisitorName, dbo.Tbl_License_Details.LicenceCode, dbo.Tbl_License_Details.MacCode, dbo.Tbl_License_Details.Username,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.Password, dbo.Tbl_License_Details.GpsInterval, dbo.Tbl_License_Details.ExpireDate, dbo.Tbl_License_Details.IsAppExpired,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.IsAppDemo, dbo.Tbl_License_Details.Enable, dbo.Tbl_License_Details.DeviceID, dbo.Tbl_License_Details.IconFile,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.fuel, dbo.Tbl_License_Details.MobileNumber, dbo.Tbl_License_Details.GroupID, dbo.Tbl_License_Details.RegID,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.AccDefCustomer, dbo.Tbl_License_Details.AccViewFactor, dbo.Tbl_License_Details.AccViewRemainHesab, dbo.Tbl_License_Details.AccInsertFactor,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.AccInsertFactorBG, dbo.Tbl_License_Details.AccViewVisitList, dbo.Tbl_License_Details.AccViewRemainKala, dbo.Tbl_License_Details.AccView5Price,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.AccViewDiscountPercent, dbo.Tbl_License_Details.AccChangeSettings, dbo.Tbl_License_Details.AccChangePrice, dbo.Tbl_License_Details.AccSetDiscount,";
            SelectByLisenceQuery += "dbo.Tbl_License_Details.AccViewReports, dbo.Tbl_License_Details.AccManagerAssistant ";
            SelectByLisenceQuery += "FROM  dbo.Tbl_License_Master INNER JOIN   dbo.Tbl_License_Details ON dbo.Tbl_License_Master.CompanyIDSys = dbo.Tbl_License_Details.CompanyID";
            SelectByLisenceQuery += " WHERE dbo.Tbl_License_Details.LicenceCode = @LicenseCode";
            SqlConnection Conn = new SqlConnection(PublicFeilds.connetionString_BazaryabDB);
            try
            {
                Conn.Open();
                SqlCommand mycommand = new SqlCommand(SelectByLisenceQuery, Conn);
                SqlParameter LicenseCodeParameter = new SqlParameter();
                LicenseCodeParameter.ParameterName = "@LicenseCode";
                LicenseCodeParameter.Value = LicenceKey;
                mycommand.Parameters.Add(LicenseCodeParameter);
                SqlDataReader myreader = mycommand.ExecuteReader();
                DataTable MyCusTable = new DataTable();
                MyCusTable.Load(myreader);
                // No matching licence returns the empty ConfigData.
                if (MyCusTable.Rows.Count == 0)
                {
                    ErrorOnException = "لایسنس مورد نظر یافت نشد! ";
                    return Configs;
                }
                var StoredMacCode = Convert.ToString(MyCusTable.Rows[0]["MacCode"]).Trim();
                // The request is refused only when a device code is stored, the posted code
                // differs from it, and the posted code is either missing or not trusted. An empty
                // stored code accepts any device, and a null posted code never reaches the trust
                // check.
                if (StoredMacCode != "" && UniqCode != StoredMacCode
                    && (UniqCode == null || !GetSettingsMaster_RH.IsTrusted_MacAddress(UniqCode)))
                {
                    ErrorOnException = "MAC Address does not match.";
                    return Configs;
                }
                // A fresh object is filled from the single row; if a conversion below throws, the
                // fields set so far remain in the returned object.
                Configs = new ConfigData();

                //اطلاعات سرور
                Configs.ServerIP = Convert.ToString(MyCusTable.Rows[0]["ServerIP"]).Trim();
                Configs.ServerPort = Convert.ToString(MyCusTable.Rows[0]["ServerPort"]).Trim();
                //اطلاعات کاربر
                Configs.GpsInterval = Convert.ToString(MyCusTable.Rows[0]["GpsInterval"]).Trim();
                Configs.VisitorID = Convert.ToString(MyCusTable.Rows[0]["VisitorIDSys"]).Trim();
                Configs.VisitorName = GetUnicodeString(Convert.ToString(MyCusTable.Rows[0]["VisitorName"]).Trim());
                Configs.CompanyId = Convert.ToString(MyCusTable.Rows[0]["CompanyIDSys"]).Trim();
                Configs.CompanyName = GetUnicodeString(Convert.ToString(MyCusTable.Rows[0]["CompanyName"]).Trim());
                Configs.Username = Convert.ToString(MyCusTable.Rows[0]["Username"]).Trim();
                Configs.Password = Convert.ToString(MyCusTable.Rows[0]["Password"]).Trim();
                Configs.ExpireDate = Convert.ToString(MyCusTable.Rows[0]["ExpireDate"]).Trim();
                Configs.IsAppExpire = Convert.ToString(MyCusTable.Rows[0]["IsAppExpired"]).Trim();
                Configs.IsAppDemo = Convert.ToString(MyCusTable.Rows[0]["IsAppDemo"]).Trim();

                //انواع نظرسنجی
                Configs.UnSuccVisitTypes = GetUnicodeString(VisiType);

                ////مجوز ها
                Configs.AccDefCustomer = Convert.ToString(MyCusTable.Rows[0]["AccDefCustomer"]).Trim();
                Configs.AccViewFactor = Convert.ToString(MyCusTable.Rows[0]["AccViewFactor"]).Trim();
                Configs.AccViewRemainHesab = Convert.ToString(MyCusTable.Rows[0]["AccViewRemainHesab"]).Trim();
                Configs.AccInsertFactor = Convert.ToString(MyCusTable.Rows[0]["AccInsertFactor"]).Trim();
                Configs.AccInsertFactorBG = Convert.ToString(MyCusTable.Rows[0]["AccInsertFactorBG"]).Trim();
                Configs.AccViewVisitList = Convert.ToString(MyCusTable.Rows[0]["AccViewVisitList"]).Trim();
                Configs.AccViewRemainKala = Convert.ToString(MyCusTable.Rows[0]["AccViewRemainKala"]).Trim();
                Configs.AccView5Price = Convert.ToString(MyCusTable.Rows[0]["AccView5Price"]).Trim();
                Configs.AccViewDiscountPercent = Convert.ToString(MyCusTable.Rows[0]["AccViewDiscountPercent"]).Trim();
                Configs.AccChangeSettings = Convert.ToString(MyCusTable.Rows[0]["AccChangeSettings"]).Trim();
                Configs.AccChangePrice = Convert.ToString(MyCusTable.Rows[0]["AccChangePrice"]).Trim();
                Configs.AccSetDiscount = Convert.ToString(MyCusTable.Rows[0]["AccSetDiscount"]).Trim();
                Configs.AccViewReports = Convert.ToString(MyCusTable.Rows[0]["AccViewReports"]).Trim();
                Configs.AccManagerAssistant = Convert.ToString(MyCusTable.Rows[0]["AccManagerAssistant"]).Trim();
            }
            catch (Exception exc)
            {
                // The catch records the failure together with the posted key and falls through to
                // return whatever Configs holds.
                ErrorOnException = "خطا 111 " + exc.Message + "کد لایسنس:" + LicenceKey;
            }
            return Configs;
        }
        public string GetName()
        {
            return NAME;
        }

    }
}
