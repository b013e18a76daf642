/*
 * Returns a visitor's bank accounts as JSON in reply to a POST carrying user and pass form fields.
 * Handle parses the body and resolves the credentials to visitor parameters. When a licence code
 * comes back, it passes the visitor id to ListBanks2Json, which runs STP_D_ListBanks and maps each
 * row to a ListBanks item. Before the JSON is sent, it is written with the user name to
 * ListBanks.txt when that file is missing and round-tripped through the deserializer. GET requests
 * get a fixed text reply instead.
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
    class ListBanks_RH : HttpRequestHandler
    {
        public const string NAME = "/listbanks";

        /// <summary>
        /// async void: exceptions update PublicFeilds.ErrorOnException, and on failure the
        /// response is status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only the exact verb GET is turned away; other verbs go on to body parsing.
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
                    // Pairs without '=' are skipped, and a repeated key keeps its last value.
                    foreach (var item in text.Split('&'))
                    {
                        // A pair like a=b=c keeps only b as the value. Keys are not decoded, so
                        // only a literal user or pass key matches.
                        var par = item.Split('=');
                        if (par.Length < 2) continue;
                        var key = par[0];
                        var val = HttpUtility.UrlDecode(par[1]);
                        data[key] = val;
                    }
                    string Json = "[]";
                    string user = "";
                    // A missing field leaves user null, not empty, because TryGetValue writes the
                    // default value on a miss.
                    data.TryGetValue("user", out user);
                    string pass = "";
                    data.TryGetValue("pass", out pass);

                    VisitorParams ConfigurationJson = new VisitorParams();
                    ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    List<ListBanks> items = new List<ListBanks>();
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        // VisitorID goes through int and back to text, so the procedure gets a
                        // plain integer string; a value that cannot convert throws into the catch
                        // below.
                        items = await ListBanks2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)));
                    }
                    else
                    {
                        PublicFeilds.ErrorOnException = "this LisenceCode not found in Tbl_Visitors.";
                    }

                    // With no licence code Json stays "[]", and the empty items list is never
                    // serialized.
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                    }

                    string path = "ListBanks.txt";

                    // The path is relative to the process working directory, and the file is
                    // written only when it is absent. Only the first request after the file is
                    // removed gets recorded; later calls leave it unchanged.
                    if (!File.Exists(path))
                        System.IO.File.WriteAllText(path, "User: " + user + " Data: \n" + Json);
                    // The deserialized list is not used; this only round-trips the JSON, and a
                    // failure there answers 500.
                    if (Json != "[]" && Json != "nok")
                    {
                        List<ListBanks> picks = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ListBanks>>(Json);
                    }

                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes(Json);

                    // Uses the encoded byte count, which can differ from Json.Length when
                    // Encoding.Default is multi-byte.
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
        /// Runs STP_D_ListBanks for one visitor and returns the mapped rows. Nothing is awaited, so
        /// it finishes synchronously. A database error is recorded, and the method returns the rows
        /// added before the failure, often none, instead of throwing. The using block disposes the
        /// connection on both paths.
        /// </summary>
        private async static Task<List<ListBanks>> ListBanks2Json(string visitorID)
        {
            List<ListBanks> _listBanks = new List<ListBanks>();
            ListBanks _Banks = null;
            using (SqlConnection cnn = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
            {
                string query = null;

                query = "EXEC	[dbo].[STP_D_ListBanks] @VisitorID = @VisitorId";

                try
                {
                    //ini
                    cnn.Open();
                    SqlCommand command = new SqlCommand(query, cnn);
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
                            _Banks = new ListBanks();
                            // LastDate, Remain and AccountNo map NULL to null, so the JSON shows
                            // null for them.
                            _Banks.LastDate = !Convert.IsDBNull(dt.Rows[i]["LastDate"]) ? Convert.ToString(dt.Rows[i]["LastDate"]) : null;
                            _Banks.Remain = !Convert.IsDBNull(dt.Rows[i]["Remain"]) ? Convert.ToString(dt.Rows[i]["Remain"]) : null;
                            _Banks.AccountNo = !Convert.IsDBNull(dt.Rows[i]["AccountNo"]) ? Convert.ToString(dt.Rows[i]["AccountNo"]) : null;
                            // Title has no NULL check, and Convert.ToString of DBNull gives an
                            // empty string, so a NULL title becomes "" rather than null.
                            _Banks.Title = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Title"]).Trim());
                            _listBanks.Add(_Banks);
                        }
                        catch (Exception ex)
                        {
                            // Add is the last step of the try, so a row whose conversion throws is
                            // left out and the loop moves on to the next row.
                            PublicFeilds.ErrorOnException = "Error in ListBanks:  ;" + ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PublicFeilds.ErrorOnException = "Error in ListBanks !" + ex.Message;
                }
            }
            return _listBanks;
        }
    }
}
