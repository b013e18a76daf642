/*
 * Answers POST requests with a JSON array of invoice print designs for the visitor whose
 * credentials arrive in the form body. Handle parses the url-encoded body and resolves the user
 * and pass fields to visitor parameters. It takes the visitor id from the licence code and hands
 * it to GetAllInvoiceHtmls2Json, which runs a stored procedure and maps each row into an
 * InvoiceHtml. A GET is answered with fixed text asking for POST. When no licence code comes back
 * the body is the literal "[]", and when opening or reading the database fails the list falls back
 * to one built-in design.
 */
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace Bazaryab_Server
{
    public class InvoicePrintHtmls_RH : HttpRequestHandler
    {
        /// <summary>
        /// GetName returns this value, so changing it changes the path this handler reports.
        /// </summary>
        public const string NAME = "/InvoicePrintHtmls";

        /// <summary>
        /// async void: callers cannot await or observe failures, so every exception is caught here
        /// and recorded in PublicFeilds.ErrorOnException, and a failed request is answered with
        /// status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only a method of exactly "GET" is refused; any other verb, such as PUT, falls
                // through to body parsing.
                if (context.Request.HttpMethod == "GET")
                {
                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    // The length is the byte count of the encoded text, so it stays right even
                    // when Encoding.Default uses more than one byte per character.
                    context.Response.ContentLength64 = responseBytes.Length;
                    // Disposing the output stream closes it and ends the response, so nothing may
                    // be written after this block.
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
                    // The body is decoded with the charset the request declares, and all of it is
                    // read into memory at once.
                    using (StreamReader reader = new StreamReader(request.InputStream,
                        request.ContentEncoding))
                    {
                        text = reader.ReadToEnd();
                    }
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // A pair without '=' is skipped, and a repeated key keeps its last value.
                    foreach (var item in text.Split('&'))
                    {
                        // Only the text between the first and second '=' is kept, so a pair a=b=c
                        // yields key a and value b; an encoded %3D in a value survives because
                        // decoding runs after the split. Keys are not decoded, so only a literal
                        // user or pass key matches.
                        var par = item.Split('=');
                        if (par.Length < 2) continue;
                        var key = par[0];
                        var val = HttpUtility.UrlDecode(par[1]);
                        data[key] = val;
                    }
                    string Json = "[]";
                    string user = "";
                    // On a miss TryGetValue writes null into user, replacing the empty-string
                    // initializer; the same holds for pass.
                    data.TryGetValue("user", out user);
                    string pass = "";
                    data.TryGetValue("pass", out pass);

                    VisitorParams ConfigurationJson = new VisitorParams();
                    // The fresh instance above is replaced by the awaited result, and a null
                    // LisenceCode on it is treated as no match, which keeps the body at "[]".
                    ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                    List<InvoiceHtml> items = new List<InvoiceHtml>();
                    if (ConfigurationJson.LisenceCode != null)
                    {
                        // VisitorID is converted to int and back to text, so the procedure
                        // receives a plain decimal integer string; a value that cannot convert
                        // throws into the catch below.
                        items = await GetAllInvoiceHtmls2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)));
                        // An empty list serializes to "[]", the same body sent when no licence
                        // code was found.
                        Json = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                    }

                    //Responce Data
                    byte[] responseBytes = System.Text.Encoding.Default.GetBytes(Json);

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
                // Reached only for failures outside the inner try, such as writing the GET reply;
                // this path records the message but does not call CloseWithError.
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
            }
        }

        public string GetName()
        {
            return NAME;
        }
        /// <summary>
        /// Runs STP_D_ListInvoiceHtmls for one visitor and maps each row into an InvoiceHtml.
        /// Nothing inside is awaited, so the work finishes synchronously before the task is
        /// returned. The result is never null: it holds the mapped rows, gains a default design
        /// after a database failure, or stays empty if the connection object cannot be created.
        /// </summary>
        private async static Task<List<InvoiceHtml>> GetAllInvoiceHtmls2Json(string visitorID)
        {
            List<InvoiceHtml> _listInvoiceHtml = new List<InvoiceHtml>();
            // The outer catch records that the database could not be reached.
            try
            {
                string query = null;

                query = "EXEC [dbo].[STP_D_ListInvoiceHtmls] @VisitorID = @VisID";

                InvoiceHtml _invoiceHtml;
                using (SqlConnection cnn = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    try
                    {
                        //ini
                        cnn.Open();
                        SqlCommand command = new SqlCommand(query, cnn);
                        //Add Parameter Visitor
                        SqlParameter parameterVisitorID = new SqlParameter();
                        // The query passes @VisID as the procedure's @VisitorID argument, so this
                        // name must match the one in the query text.
                        parameterVisitorID.ParameterName = "@VisID";
                        parameterVisitorID.Value = visitorID;
                        command.Parameters.Add(parameterVisitorID);

                        SqlDataReader reader = command.ExecuteReader();
                        System.Data.DataTable dt = new System.Data.DataTable();
                        // The whole result set is loaded before mapping, and the column lookups by
                        // name below throw if the procedure stops returning a column.
                        dt.Load(reader);
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            _invoiceHtml = new InvoiceHtml();
                            try
                            {
                                // A NULL Id becomes 0. The text columns need no NULL check because
                                // Convert.ToString of DBNull yields an empty string.
                                _invoiceHtml.Id = !Convert.IsDBNull(dt.Rows[i]["Id"]) ? Convert.ToInt32(dt.Rows[i]["Id"]) : 0;
                                _invoiceHtml.DesignName = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["DesignName"]));
                                _invoiceHtml.HeaderHtml = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["HeaderHtml"]));
                                _invoiceHtml.DetailHtml = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["DetailHtml"]));
                            }
                            catch (Exception ex)
                            {
                                // A failed field leaves the earlier fields set and the later ones
                                // null, and the next block still adds the item; for example, Id 5
                                // with a missing HeaderHtml column gives Id 5, a DesignName, and
                                // null HeaderHtml and DetailHtml.
                                PublicFeilds.ErrorOnException = "Error in 1111:  ;" + ex.Message;
                            }
                            try
                            {
                                _listInvoiceHtml.Add(_invoiceHtml);
                                _invoiceHtml = null;
                            }
                            catch (Exception ex)
                            {
                                PublicFeilds.ErrorOnException = "Error in 1114:  ;" + ex.Message;
                            }
                        }

                        // Close objects.
                        reader.Close();
                        command.Dispose();
                        cnn.Close();
                    }
                    catch (Exception)
                    {
                        // A failure while opening, querying or reading adds a built-in design with
                        // Id 1 and the AppVar default header and detail. Rows mapped before the
                        // failure stay ahead of it in the list.
                        _invoiceHtml = new InvoiceHtml();
                        _invoiceHtml.Id = 1;
                        _invoiceHtml.DesignName = PublicMethods.GetUnicodeString("طرح پیش فرض");
                        _invoiceHtml.HeaderHtml = PublicMethods.GetUnicodeString(AppVar.DefaultHtmlHeader);
                        _invoiceHtml.DetailHtml = PublicMethods.GetUnicodeString(AppVar.DefaultHtmlDetail);
                        _listInvoiceHtml.Add(_invoiceHtml);
                        _invoiceHtml = null;
                    }

                }
            }
            catch (Exception)
            {
                PublicFeilds.ErrorOnException = "Can not connect to Website!";
            }
            return _listInvoiceHtml;
        }
    }
}
