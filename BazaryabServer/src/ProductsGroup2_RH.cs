/*
 * Serves the product groups from STP_D_ListProductsGroup2 as a JSON array. Handle resolves the
 * posted user and pass to visitor settings through PublicMethods, and it queries the database only
 * when those settings hold a licence code. The fetch turns each row into a ProductsGroup of ID and
 * name, and Handle serializes the list and writes it as the body. Exceptions in Handle are stored
 * in PublicFeilds.ErrorOnException before PublicMethods.CloseWithError takes the context.
 */
using Newtonsoft.Json;
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    internal class ProductsGroup2_RH : HttpRequestHandler
    {
        public const string NAME = "/productsgroup2";
        private string user = "";
        private string pass = "";
        /// <summary>
        /// Starts as "[]" in each request's own handler instance, and a failed licence lookup sends
        /// it as it is.
        /// </summary>
        private string Json = "[]";
        private byte[] messageBytes;
        private Dictionary<string, string> postParams;
        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<ProductsGroup> ProductsGroup;
        private Task<List<ProductsGroup>> ProductsGroup_T;

        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // An absent key leaves user, and pass on the next line, null after TryGetValue.
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                // Resetting the list does not change the reply; without a licence code the Json
                // field is still "[]".
                ConfigurationJson = await Configuration_; ProductsGroup = new List<SolrirexEntity.ProductsGroup>();
                if (ConfigurationJson.LisenceCode != null)
                {
                    ProductsGroup_T = GetAllProductsGroup2ToJson(); ProductsGroup = await ProductsGroup_T;
                    Json = JsonConvert.SerializeObject(ProductsGroup);
                } 
                messageBytes = System.Text.Encoding.Default.GetBytes(Json);
                // The length is set before the body is written, as HttpListener rejects the change
                // once writing has begun; leaving the using block ends the response.
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                    return;
                }
            }
            catch (Exception ex){ PublicFeilds.ErrorOnException = "Error1 ! :" + ex.Message; PublicMethods.CloseWithError(context); }
        }

        /// <summary>
        /// Its working fields belong to this request's handler instance; it runs synchronously
        /// despite async.
        /// </summary>
        public async Task<List<ProductsGroup>> GetAllProductsGroup2ToJson() //products_Group2
        {
            try
            {
                ProductsGroup_tmp = new List<ProductsGroup>();
                // The wrapper opens its connection while being constructed, so an open failure
                // here hands back the still empty list.
                CMD = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_ListProductsGroup2", CommandType.StoredProcedure);
                dt = CMD.ExecuteReader();
                RecCount = dt.Rows.Count;
                for (int i = 0; i < RecCount; i++)
                {
                    ProdGroup_tmp = new ProductsGroup();
                    // A GroupID that is null in the database is sent as 0.
                    ProdGroup_tmp.groupidsyscode = !Convert.IsDBNull(dt.Rows[i]["GroupID"]) ? Convert.ToInt32(dt.Rows[i]["GroupID"]) : 0;
                    // A null GroupName comes through as "", since Convert.ToString maps DBNull to
                    // the empty string before trimming and GetUnicodeString.
                    ProdGroup_tmp.groupname = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["GroupName"]).Trim());
                    ProductsGroup_tmp.Add(ProdGroup_tmp);
                }
            } catch (Exception ex){ PublicFeilds.ErrorOnException = "Can not open Connection ! :2 " + ex.Message; }
            // A failure returns the groups read before it.
            return ProductsGroup_tmp;
        }

        /// <summary>
        /// Scratch values for GetAllProductsGroup2ToJson; each call replaces the list, and that
        /// same list object is what the method returns.
        /// </summary>
        private ProductsGroup ProdGroup_tmp;
        private List<ProductsGroup> ProductsGroup_tmp;
        private MySqlCommand CMD;
        private DataTable dt;
        private int RecCount;

        public string GetName()
        {
            return NAME;
        }
    }
}
