/*
 * Accepts a document posted as JSON on /insertdoc, inserts it through DocCls for the visitor tied
 * to the caller's licence and returns the insert result. Handle authenticates the posted user and
 * pass through GetVisitorParamsInClientSide. Only when that yields a licence code does it pass the
 * raw JSON to SaveJsonData, deserialize it to DocList and call DocCls.Insert with the visitor
 * number parsed from the licence. In every other case the response is the default [] body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using static SolrirexEntity;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    class InsertDoc : HttpRequestHandler
    {
        public const string NAME = "/insertdoc";
        public byte[] messageBytes;
        public string user = "";
        public string pass = "";
        public string visitorID = "";
        public string Json = "[]";
        public string JsonData;
        public VisitorParams ConfigurationJson;
        public Task<VisitorParams> Configuration_;
        public DocList DeserializedDoc;
        public Dictionary<string, string> postParams;
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                postParams.TryGetValue("VID", out visitorID);
                // The indexer throws when jsondata is absent, which ends the request in the catch
                // through CloseWithError.
                JsonData = postParams["jsondata"];
                ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_;

                if (ConfigurationJson.LisenceCode != null)
                {
                    // The raw text goes to SaveJsonData before deserialization, so it is handed
                    // over even when DeserializeObject then throws.
                    PublicMethods.SaveJsonData(@"InsertDoc.txt", JsonData);
                    DeserializedDoc = Newtonsoft.Json.JsonConvert.DeserializeObject<DocList>(JsonData);
                    if (PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID != null)
                    {
                        var DocInsert = new DocCls();
                        DocInsert.Doc = DeserializedDoc;
                        // VisitorID must be an integer string; otherwise Convert.ToInt32 throws
                        // and the request is closed with an error.
                        DocInsert.VisitorSysCode = Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID);
                        var Doc_Result = await DocInsert.Insert();
                        // A null insert result leaves the default [] as the response.
                        if(Doc_Result != null)
                        {
                            Json = Doc_Result;
                        }                        
                    }
                }

                messageBytes = System.Text.Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception exc)
            {
                PublicFeilds.ErrorOnException = exc.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        public static int _LastDocCode;

        public string GetName()
        {
            return NAME;
        }
    }
}
