/*
 * Answers a POST with the JSON list of customer details for the posting visitor. Handle resolves
 * the visitor parameters from user and pass. With a licence code, it asks
 * GetAllCustomersDetails2Json for that visitor's details and passes the ShowAllCustomers setting
 * along. The result is serialized, saved to customersdetails.txt and written as the response body.
 * Any exception is recorded in ErrorOnException and the context goes to CloseWithError.
 */
using System.Text;
using System.Net;
using System;
using System.Collections.Generic;
using System.Web;
using AppConfiguration;
using Newtonsoft.Json;
using static SolrirexEntity;
using System.Threading.Tasks;


namespace Bazaryab_Server
{
    public class CustomersDetails_RH : HttpRequestHandler
    {
        public const string NAME = "/customersdets";
        private string user = "";
        private string pass = "";
        private string Json = "[]";
        byte[] messageBytes;

        Dictionary<string, string> postParams;

        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<CustomersDetails> CustomersDets;

        /// <summary>
        /// CustomersDets_1 belongs to this request's handler instance.
        /// </summary>
        private Task<List<CustomersDetails>> CustomersDets_1;

        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                this.ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                this.ConfigurationJson = await Configuration_;

                this.CustomersDets = new List<CustomersDetails>();

                if (this.ConfigurationJson.LisenceCode != null)
                {
                    // The visitor ID from the licence key goes through Convert.ToInt32 and back to
                    // a string. A value that will not convert throws into the catch.
                    CustomersDets_1 = PublicMethods.GetAllCustomersDetails2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(this.ConfigurationJson.LisenceCode).VisitorID)), this.ConfigurationJson.ShowAllCustomers);
                    this.CustomersDets = await CustomersDets_1;
                }

                if (this.ConfigurationJson.LisenceCode != null)
                {
                    this.Json = JsonConvert.SerializeObject(this.CustomersDets);                    
                }
                // This save runs whether or not a licence code was found, so a request without one
                // stores "[]".
                PublicMethods.SaveJsonData(@"customersdetails.txt", Json);
                if (this.Json != "[]" && this.Json != "nok")
                {
                    List<Customer> customersjson = JsonConvert.DeserializeObject<List<Customer>>(this.Json);
                    var stop = customersjson[0].noemalekiat;
                }
                // Encoding.Default differs by runtime: ANSI on .NET Framework, UTF-8 on .NET Core
                // and later.
                messageBytes = Encoding.Default.GetBytes(Json);

                // ContentLength64 has to be set before writing, and closing the stream in the
                // using block ends the response.
                context.Response.ContentLength64 = messageBytes.Length;
                using (var stream = context.Response.OutputStream)
                {
                    stream.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                PublicMethods.CloseWithError(context);
            }

        }

        public string GetName()
        {
            return NAME;
        }
    }
}
