/*
 * Returns the whole mob_tbl_visitroute table as JSON to a POST whose user and pass equal the
 * configured VisitRoutesUser and VisitRoutesPass, and "nok" otherwise. Handle parses the form body
 * the same way the GPS handler does. GetAllVisitRoutes2Json loads every row into a DataTable and
 * maps each row to a VisitRoute.
 */
using AppConfiguration;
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
    class VisitRoutesList_RH : HttpRequestHandler
    {
        public const string NAME = "/visitroutlist";
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // Only GET is turned away, with status 200 and this text. Every other method is
                // treated as a post.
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
                // Pairs are split on & and =. Keys are not decoded, text after a second = in a
                // value is dropped, and a repeated key keeps its last value.
                foreach (string item in text.Split(new Char[] { '&' }))
                {
                    string[] keyvalue = item.Split(new Char[] { '=' });
                    if (keyvalue.Length < 2) continue;
                    string key = keyvalue[0];
                    string value = HttpUtility.UrlDecode(keyvalue[1]);
                    parameters[key] = value;
                }
                string user = "";
                // An absent key leaves null here, which matches only a configured value that is
                // also null.
                parameters.TryGetValue("user", out user);
                string pass = "";
                parameters.TryGetValue("pass", out pass);
 
                List<SolrirexEntity.VisitRoute> lstVisitRoute = new List<SolrirexEntity.VisitRoute>();
                
                // Routes are read before the credentials are compared, so every request, refused
                // or not, queries the database.
                lstVisitRoute = await GetAllVisitRoutes2Json();
                string Json;
                // String == is an ordinal, case-sensitive comparison of both values.
                if (user == AppConfigurations.VisitRoutesUser && pass == AppConfigurations.VisitRoutesPass)
                {
                    Json = JsonConvert.SerializeObject(lstVisitRoute);
                }
                else
                {
                    Json = "nok";
                } 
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
        /// Never throws on database errors. Instead it records the message in ErrorOnException and
        /// returns what it had built so far, often an empty list, which an authorized caller
        /// receives as []. The finally closes the connection even when Open fails.
        /// </summary>
        private static async Task<List<SolrirexEntity.VisitRoute>> GetAllVisitRoutes2Json()
        {
            List<SolrirexEntity.VisitRoute> lstVisitRoute = new List<SolrirexEntity.VisitRoute>();
            SolrirexEntity.VisitRoute VR;
            System.Data.SqlClient.SqlConnection ConnectionApp;
            string sql;

            sql = @"SELECT *  FROM [mob_tbl_visitroute]";
            ConnectionApp = new System.Data.SqlClient.SqlConnection(connetionString_CustomerDB);
            try
            {
                ConnectionApp.Open();
                System.Data.SqlClient.SqlCommand CommandSql = new System.Data.SqlClient.SqlCommand(sql, ConnectionApp);
                System.Data.SqlClient.SqlDataReader MyReader = CommandSql.ExecuteReader();

                System.Data.DataTable VRDataTable = new System.Data.DataTable();
                VRDataTable.Load(MyReader);
                int length = VRDataTable.Rows.Count;
                for (int i = 0; i < length; i++)
                {
                    VR = new SolrirexEntity.VisitRoute();
                    // A NULL syscode becomes 0 and a NULL activity becomes "0". A NULL name or
                    // description becomes empty text, because Convert.ToString gives "" for
                    // DBNull, before Trim and GetUnicodeString run.
                    VR.syscode = (!Convert.IsDBNull(VRDataTable.Rows[i]["syscode"])) ? Convert.ToInt32(VRDataTable.Rows[i]["syscode"]) : 0;
                    VR.visitroutname = PublicMethods.GetUnicodeString(Convert.ToString(VRDataTable.Rows[i]["visitroutname"]).Trim());
                    VR.activity = (!Convert.IsDBNull(VRDataTable.Rows[i]["activity"])) ? Convert.ToString(VRDataTable.Rows[i]["activity"]) : "0";
                    VR.description = PublicMethods.GetUnicodeString(Convert.ToString(VRDataTable.Rows[i]["description"]).Trim());
                    lstVisitRoute.Add(VR);
                }
            }
            catch (Exception exp)
            {
                PublicFeilds.ErrorOnException = "Can not open connection ! :7 " + exp.Message;
            }
            finally { ConnectionApp.Close(); }
            return lstVisitRoute;

        }
        public string GetName()
        {
            return NAME;
        }
    }
}
