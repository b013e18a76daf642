/*
 * Accepts GPS points from a client app and stores them in Tbl_D_Data_Details. Handle parses a
 * form-encoded body and passes the raw jsondata to SaveJsonData. It then checks user and pass
 * through PublicMethods, deserializes the points, and hands them with the VID value to
 * Insert_GpsPosBazaryab2BazaryabDB. The reply is the received JSON text on success, and "nok" when
 * the credentials are refused or any row fails. A missing jsondata or any other thrown error goes
 * to CloseWithError.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using static Bazaryab_Server.PublicFeilds;
namespace Bazaryab_Server
{
    public class SaveGpsPos_RH : HttpRequestHandler
    {
        public const string NAME = "/savegps";
        /// <summary>
        /// Filled once per request; the server builds a new handler for each request.
        /// </summary>
        public SolrirexEntity.GpsSystemDetail[] DeserializedGpsData;
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only GET is turned away, with status 200 and this text. Every other method goes
                // on to body parsing.
                if (context.Request.HttpMethod == "GET")
                {
                    byte[] errorbuf = System.Text.Encoding.Default.GetBytes("Please Send with Post Method!");
                    context.Response.ContentLength64 = errorbuf.Length;
                    using (Stream writer = context.Response.OutputStream)
                        writer.Write(errorbuf, 0, errorbuf.Length);
                    return;
                }

                HttpListenerRequest request = context.Request;
                string text;
                using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    text = reader.ReadToEnd();
                }
                var parameters = new Dictionary<String, String>();
                // The body is split into key=value pairs on & and then on =. Keys are not
                // URL-decoded, and a value containing = keeps only the part before its next =
                // (a=b=c gives b). Pieces without = are skipped, and a repeated key keeps its last
                // value.
                foreach (string item in text.Split(new Char[] { '&' }))
                {
                    string[] keyvalue = item.Split(new Char[] { '=' });
                    if (keyvalue.Length < 2) continue;
                    string key = keyvalue[0];
                    string value = HttpUtility.UrlDecode(keyvalue[1]);
                    parameters[key] = value;
                }
                string Json = "[]";
                string user = "";
                // TryGetValue writes null into user when the key is absent, replacing the empty
                // default. The same holds for pass and BazaryabID.
                parameters.TryGetValue("user", out user);
                string pass = "";
                parameters.TryGetValue("pass", out pass);
                String BazaryabID = ""; parameters.TryGetValue("VID", out BazaryabID);
                // The indexer throws KeyNotFoundException when jsondata is missing, which ends in
                // the outer catch.
                Json = parameters["jsondata"];
                // The raw text reaches SaveJsonData before the credentials are checked, so refused
                // posts are passed on as well.
                PublicMethods.SaveJsonData("Gps.Txt",Json); 
                SolrirexEntity.VisitorParams VisitorParams = new SolrirexEntity.VisitorParams();
                VisitorParams = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                DeserializedGpsData = JsonConvert.DeserializeObject<SolrirexEntity.GpsSystemDetail[]>(Json); 
                // Credentials count as accepted only when a VisitorParams with a non-null
                // LisenceCode comes back.
                if (VisitorParams != null && VisitorParams.LisenceCode != null) {
                    if (await Insert_GpsPosBazaryab2BazaryabDB(DeserializedGpsData, BazaryabID) < 0) Json = "nok";
                } else { Json = "nok"; }
                // On success, Json still holds the posted text, so the client gets its own data
                // echoed back.
                byte[] buffer = System.Text.Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = buffer.Length;
                using (Stream writer = context.Response.OutputStream)
                    writer.Write(buffer, 0, buffer.Length);

            }
            catch (Exception exp)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + exp.Message;
                PublicMethods.CloseWithError(context);
            }
        }


        /// <summary>
        /// Stops at the first failing point and returns -1; points before it stay inserted and
        /// later ones are not tried. An empty array returns 0 without checking VId. Example: for
        /// three points where the second has no Date, one row is inserted and -1 is returned, so
        /// the client gets nok.
        /// </summary>
        private static async Task<int> Insert_GpsPosBazaryab2BazaryabDB(SolrirexEntity.GpsSystemDetail[] GpsData, String VId)
        {
            try
            {
                foreach (SolrirexEntity.GpsSystemDetail item in GpsData)
                {
                    // Each point opens and disposes its own connection.
                    using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(connetionString_CustomerDB))
                    {
                        string sqlstat = "INSERT INTO [dbo].[Tbl_D_Data_Details] ([BID],[Latitude],[Longitude],[Speed],[UTCDateTime],[Status]) "
                                      + "VALUES (@BID,@Latitude,@Longitude,@Speed,@UTCDateTime,1)";
                        con.Open();
                        using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sqlstat, con))
                        {
                            try
                            {
                                // A null VId throws here and is caught below as -1. A non-numeric
                                // VId fails in Convert.ToInt32 with the same result.
                                if (string.IsNullOrEmpty(VId.ToString())) { return -1; }
                                cmd.Parameters.Add("@BID", System.Data.SqlDbType.Int).Value = Convert.ToInt32(VId);
                                // An empty Lat, Long or Speed is stored as NULL.
                                if (string.IsNullOrEmpty(item.Lat))
                                { cmd.Parameters.Add("@Latitude", System.DBNull.Value); }
                                else
                                { cmd.Parameters.Add("@Latitude", System.Data.SqlDbType.VarChar).Value = item.Lat; }
                                if (string.IsNullOrEmpty(item.Long))
                                { cmd.Parameters.Add("@Longitude", System.DBNull.Value); }
                                else
                                { cmd.Parameters.Add("@Longitude", System.Data.SqlDbType.VarChar).Value = item.Long; }
                                // Speed is passed as text to a Real parameter. Text that cannot
                                // convert fails at ExecuteNonQuery and gives -1.
                                if (string.IsNullOrEmpty(item.Speed))
                                { cmd.Parameters.Add("@Speed", System.DBNull.Value); }
                                else
                                {cmd.Parameters.Add("@Speed", System.Data.SqlDbType.Real).Value = item.Speed; }
                                // Date only has to be non-empty; the stored time is the server's
                                // DateTime.Now. Status is always 1, taken from the SQL text.
                                if (string.IsNullOrEmpty(item.Date))
                                { return -1; }
                                else
                                {cmd.Parameters.Add("@UTCDateTime", System.Data.SqlDbType.DateTime).Value = DateTime.Now; }
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception inex)
                            {
                                ErrorOnException = inex.Message;
                                return -1;
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception exp)
            {
                ErrorOnException = exp.Message;
                return -1;
            }
        }
        public string GetName()
        {
            return NAME;
        }
    }
}
