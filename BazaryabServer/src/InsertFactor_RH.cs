/*
 * Handles requests that record invoices. It reads user, pass, VID and jsondata from the posted
 * form and looks up visitor settings. Only when those settings carry a licence code with a visitor
 * ID does it pass the parsed factor list to InvoiceCls.Insert_Factor_For_Dastyar. The reply is
 * that method's result, or "[]" when it returns null or a check fails.
 */
using System.Threading.Tasks;
using System.Net;
using System.Data.SqlClient;
using System.Text;
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using Bazaryab_Server;

namespace Bazaryab_Server
{
    class InsertFactor_RH:HttpRequestHandler
    {
        /// <summary>
        /// Request state is kept in instance fields; each request gets its own handler instance.
        /// </summary>
        public string user="", pass="", visitorID="";
        public const string NAME = "/insertfactor";
        /// <summary>
        /// The reply text stays "[]" unless the insert returns a non-null result.
        /// </summary>
        public string Json = "[]";
        public byte[] messageBytes; public string JsonData;
        public SolrirexEntity.VisitorParams ConfigurationJson;
        public Task<SolrirexEntity.VisitorParams> Configuration_; public  SolrirexEntity.FactorsList DeserializedFactor;
        public Dictionary<string, string> postParams;
        /// <summary>
        /// Unlike the customer handler, any verb is processed. Because Handle is async void, every
        /// failure has to be caught here.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                postParams.TryGetValue("VID", out visitorID);
                // A missing jsondata throws KeyNotFoundException and ends in the catch; the text
                // goes through ToEnlishNumber before it is saved and parsed.
                JsonData = PublicMethods.ToEnlishNumber(postParams["jsondata"]);

                ConfigurationJson = new SolrirexEntity.VisitorParams();
                //**********************get Configuration
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_;
                //------------
                if (ConfigurationJson.LisenceCode != null)
                {
                    // The raw data is saved before parsing, and only once a licence code has been
                    // found.
                    PublicMethods.SaveJsonData("insertfactor.txt", JsonData);
                    DeserializedFactor = JsonConvert.DeserializeObject<SolrirexEntity.FactorsList>(JsonData);
                    if (PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID != null)
                    {
                        // The visitor ID is parsed again from the licence code, and the second
                        // argument is fixed at 1.
                        var InsertJson = await InvoiceCls.Insert_Factor_For_Dastyar(DeserializedFactor, 1, Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID));
                        if (InsertJson != null)
                        {
                            Json = InsertJson;
                        }
                    }
                }
                //---------

                /////////****************JSON RESPONSE**************/        
                messageBytes = Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
                //*********************************/
            }
            catch (Exception ex)
            {
                // On an error the shared field is set and the client gets status 500.
                PublicFeilds.ErrorOnException = ex.Message;
                PublicMethods.CloseWithError(context);
            }

        }
        public string GetName()
        {
            return NAME;
        }
    }
}
