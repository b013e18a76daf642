/*
 * Answers a non-GET request whose form fields user and pass identify an agent with a JSON array of
 * the cheques that agent has issued. Handle reads and splits the body, resolves the visitor
 * through PublicMethods, takes the visitor ID from the licence code and passes it to
 * ListChequeGive2Json, which runs the stored procedure and maps each row. Errors never reach the
 * client as text; they are written to the shared PublicFeilds.ErrorOnException field, where a
 * later error replaces an earlier one.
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
    /// <summary>
    /// Serves cheques issued by the agent as JSON for a posted user and password.
    /// </summary>
    public class ListChequeGive_RH : HttpRequestHandler
    {
        /// <summary>
        /// GetName returns this path; it is all lowercase.
        /// </summary>
        public const string NAME = "/listchequegive";

        /// <summary>
        /// async void: exceptions are stored in PublicFeilds.ErrorOnException, and a failure is
        /// answered with status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            // Failures in the GET branch land only in this outer catch, so they are recorded but
            // no status 500 is sent.
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    // The length is set from the byte array before anything is written to the
                    // stream.
                    context.Response.ContentLength64 = responseBytes.Length;
                    // Disposing the output stream closes the response and ends the request.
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
                    // The body is decoded with the encoding the request declares.
                    using (StreamReader reader = new StreamReader(request.InputStream,
                        request.ContentEncoding))
                    {
                        text = reader.ReadToEnd();
                    }
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // Pairs without '=' are skipped, and a repeated key keeps its last value.
                    foreach (var item in text.Split('&'))
                    {
                        // Only par[1] is kept, so a value with a raw '=' is cut short: "pass=ab=c"
                        // yields "ab".
                        var par = item.Split('=');
                        if (par.Length < 2) continue;
                        var key = par[0];
                        // UrlDecode turns '+' into a space and %xx escapes into characters.
                        var val = HttpUtility.UrlDecode(par[1]);
                        data[key] = val;
                    }
                    // Every path that skips serialization sends this empty array.
                    string Json = "[]";
                    string user = "";
                    // Missing form keys leave user or pass null.
                    data.TryGetValue("user", out user);
                    string pass = "";
                    data.TryGetValue("pass", out pass);

                    VisitorParams ConfigurationJson = new VisitorParams();
                    // The placeholder object is replaced at once; a null LisenceCode on the result
                    // is treated as no match.
                    ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    List<ListChequeGive> items = new List<ListChequeGive>();
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        // The visitor ID goes through Int32 and back, so 42 becomes "42"; a value
                        // that is not a whole number throws here and the client gets 500.
                        items = await ListChequeGive2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)));
                    }
                    else
                    {
                        // The error is recorded, but the request still completes normally with
                        // "[]".
                        PublicFeilds.ErrorOnException = "this LisenceCode not found in Tbl_Visitors.";
                    }

                    // Without a licence code the client receives "[]", indistinguishable from
                    // having no cheques.
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                    }

                    // A relative path, so the file is created in the process's current working
                    // directory.
                    string path = "ListChequeGive.txt";

                    // Written only if the file does not yet exist, so it reflects the first
                    // request alone.
                    if (!File.Exists(path))
                        System.IO.File.WriteAllText(path, "User: " + user + " Data: \n" + Json);
                    // The deserialized result is discarded; this step matters only if it throws.
                    if (Json != "[]" && Json != "nok")
                    {
                        List<ListChequeGive> picks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ListChequeGive>>(Json);
                    }

                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes(Json);

                    // This is the byte count, which can differ from Json.Length when the text
                    // holds non-ASCII characters.
                    context.Response.ContentLength64 = responseBytes.Length;
                    using (var stream = context.Response.OutputStream)
                    {
                        stream.Write(responseBytes, 0, responseBytes.Length);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Recorded first, then the response is closed as an error.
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
        /// Returns one item per row of STP_D_ListChequeGive; on a connection or query failure,
        /// returns whatever rows were read before it.
        /// </summary>
        private async static Task<List<ListChequeGive>> ListChequeGive2Json(string visitorID)
        {
            // Returned in every case, so callers never receive null.
            List<ListChequeGive> _listChequeGive = new List<ListChequeGive>();
            ListChequeGive _ListChequeGive = null;
            // The using block disposes the connection even when opening or querying throws.
            using (SqlConnection cnn = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
            {
                string query = null;

                // The procedure's @VisitorID is bound to the command parameter @VisitorId.
                query = "EXEC	[dbo].[STP_D_ListChequeGive] @VisitorID = @VisitorId";

                try
                {
                    //ini
                    cnn.Open();
                    SqlCommand command = new SqlCommand(query, cnn);
                    //Add Parameter visitorId
                    SqlParameter parameter1 = new SqlParameter();
                    parameter1.ParameterName = "@VisitorId";
                    // The ID is passed as a string, so SqlClient sends it as text and the server
                    // does any conversion.
                    parameter1.Value = visitorID;
                    command.Parameters.Add(parameter1);
                    // The method has no await, so despite async it runs synchronously on the
                    // caller's thread.
                    SqlDataReader reader = command.ExecuteReader();
                    System.Data.DataTable dt = new System.Data.DataTable();
                    // Load reads every row into memory before any mapping starts.
                    dt.Load(reader);
                    // A DB null in any column becomes a JSON null; text columns are trimmed first.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // A row that throws is skipped and the loop goes on; a missing column
                        // makes every row throw, leaving an empty list.
                        try
                        {
                            // A fresh object per row keeps rows from sharing one instance.
                            _ListChequeGive = new ListChequeGive();
                            _ListChequeGive.SerialNo = !Convert.IsDBNull(dt.Rows[i]["SerialNo"]) ? Convert.ToString(dt.Rows[i]["SerialNo"]) : null;
                            _ListChequeGive.CheckDate = !Convert.IsDBNull(dt.Rows[i]["CheckDate"]) ? Convert.ToString(dt.Rows[i]["CheckDate"]) : null;
                            // AmmountOUT is formatted as a string in the current culture.
                            _ListChequeGive.AmmountOUT = !Convert.IsDBNull(dt.Rows[i]["AmmountOUT"]) ? Convert.ToString(dt.Rows[i]["AmmountOUT"]) : null;
                            _ListChequeGive.DocDate = !Convert.IsDBNull(dt.Rows[i]["DocDate"]) ? Convert.ToString(dt.Rows[i]["DocDate"]) : null;
                            _ListChequeGive.BankName = !Convert.IsDBNull(dt.Rows[i]["BankName"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["BankName"]).Trim()) : null;
                            _ListChequeGive.Belongto = !Convert.IsDBNull(dt.Rows[i]["Belongto"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Belongto"]).Trim()) : null;
                            _ListChequeGive.Comment = !Convert.IsDBNull(dt.Rows[i]["Comment"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Comment"]).Trim()) : null;
                            _ListChequeGive.Status = !Convert.IsDBNull(dt.Rows[i]["Status"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Status"]).Trim()) : null;
                            // Add comes after every field is set, so a failing row is never added
                            // half-filled.
                            _listChequeGive.Add(_ListChequeGive);
                        }
                        catch (Exception ex)
                        {
                            PublicFeilds.ErrorOnException = "Error in ListChequeGive:  ;" + ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rows added before the failure stay in the returned list.
                    PublicFeilds.ErrorOnException = "Error in ListChequeGive !" + ex.Message;
                }
            }
            return _listChequeGive;
        }
    }
}
