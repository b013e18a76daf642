/*
 * Serves "/zonelist" with the same flow as the way list. A GET gets a plain-text refusal, and any
 * other method has its form body parsed for user and pass, which PublicMethods resolves to visitor
 * settings. With a license code present, the visitor ID derived from it and the ShowAllCustomers
 * flag are passed to STP_D_ListZone, and each row becomes a Zone in the returned JSON array;
 * otherwise "[]" is sent. Exceptions in Handle go to PublicFeilds.ErrorOnException and
 * PublicMethods.CloseWithError, while query errors only set that field and return the zones mapped
 * so far.
 */
using Newtonsoft.Json;
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
 

namespace Bazaryab_Server
{ 
    class ZonesList_RH : HttpRequestHandler
    { 
        /// <summary>
        /// Route path, returned by GetName at the bottom of the class.
        /// </summary>
        public const string NAME = "/zonelist";

        public async void Handle(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    byte[] bufferb = Encoding.Default.GetBytes("Please Send with Post Method!");
                    context.Response.ContentLength64 = bufferb.Length;
                    using (System.IO.Stream outputb = context.Response.OutputStream)
                        outputb.Write(bufferb, 0, bufferb.Length);
                    // The GET reply has already closed the output stream, so nothing more may be
                    // written.
                    return;
                }
                HttpListenerRequest request = context.Request;
                string strPost;
                // Read whole, using the request's declared encoding.
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    strPost = reader.ReadToEnd();

                var dictionaryPost = new Dictionary<string, string>();
                // Example: "user=u1&pass=p%26q" gives user "u1" and pass "p&q", because the
                // encoded '&' only becomes a real one in UrlDecode, after the split on '&'.
                foreach (var keyvalue in strPost.Split('&'))
                {
                    var split = keyvalue.Split('=');
                    if (split.Length < 2) continue;
                    var paramName = split[0];
                    // A pair without '=' is skipped, and a key that appears twice keeps its last value.
                    var paramValue = HttpUtility.UrlDecode(split[1]);
                    dictionaryPost[paramName] = paramValue;
                }
                string UserName = "";
                // A missing field leaves null here, because TryGetValue assigns the default on
                // failure.
                dictionaryPost.TryGetValue("user", out UserName);
                string Password = "";
                dictionaryPost.TryGetValue("pass", out Password);
                VisitorParams ConfigurationJson = new VisitorParams();
                ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(UserName, Password);
                string strListZones = "[]";
                // Without a license code the client receives "[]" and no query runs.
                if (ConfigurationJson.LisenceCode != null)
                {
                    // The visitor ID is normalized through Convert.ToInt32 before becoming the
                    // string parameter; an unconvertible value throws into the catch block.
                    strListZones = JsonConvert.SerializeObject(await GetAllZons2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)), ConfigurationJson.ShowAllCustomers));
                }
                byte[] buffer = System.Text.Encoding.Default.GetBytes(strListZones); 
                // The content length is the Encoding.Default byte count, set before the single
                // write.
                context.Response.ContentLength64 = buffer.Length;
                using (System.IO.Stream output = context.Response.OutputStream)
                    output.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
                {
                // A shared field that later errors overwrite.
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        /// <summary>
        /// Runs STP_D_ListZone for one visitor, mapping each row to a Zone; on error it records the
        /// message and returns the list as built so far.
        /// </summary>
        private static async Task<List<Zone>> GetAllZons2Json(string visitorID, bool ShowAllCustomers)
        {
            List<Zone> listZone = new List<Zone>();
            Zone _zone;
            SqlConnection con;
            string query = null;
            // The procedure parameters @VisitorID and @ShowAllCustomers take the command
            // parameters @VisitorId and @ShowAllCust.
            query = @"EXEC [dbo].[STP_D_ListZone] @VisitorID = @VisitorId,@ShowAllCustomers = @ShowAllCust";
            con = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
            try
            {
                con.Open();
                SqlCommand cmd = new SqlCommand(query, con);
                SqlDataReader reader;
                // Add Parameters to SPROC
                string ShowAllCust = "1";
                // The flag travels as the string "1" or "0".
                if (ShowAllCustomers == false)
                    ShowAllCust = "0";
                SqlParameter parameterShowAllCust = new SqlParameter();
                parameterShowAllCust.ParameterName = "@ShowAllCust";
                parameterShowAllCust.Value = ShowAllCust;
                cmd.Parameters.Add(parameterShowAllCust);
                SqlParameter parameterVisitorID = new SqlParameter();
                parameterVisitorID.ParameterName = "@VisitorId";
                parameterVisitorID.Value = visitorID;
                cmd.Parameters.Add(parameterVisitorID);

                reader = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                // Loading into a DataTable drains the reader before any row is mapped.
                dt.Load(reader);
                int rowCount = dt.Rows.Count;
                for (int i = 0; i < rowCount; i++)
                {
                    _zone = new Zone();
                    // A NULL SysCode maps to 0.
                    _zone.syscode = !Convert.IsDBNull(dt.Rows[i]["SysCode"]) ? Convert.ToInt32(dt.Rows[i]["SysCode"]) : 0;
                    // A NULL ZoneName becomes "" through Convert.ToString, then is trimmed.
                    _zone.zonename = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["ZoneName"]).Trim());
                    listZone.Add(_zone);
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded and not rethrown, so Handle still serializes whatever
                // list is returned.
                PublicFeilds.ErrorOnException = "Can not Open Connection ! :6 " + ex.Message;
            }
            finally { con.Close(); }
            
            return listZone;
        }

        public string GetName()
        {
            return NAME;
        }

    } 
}
