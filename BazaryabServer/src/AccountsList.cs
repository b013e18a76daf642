/*
 * Answers a POST with the JSON list of accounts for the visitor whose credentials are posted.
 * Handle reads user and pass, awaits the visitor parameters and, when they carry a licence code,
 * derives the visitor ID from that code. It passes the ID to GetAllAccountsToJson, which runs a
 * stored procedure and maps each row to an Accounts object. The list is serialized, saved to
 * AccountsList.txt and written as the response body. Handle and the query method share the
 * instance fields that hold the request's state.
 */
using System.Text;
using System.Net;
using System;
using System.Collections.Generic;
using System.Web;
using AppConfiguration;
using Newtonsoft.Json;
using static SolrirexEntity;
using System.Data;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    public class AccountsList : HttpRequestHandler
    {
        /// <summary>
        /// Route path that GetName returns.
        /// </summary>
        public const string NAME = "/AccountsList";
        /// <summary>
        /// Starts as "[]", so a request whose credentials yield no licence code still gets an empty
        /// JSON array as its body.
        /// </summary>
        private string Json = "[]";
        Dictionary<string, string> postParams;
        private string user = "";
        private string pass = "";
        byte[] messageBytes;

        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<Accounts> accounts;
        private List<Accounts> AccountsTmp;
        private Task<List<Accounts>> AllAccounts;

        /// <summary>
        /// This is async void, so the caller cannot observe exceptions. Every failure is caught
        /// below, recorded in ErrorOnException and answered with status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
              try
                {
                    postParams = PublicMethods.GetPostParameters(context);
                    // TryGetValue leaves user, and pass below, null when the key is absent, and
                    // that null is passed on to GetVisitorParamsInClientSide.
                    postParams.TryGetValue("user", out user);
                    postParams.TryGetValue("pass", out pass);
                    this.ConfigurationJson = new VisitorParams();
                    Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    this.ConfigurationJson = await Configuration_;
                    this.accounts = new List<Accounts>();

                    // A null LisenceCode means no visitor was matched. The error text is recorded,
                    // but the request still completes along the normal path with the body "[]".
                    if (this.ConfigurationJson.LisenceCode != null)
                    {
                        // The visitor ID from the licence key goes through Convert.ToInt32 and
                        // back to a string. A value that cannot convert throws and lands in the
                        // outer catch.
                        AllAccounts = GetAllAccountsToJson(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(this.ConfigurationJson.LisenceCode).VisitorID)));
                        this.accounts = await AllAccounts;
                    }
                    else
                    {
                        PublicFeilds.ErrorOnException = "this VisitorCode not found in Table Tbl_Visitors.";
                    }
                    if (this.ConfigurationJson.LisenceCode != null)
                    {
                        this.Json = JsonConvert.SerializeObject(this.accounts);
                        PublicMethods.SaveJsonData(@"AccountsList.txt", Json);
                    }

                    if (this.Json != "[]" && this.Json != "nok")
                    {
                        List<Accounts> accountsjson = JsonConvert.DeserializeObject<List<Accounts>>(this.Json);
                    }
                    // Encoding.Default is the ANSI code page on .NET Framework and UTF-8 on .NET
                    // Core and later, so the bytes sent depend on the runtime.
                    messageBytes = Encoding.Default.GetBytes(Json);

                    // ContentLength64 must be set before the first write to the output stream.
                    // Disposing the stream at the end of the using block ends the response.
                    context.Response.ContentLength64 = messageBytes.Length;
                    using (var stream = context.Response.OutputStream)
                    {
                        stream.Write(messageBytes, 0, messageBytes.Length);
                    }
                }
                catch (Exception ex)
                {

                    PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                    PublicMethods.CloseWithError(context);
                }
        }


        /// <summary>
        /// Nothing in this method is awaited, so the query runs synchronously on the caller.
        /// AccountsTmp belongs to this request's handler. If the query fails, the rows collected
        /// so far are returned.
        /// </summary>
        private async Task<List<Accounts>> GetAllAccountsToJson(string visitorID)
        {

            AccountsTmp = new List<Accounts>();
            try
            {
                Accounts account;
                // Runs STP_D_AccountsList with the visitor ID as its only parameter and reads the
                // whole result into a DataTable.
                MySqlCommand myCmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_AccountsList", CommandType.StoredProcedure);
                myCmd.Parameters("@VisitorId", visitorID);
                DataTable myData;
                myData = myCmd.ExecuteReader();
                int iRowsCount = myData.Rows.Count;
                for (int i = 0; i < iRowsCount; i++)
                {
                    try
                    {
                        account = new Accounts();
                        account.FK_AccountSysCode0 = Convert.ToInt32(myData.Rows[i]["FK_AccountSysCode0"]);
                        account.AccountSysCode = Convert.ToInt32(myData.Rows[i]["AccountSysCode"]);
                        // A DBNull CreditLimit becomes 0 and a DBNull BedehkarOnly becomes false.
                        // FK_AccountSysCode0 and AccountSysCode have no such guard, so a DBNull
                        // there throws and that row is skipped.
                        account.CreditLimit = !Convert.IsDBNull(myData.Rows[i]["CreditLimit"]) ? Convert.ToDecimal(myData.Rows[i]["CreditLimit"]) : 0;
                        account.Title = PublicMethods.GetUnicodeString(Convert.ToString(myData.Rows[i]["Title"]).Trim());
                        account.BedehkarOnly = !Convert.IsDBNull(myData.Rows[i]["BedehkarOnly"]) ? Convert.ToBoolean(myData.Rows[i]["BedehkarOnly"]) : false;
                        AccountsTmp.Add(account);
                    }
                    catch (Exception ex)
                    {
                        // The message carries the loop index i. The continue moves on to the next
                        // row, so a bad row drops only itself: when row 1 fails, rows 0 and 2 are
                        // still kept.
                        PublicFeilds.ErrorOnException = "Can not Add this accountsyscode to Json String! accountsyscode: " + i + " ;" + ex.Message;
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Each failure overwrites ErrorOnException, so only the last message from a
                // request survives.
                PublicFeilds.ErrorOnException = "Error in GetAllCustomers2Json !" + ex.Message;
            }
            return AccountsTmp;
        }

        public string GetName()
        {
            return NAME;
        }
    }
}
