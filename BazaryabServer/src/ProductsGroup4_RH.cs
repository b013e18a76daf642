/*
 * Answers a POST request with the fourth-level product groups as a JSON array. The user and pass
 * fields are looked up in the visitor settings, and a licence code in the result lets
 * GetAllProductsGroup4ToJson run its stored procedure. That method maps each row's GroupID and
 * GroupName into a ProductsGroup, and the list is serialized into the response. Without a licence
 * code the Json field is sent unchanged, and it starts as "[]". Caught errors go to the shared
 * static PublicFeilds.ErrorOnException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Data.SqlTypes;
using static SolrirexEntity;
using Newtonsoft.Json;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Bazaryab_Server
{
    class ProductsGroup4_RH : HttpRequestHandler
    {
        
        /// <summary>
        /// Route path reported by GetName for this handler.
        /// </summary>
        public const string NAME = "/productsgroup4";
        /// <summary>
        /// Per-request state lives in these instance fields. Handle sets them step by step, and
        /// GetAllProductsGroup4ToJson replaces the list, command, table and row count on each call.
        /// </summary>
        private byte[] messageBytes;
        private string user = "";
        private string pass = "";
        Dictionary<string, string> postParams;
        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<ProductsGroup> ProductsGroup;
        private Task<List<ProductsGroup>> ProductsGroup_T;
        private string Json = "[]";
        private ProductsGroup ProdGroup_tmp = null;
        
        private List<ProductsGroup> ProductsGroup_tmp = null;
        private MySqlCommand CMD;
        private DataTable dt;
        private int RecCount;
            
        /// <summary>
        /// The response is written on the success path; when an exception is caught, the message
        /// goes to the shared error field and the client gets status 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // A missing key leaves user or pass null, because TryGetValue writes the default
                // value on failure.
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                this.ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                this.ConfigurationJson = await Configuration_;
                        
                
                ProductsGroup = new List<ProductsGroup>();


                // The query runs only when a licence code came back. A null settings object throws
                // here, which leads to the catch and status 500.
                if (ConfigurationJson.LisenceCode!=null)
                {
                   
                    ProductsGroup_T = GetAllProductsGroup4ToJson();
                    this.ProductsGroup = await ProductsGroup_T;
                    Json = JsonConvert.SerializeObject(ProductsGroup);

                }
                
                // The length header uses the encoded byte count, which differs from the character
                // count for multi-byte group names.
                messageBytes = Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = messageBytes.Length;
                // Disposing the stream closes the response body after the write.
                using (System.IO.Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception e)
            {
                PublicFeilds.ErrorOnException = "Error1 ! :" + e.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        /// <summary>
        /// The list, command and table belong to this request's handler instance. On a database error the rows added so far are returned, possibly none.
        /// </summary>
        public async Task<List<ProductsGroup>> GetAllProductsGroup4ToJson()
        {
            ProductsGroup_tmp = new List<ProductsGroup>();

                // No await occurs inside, so the method completes synchronously and returns an
                // already finished task.
                try
                {

                    CMD = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_ListProductsGroup4", CommandType.StoredProcedure);

                    // All rows are loaded into the DataTable before any mapping.
                    dt = CMD.ExecuteReader();


                    RecCount = dt.Rows.Count;

                        for (int i = 0; i < RecCount; i++)
                        {
                        ProdGroup_tmp = new ProductsGroup();
                      
                        // For example, a row with a NULL GroupID yields groupidsyscode 0, while a
                        // non-numeric value throws and ends the loop early.
                        ProdGroup_tmp.groupidsyscode = !Convert.IsDBNull(dt.Rows[i]["GroupID"]) ? Convert.ToInt32(dt.Rows[i]["GroupID"]) : 0;
                        // Convert.ToString turns DBNull into "", so a NULL GroupName is sent as an
                        // empty name.
                        ProdGroup_tmp.groupname = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["GroupName"]).Trim()); 
                        ProductsGroup_tmp.Add(ProdGroup_tmp);
                            }

                }
                catch (Exception e)
                {
                    // The error is recorded and swallowed, so the caller receives the partial list
                    // as a success.
                    PublicFeilds.ErrorOnException = "Can not open Connection ! :2 " + e.Message;
                }


            return ProductsGroup_tmp;

        }

        public string GetName()
        {
            return NAME;
        }

    }
}
