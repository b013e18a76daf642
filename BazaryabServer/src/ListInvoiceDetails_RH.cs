/*
 * Returns invoice line items as JSON in reply to a POST that carries user and pass form fields.
 * Handle parses the body and resolves the credentials to visitor parameters. When a licence code
 * is present, it passes both the visitor id and the visitor's ShowAllCustomers flag to
 * ListInvoiceDetails2Json. That method runs STP_D_ListInvoiceDetails and maps each row, keeping
 * NULL text columns as null and NULL numeric ones as 0. The JSON is written to
 * ListInvoiceDetails.txt when that file is missing, round-tripped through the deserializer and
 * sent; without a licence code the body is "[]".
 */
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace Bazaryab_Server
{
    public class ListInvoiceDetails_RH : HttpRequestHandler
    {
        public const string NAME = "/listinvoicedetails";

        /// <summary>
        /// async void: failures are recorded in PublicFeilds.ErrorOnException and answered with
        /// status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only an exact "GET" gets the fixed text; any other verb proceeds to read a body.
                if (context.Request.HttpMethod == "GET")
                {
                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    context.Response.ContentLength64 = responseBytes.Length;
                    using (var stream = context.Response.OutputStream)
                    {
                        stream.Write(responseBytes, 0, responseBytes.Length);
                    }
                    return;
                }
                HttpListenerRequest request = context.Request;
                try
                {
                    // read posted form data:
                    string text;
                    using (StreamReader reader = new StreamReader(request.InputStream,
                        request.ContentEncoding))
                    {
                        text = reader.ReadToEnd();
                    }
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // Form pairs without '=' are skipped, and a repeated key keeps its last value.
                    foreach (var item in text.Split('&'))
                    {
                        // Only the text between the first and second '=' becomes the value, so
                        // a=b=c gives b. Keys are used undecoded.
                        var par = item.Split('=');
                        if (par.Length < 2) continue;
                        var key = par[0];
                        var val = HttpUtility.UrlDecode(par[1]);
                        data[key] = val;
                    }
                    string Json = "[]";
                    string user = "";
                    // TryGetValue overwrites the "" initializer with null when the field is
                    // missing, and that null is what reaches the credential lookup.
                    data.TryGetValue("user", out user);
                    string pass = "";
                    data.TryGetValue("pass", out pass);

                    VisitorParams ConfigurationJson = new VisitorParams();
                    ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    List<ListInvoiceDetails> items = new List<ListInvoiceDetails>();
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        // The visitor id is normalized through int to plain decimal text.
                        // ShowAllCustomers comes from the same visitor parameters, so each
                        // visitor's own setting decides the scope of the query.
                        items = await ListInvoiceDetails2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)),ConfigurationJson.ShowAllCustomers);
                    }
                    else
                    {
                        PublicFeilds.ErrorOnException = "this LisenceCode not found in Tbl_Visitors.";
                    }

                    // Serializing only under this check keeps Json at "[]" when the lookup found
                    // no licence code.
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                    }

                    string path = "ListInvoiceDetails.txt";

                    // Written only when the file does not exist yet, relative to the working
                    // directory, so later requests do not overwrite the first recorded one.
                    if (!File.Exists(path))
                        System.IO.File.WriteAllText(path, "User: " + user + " Data: \n" + Json);
                    // The parsed list is unused, and a deserialization exception is its only
                    // effect, which sends the request to the error path. An empty result
                    // serializes to "[]" and skips this step.
                    if (Json != "[]" && Json != "nok")
                    {
                        List<ListInvoiceDetails> picks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ListInvoiceDetails>>(Json);
                    }

                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes(Json);

                    // The byte count of the encoded body is used, not the string length.
                    context.Response.ContentLength64 = responseBytes.Length;
                    using (var stream = context.Response.OutputStream)
                    {
                        stream.Write(responseBytes, 0, responseBytes.Length);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                    PublicMethods.CloseWithError(context);
                }

            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
            }
        }

        public string GetName()
        {
            return NAME;
        }
        /// <summary>
        /// Runs STP_D_ListInvoiceDetails with the visitor id and the show-all flag and maps each
        /// row into a ListInvoiceDetails. Nothing is awaited, so the work is synchronous. A
        /// database failure is recorded and returns the rows mapped so far, and a row whose
        /// conversion throws is skipped.
        /// </summary>
        private async static Task<List<ListInvoiceDetails>> ListInvoiceDetails2Json(string visitorID,bool ShowAllCustomers)
        {
            List<ListInvoiceDetails> _listInvoiceDetails = new List<ListInvoiceDetails>();
            ListInvoiceDetails _invoiceDetails = null;
            using (SqlConnection cnn = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
            {
                string query = null;

                query = "EXEC	[dbo].[STP_D_ListInvoiceDetails] @VisitorID = @VisitorId,@ShowAllCustomers = @ShowAllCust";

                try
                {
                    //ini
                    cnn.Open();
                    SqlCommand command = new SqlCommand(query, cnn);
                    //Add Parameter ShowAllCustomers
                    string paramshowAllCust = "1";
                    if (ShowAllCustomers == false) { paramshowAllCust = "0"; }
                    // Parameters are bound by name in this text command, so adding @ShowAllCust
                    // before @VisitorId does not change which value each argument gets.
                    SqlParameter parameter3 = new SqlParameter();
                    parameter3.ParameterName = "@ShowAllCust";
                    parameter3.Value = paramshowAllCust;
                    command.Parameters.Add(parameter3);
                    //Add Parameter visitorId
                    SqlParameter parameter1 = new SqlParameter();
                    parameter1.ParameterName = "@VisitorId";
                    parameter1.Value = visitorID;
                    command.Parameters.Add(parameter1);
                    SqlDataReader reader = command.ExecuteReader();
                    System.Data.DataTable dt = new System.Data.DataTable();
                    dt.Load(reader);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            _invoiceDetails = new ListInvoiceDetails();
                            // Text columns keep NULL as null; Unit and Title are also trimmed and
                            // passed through GetUnicodeString.
                            _invoiceDetails.GoodSysCode = !Convert.IsDBNull(dt.Rows[i]["GoodSysCode"]) ? Convert.ToString(dt.Rows[i]["GoodSysCode"]) : null;
                            _invoiceDetails.Quantity = !Convert.IsDBNull(dt.Rows[i]["Quantity"]) ? Convert.ToString(dt.Rows[i]["Quantity"]) : null;
                            _invoiceDetails.Fee = !Convert.IsDBNull(dt.Rows[i]["Fee"]) ? Convert.ToString(dt.Rows[i]["Fee"]) : null;
                            _invoiceDetails.Unit = !Convert.IsDBNull(dt.Rows[i]["Unit"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Unit"]).Trim()) : null;
                            // DiscountPercent and TaxPer become 0 when NULL, so NULL and a stored
                            // zero give the same value; a stored 9 becomes 9m.
                            _invoiceDetails.DiscountPercent = !Convert.IsDBNull(dt.Rows[i]["DiscountPercent"]) ? Convert.ToDecimal(dt.Rows[i]["DiscountPercent"]) : 0;
                            _invoiceDetails.Title = !Convert.IsDBNull(dt.Rows[i]["Title"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Title"]).Trim()) : null;
                            _invoiceDetails.RowNo = !Convert.IsDBNull(dt.Rows[i]["RowNo"]) ? Convert.ToString(dt.Rows[i]["RowNo"]) : null;
                            _invoiceDetails.TotalFee = !Convert.IsDBNull(dt.Rows[i]["TotalFee"]) ? Convert.ToString(dt.Rows[i]["TotalFee"]) : null;
                            // FK_InvoiceSysCode is the one integer column. NULL becomes 0, and a
                            // value outside int range throws, which drops the row.
                            _invoiceDetails.FK_InvoiceSysCode = !Convert.IsDBNull(dt.Rows[i]["FK_InvoiceSysCode"]) ? Convert.ToInt32(dt.Rows[i]["FK_InvoiceSysCode"]) : 0;
                            _invoiceDetails.TaxPer = !Convert.IsDBNull(dt.Rows[i]["TaxPer"]) ? Convert.ToDecimal(dt.Rows[i]["TaxPer"]) : 0;
                            // Add comes after every conversion, so only fully mapped rows enter
                            // the list.
                            _listInvoiceDetails.Add(_invoiceDetails);
                        }
                        catch (Exception ex)
                        {
                            PublicFeilds.ErrorOnException = "Error in ListInvoiceDetails:  ;" + ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PublicFeilds.ErrorOnException = "Error in ListInvoiceDetails !" + ex.Message;
                }
            }
            // The list may be empty, but it is never null, so the caller can serialize it
            // directly.
            return _listInvoiceDetails;
        }
    }
}
