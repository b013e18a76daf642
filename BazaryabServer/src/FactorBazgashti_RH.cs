/*
 * Accepts a posted invoice for a licensed visitor. Handle checks the posted credentials, logs the
 * raw jsondata to insertfactorbg.txt, deserializes it into a FactorsList, and hands it to
 * InvoiceCls.Insert_Factor_For_Dastyar together with the visitor id taken from the license code.
 * The text that call returns becomes the reply; otherwise the reply stays "[]". Any failure,
 * including a missing jsondata field, closes the request through CloseWithError.
 */
namespace Bazaryab_Server
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using static SolrirexEntity;
    using Newtonsoft.Json;

    class FactorBazgashti_RH : HttpRequestHandler
    {
        public const string NAME = "/insertfactorbg";

        public byte[] messageBytes;
        public string JsonData;
        public string user = "";
        public string pass = "";
        public string visitorID = "";
        public string Json = "[]";
        public VisitorParams ConfigurationJson;
        public Task<VisitorParams> Configuration_;
        public FactorsList DeserializedFactor;
        public Dictionary<string, string> postParams;

        public async void Handle(HttpListenerContext context)
        {
            try
            {
               
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                postParams.TryGetValue("VID", out visitorID);
                // Unlike TryGetValue, the indexer throws when jsondata was not posted, which sends
                // the request to the catch below.
                JsonData = PublicMethods.ToEnlishNumber(postParams["jsondata"]);
                ConfigurationJson = new VisitorParams();

                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_;
                   
                // Without a license code nothing is saved or inserted, and the reply is "[]".
                if (ConfigurationJson.LisenceCode != null)
                {
                    // Logged before deserializing, so malformed input is still written to the
                    // file.
                    PublicMethods.SaveJsonData("insertfactorbg.txt",JsonData);
                    DeserializedFactor = JsonConvert.DeserializeObject<FactorsList>(JsonData);

                    if (PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID != null)
                    {

                        string result = await InvoiceCls.Insert_Factor_For_Dastyar(DeserializedFactor, 3, Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID));
                        // A null result keeps the "[]" default as the reply.
                        if (result != null)
                        {
                            Json =  result;
                        }
                    }
                    

                }
                messageBytes = Encoding.Default.GetBytes(Json);

                context.Response.ContentLength64 = messageBytes.Length;
                using (var output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception ex)
            {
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
