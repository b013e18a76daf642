/*
 * Lists a visitor's cheque records as JSON in reply to a POST with user and pass form fields.
 * Handle decodes the body and looks up the visitor parameters for those credentials. When a
 * licence code is returned, it passes the visitor id to ListChequeGet2Json, which runs
 * STP_D_ListChequeGet and maps every row into a ListChequeGet. The serialized list is written to
 * ListChequeGet.txt if that file is absent, checked by deserializing it, and sent back. Without a
 * licence code the reply is "[]"; a GET gets a fixed text reply.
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
    class ListChequeGet_RH : HttpRequestHandler
    {
        public const string NAME = "/listchequeget";

        /// <summary>
        /// async void: failures are recorded in PublicFeilds.ErrorOnException and answered
        /// with status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only the exact verb GET is turned away; HEAD, PUT and other verbs fall through
                // to body parsing.
                if (context.Request.HttpMethod == "GET")
                {
                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    // The length is set in bytes of the encoded text, which is what the client
                    // reads.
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
                    // Pairs without '=' are skipped, and a repeated key keeps its last value.
                    foreach (var item in text.Split('&'))
                    {
                        // Splitting on every '=' means a pair a=b=c keeps only b. An encoded %3D
                        // in a value survives, since decoding runs after the split.
                        var par = item.Split('=');
                        if (par.Length < 2) continue;
                        var key = par[0];
                        var val = HttpUtility.UrlDecode(par[1]);
                        data[key] = val;
                    }
                    string Json = "[]";
                    string user = "";
                    // If the form has no user field, TryGetValue sets user to null; pass behaves
                    // the same way.
                    data.TryGetValue("user", out user);
                    string pass = "";
                    data.TryGetValue("pass", out pass);

                    VisitorParams ConfigurationJson = new VisitorParams();
                    ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    List<ListChequeGet> items = new List<ListChequeGet>();
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        // VisitorID is converted to int and back to a string, so a value the
                        // conversion rejects throws here and the request takes the error path
                        // below.
                        items = await ListChequeGet2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)));
                    }
                    else
                    {
                        PublicFeilds.ErrorOnException = "this LisenceCode not found in Tbl_Visitors.";
                    }

                    // This repeats the licence test above; serializing only here keeps Json at
                    // "[]" when no licence code came back.
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                    }

                    string path = "ListChequeGet.txt";

                    // The relative path resolves against the working directory. Because the file
                    // is written only when missing, just one request's user and data are kept
                    // until someone deletes it.
                    if (!File.Exists(path))
                        System.IO.File.WriteAllText(path, "User: " + user + " Data: \n" + Json);
                    // The parsed list is unused; only a deserialization exception has an effect,
                    // and it turns the response into status 500.
                    if (Json != "[]" && Json != "nok")
                    {
                        List<ListChequeGet> picks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ListChequeGet>>(Json);
                    }

                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes(Json);

                    // Disposing the stream after the write closes the response, so the return that
                    // follows sends nothing more.
                    context.Response.ContentLength64 = responseBytes.Length;
                    using (var stream = context.Response.OutputStream)
                    {
                        stream.Write(responseBytes, 0, responseBytes.Length);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Failures in reading, lookup, serialization, the file write or the check
                    // above all end here.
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
        /// Runs STP_D_ListChequeGet for a visitor and maps rows into ListChequeGet items, all
        /// synchronously since nothing is awaited. A failure while opening or reading the database
        /// is recorded, and the method returns the rows gathered so far; the using block still
        /// disposes the connection.
        /// </summary>
        private async static Task<List<ListChequeGet>> ListChequeGet2Json(string visitorID)
        {
            List<ListChequeGet> _listChequeGet = new List<ListChequeGet>();
            ListChequeGet _ListChequeGet = null;
            using (SqlConnection cnn = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
            {
                string query = null;

                query = "EXEC	[dbo].[STP_D_ListChequeGet] @VisitorID = @VisitorId";

                try
                {
                    //ini
                    cnn.Open();
                    SqlCommand command = new SqlCommand(query, cnn);
                    //Add Parameter visitorId
                    SqlParameter parameter1 = new SqlParameter();
                    parameter1.ParameterName = "@VisitorId";
                    // The visitor id is bound as text under the name the query passes to
                    // @VisitorID.
                    parameter1.Value = visitorID;
                    command.Parameters.Add(parameter1);
                    SqlDataReader reader = command.ExecuteReader();
                    System.Data.DataTable dt = new System.Data.DataTable();
                    // The whole result set is buffered in the table before any row is mapped.
                    dt.Load(reader);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            _ListChequeGet = new ListChequeGet();
                            // Every field maps NULL to null. SerialNo, CheckDate, AmmountIN and
                            // DocDate pass through as text with no trimming.
                            _ListChequeGet.SerialNo = !Convert.IsDBNull(dt.Rows[i]["SerialNo"]) ? Convert.ToString(dt.Rows[i]["SerialNo"]) : null;
                            _ListChequeGet.CheckDate = !Convert.IsDBNull(dt.Rows[i]["CheckDate"]) ? Convert.ToString(dt.Rows[i]["CheckDate"]) : null;
                            // Display text columns are trimmed before GetUnicodeString, so
                            // surrounding spaces never reach that conversion.
                            _ListChequeGet.BankName = !Convert.IsDBNull(dt.Rows[i]["BankName"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["BankName"]).Trim()) : null;
                            _ListChequeGet.AmmountIN = !Convert.IsDBNull(dt.Rows[i]["AmmountIN"]) ? Convert.ToString(dt.Rows[i]["AmmountIN"]) : null;
                            _ListChequeGet.DocDate = !Convert.IsDBNull(dt.Rows[i]["DocDate"]) ? Convert.ToString(dt.Rows[i]["DocDate"]) : null;
                            _ListChequeGet.Belongto = !Convert.IsDBNull(dt.Rows[i]["Belongto"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Belongto"]).Trim()) : null;
                            _ListChequeGet.Comment = !Convert.IsDBNull(dt.Rows[i]["Comment"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Comment"]).Trim()) : null;
                            _ListChequeGet.Status = !Convert.IsDBNull(dt.Rows[i]["Status"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Status"]).Trim()) : null;
                            // Adding last means a row that fails any conversion is skipped whole
                            // rather than added half-filled.
                            _listChequeGet.Add(_ListChequeGet);
                        }
                        catch (Exception ex)
                        {
                            PublicFeilds.ErrorOnException = "Error in ListChequeGet:  ;" + ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PublicFeilds.ErrorOnException = "Error in ListChequeGet !" + ex.Message;
                }
            }
            return _listChequeGet;
        }
    }
}
