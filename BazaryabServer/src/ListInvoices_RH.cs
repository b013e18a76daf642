/*
 * Lists invoices for a visitor from a hand-parsed, URL-encoded POST body. The posted user and pass
 * are resolved to visitor settings through PublicMethods. The visitor ID taken from the licence
 * key, together with the ShowAllCustomers flag, is passed to STP_D_ListInvoices. Its rows are
 * loaded into a DataTable, turned into ListInvoices objects and serialized to JSON as the response
 * body. Without a licence code the body is "[]" and the reason goes to
 * PublicFeilds.ErrorOnException, and the first response is also copied to ListInvoices.txt.
 */
using Newtonsoft.Json;
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace Bazaryab_Server
{
    public class ListInvoices_RH : HttpRequestHandler
    {
        public const string NAME = "/listinvoices";

        /// <summary>
        /// async void: the listener cannot await or observe this method, so every failure must be
        /// caught inside, ends up in PublicFeilds.ErrorOnException and is answered with status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only the exact method string GET is turned away, with a plain text note and the
                // default status; any other method goes on to read the body.
                if (context.Request.HttpMethod == "GET")
                {
                    byte[] ErrMessage = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    context.Response.ContentLength64 = ErrMessage.Length;
                    using (System.IO.Stream output = context.Response.OutputStream)
                    {
                        output.Write(ErrMessage, 0, ErrMessage.Length);
                        return;
                    }
                }
                var request = context.Request;
                string text;
                // The body is decoded with the encoding the client declared in its request
                // headers.
                using (var reader = new StreamReader(request.InputStream,
                                                     request.ContentEncoding))
                {
                    text = reader.ReadToEnd();
                }
                Dictionary<string, string> postParams = new Dictionary<string, string>();
                // An empty body splits into one empty entry with no '=', which is skipped.
                string[] vals = text.Split('&');
                foreach (String val in vals)
                {
                    // Only the text between the first and second '=' is kept, so "note=a=b" yields
                    // the value "a"; keys are not URL-decoded, while UrlDecode turns '+' in values
                    // into spaces.
                    string[] kvals = val.Split('=');
                    if (kvals.Length < 2) continue;
                    string kkey = kvals[0];
                    string kval = HttpUtility.UrlDecode(kvals[1]);
                    // A repeated key keeps its last value.
                    postParams[kkey] = kval;
                }

                string Json = "[]";
                string user = "";
                // A missing field leaves user, and likewise pass, null rather than the empty
                // string it was set to.
                postParams.TryGetValue("user", out user);
                string pass = "";
                postParams.TryGetValue("pass", out pass);
                VisitorParams ConfigurationJson = new VisitorParams();
                ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                List<ListInvoices> ListInvoices = new List<ListInvoices>();
                if (ConfigurationJson.LisenceCode != null)
                {
                    // Converting through Int32 and back gives the visitor ID as plain decimal
                    // text; a value that cannot become an Int32 throws and ends in the catch
                    // below.
                    ListInvoices = await ListInvoices2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)), ConfigurationJson.ShowAllCustomers);
                }
                else
                {
                    // The response still goes out as "[]"; only this message records that the
                    // licence lookup failed.
                    PublicFeilds.ErrorOnException = "this LisenceCode not found in Tbl_Visitors.";
                }
                if (ConfigurationJson.LisenceCode != null)
                {
                    Json = JsonConvert.SerializeObject(ListInvoices);
                }
                string file = "ListInvoices.txt";
                // The file, relative to the process's current directory, is written only when it
                // does not yet exist, so it keeps the first request's user and data, and later
                // requests leave it as it is.
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, "User: " + user + " Pass: ***" + " Data: \n" + Json);
                }
                if (Json != "[]" && Json != "nok")
                {
                    var cTest = JsonConvert.DeserializeObject<List<ListInvoices>>(Json);
                }
                byte[] messageBytes = System.Text.Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = messageBytes.Length;
                using (System.IO.Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                PublicMethods.CloseWithError(context);
            }
        }
        
        public string GetName()
        {
            return NAME;
        }
        
        /// <summary>
        /// Marked async but with no await, so it runs to completion on the caller's thread and
        /// returns an already finished task.
        /// </summary>
        private static async Task<List<ListInvoices>> ListInvoices2Json(string visitorID, bool ShowAllCustomers)
        {
            List<ListInvoices> objlistInvoices = new List<ListInvoices>();
            ListInvoices listinvoices;
            SqlConnection con;
            string strSQL = null;
            strSQL = "EXEC\t[dbo].[STP_D_ListInvoices] @VisitorID = @VisitorId,@ShowAllCustomers = @ShowAllCust";
            // The connection is built before the try, so a malformed connection string throws to
            // Handle's catch instead of being recorded here.
            con = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            DataTable dt;
            try
            {
                con.Open();
                SqlCommand CMD = new SqlCommand(strSQL, con);
                SqlDataReader dr;
                // The flag goes to the procedure as the text "1" for true or "0" for false.
                string ShowAllCust = "1";
                if (ShowAllCustomers == false)
                {
                    ShowAllCust = "0";
                }
                SqlParameter pmshowAllCust = new SqlParameter();
                pmshowAllCust.ParameterName = "@ShowAllCust";
                pmshowAllCust.Value = ShowAllCust;
                CMD.Parameters.Add(pmshowAllCust);
                SqlParameter pmvisitorID = new SqlParameter();
                pmvisitorID.ParameterName = "@VisitorId";
                pmvisitorID.Value = visitorID;
                CMD.Parameters.Add(pmvisitorID);
                // Closing the connection below also closes the reader.
                dr = CMD.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
                int RecCount = dt.Rows.Count;
                for (int i = 0; i < RecCount; i++)
                {
                    // A row that fails to convert is skipped and the loop goes on;
                    // ErrorOnException keeps only the last such message.
                    try
                    {
                        listinvoices = new ListInvoices();
                        // Null columns map to null, 0 or false; CustomerName is trimmed before
                        // GetUnicodeString, but Caption is not.
                        listinvoices.CustomerName = !Convert.IsDBNull(dt.Rows[i]["CustomerName"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["CustomerName"]).Trim()) : null;
                        listinvoices.InvoiceSerialNo = !Convert.IsDBNull(dt.Rows[i]["InvoiceSerialNo"]) ? Convert.ToString(dt.Rows[i]["InvoiceSerialNo"]) : null;
                        listinvoices.InvoiceDate = !Convert.IsDBNull(dt.Rows[i]["InvoiceDate"]) ? Convert.ToString(dt.Rows[i]["InvoiceDate"]) : null;
                        listinvoices.TotalAmount = !Convert.IsDBNull(dt.Rows[i]["TotalAmount"]) ? Convert.ToDecimal(dt.Rows[i]["TotalAmount"]) : 0;
                        listinvoices.Caption = !Convert.IsDBNull(dt.Rows[i]["Caption"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Caption"])) : null;
                        listinvoices.Type = !Convert.IsDBNull(dt.Rows[i]["Type"]) ? Convert.ToInt32(dt.Rows[i]["Type"]) : 0;
                        listinvoices.FK_DocsysCode = !Convert.IsDBNull(dt.Rows[i]["FK_DocsysCode"]) ? Convert.ToInt32(dt.Rows[i]["FK_DocsysCode"]) : 0;
                        listinvoices.Amani = !Convert.IsDBNull(dt.Rows[i]["Amani"]) ? Convert.ToBoolean(dt.Rows[i]["Amani"]) : false;
                        objlistInvoices.Add(listinvoices);
                    }
                    catch (System.Exception ex)
                    {
                        PublicFeilds.ErrorOnException = "Error in ListInvoices: 300 ;" + ex.Message;
                    }
                }
            }
            catch (System.Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error in ListInvoices !" + ex.Message;
            }
            finally { con.Close(); }
            return objlistInvoices;
        }
    }
}
