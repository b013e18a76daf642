/*
 * Serves the customer list to a visitor's client. Handle reads the posted user and pass and
 * resolves the visitor's parameters. When a license code comes back, it asks GetAllCustomers2Json
 * for that visitor's customers and serializes them as the reply. GetAllCustomers2Json runs a
 * stored procedure and maps each returned row onto a Customer, absorbing failures so that it
 * always returns a list, possibly empty or partial. Request state lives in instance fields that
 * Handle fills in order and reads back later in the same call, and any exception escaping Handle
 * ends the request through CloseWithError instead of a reply body.
 */
namespace Bazaryab_Server
{
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;
using System.Threading.Tasks;
    
using Newtonsoft.Json;

using static SolrirexEntity;
    public class CustomersList_RH : HttpRequestHandler
    {
        public const string NAME = "/customerslist";

        string user = "";
        string pass = "";
        byte[] messageBytes;
        /// <summary>
        /// Reply body when no customers were fetched; it stays "[]" when the license code is
        /// missing, which the client receives as an empty list.
        /// </summary>
        string Json = "[]";
        Dictionary<string, string> postParams;
        VisitorParams ConfigurationJson;
        Task<VisitorParams> Configuration_;

        Task<List<Customer>> Customers_1;
        List<Customer> Customers;
        List<Customer> Customers_tmp;
        Customer cus_tmp;



        /// <summary>
        /// Declared async void, so the caller cannot await it or observe its exceptions; every
        /// failure has to be caught here, which the outer catch does.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // When a key is missing, TryGetValue sets the out value to null, overwriting the
                // empty-string default.
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);



                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_;

                // A null license code means no visitor matched the credentials, so the customer
                // query is skipped and the reply keeps its default.
                if (ConfigurationJson.LisenceCode != null)
                {
                    // The visitor id parsed from the license code goes through Convert.ToInt32 and
                    // back to text, so a value such as "0042" reaches the procedure as "42", and a
                    // non-numeric one throws into the outer catch.
                    Customers_1 = GetAllCustomers2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)), ConfigurationJson.ShowAllCustomers);
                    Customers = await Customers_1;
                }
                else
                {
                    PublicFeilds.ErrorOnException = "this VisitorCode not found in Table Tbl_Visitors.";
                }


                // Uses the same test as above, so Customers is only serialized when it was
                // actually fetched in this call.
                if (ConfigurationJson.LisenceCode != null)
                {
                    Json = JsonConvert.SerializeObject(Customers);
                }

                // Every reply, including the empty "[]", is written to customerslist.txt before it
                // is sent.
                PublicMethods.SaveJsonData("customerslist.txt", Json);



                if (Json != "[]" && Json != "nok")
                {
                    var customersjson = JsonConvert.DeserializeObject<List<SolrirexEntity.Customer>>(Json);

                    var noemalekiat = customersjson[0].noemalekiat;
                }

                // Encoded with the process's default encoding; ContentLength64 is set from this
                // byte count before the body is written, and disposing the stream ends the
                // response.
                messageBytes = Encoding.Default.GetBytes(Json);

                context.Response.ContentLength64 = messageBytes.Length;
                using (var output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }


            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + ex.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        /// <summary>
        /// Never throws: the whole query is wrapped, and each row has its own handler, so a row
        /// that fails conversion is left out while later rows still load. ShowAllCustomers reaches
        /// the procedure as the text "1" or "0". The list is rebuilt on every call because the
        /// field outlives a single request.
        /// </summary>
        async Task<List<Customer>> GetAllCustomers2Json(string visitorID, bool ShowAllCustomers)
        {
            Customers_tmp = new List<Customer>();

            try
            {
                string ShowAllCustomers2 = "1";
                if (ShowAllCustomers == false) { ShowAllCustomers2 = "0"; }


                MySqlCommand CMD = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_CustomersList", System.Data.CommandType.StoredProcedure);
                CMD.Parameters("@VisitorId",visitorID, "@ShowAllCustomers", ShowAllCustomers2);
                System.Data.DataTable dt = CMD.ExecuteReader();

                int RowCount = dt.Rows.Count;
                // Holds the current row's account code for the error messages below; it is updated
                // right after AccountSysCode is read.
                int AccountSysCodeForCatchExeption = 0;

                for (int i = 0; i < RowCount; i++)
                {
                    try
                    {
                        cus_tmp = new Customer();

                        // NULL numeric columns become 0, and NULL text columns below become empty
                        // strings, since Convert.ToString of DBNull yields String.Empty.
                        cus_tmp.accountsyscode = Convert.IsDBNull(dt.Rows[i]["AccountSysCode"]) ? 0 : Convert.ToInt32(dt.Rows[i]["AccountSysCode"]);
                        AccountSysCodeForCatchExeption = cus_tmp.accountsyscode;
                        cus_tmp.accountname = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Title"]).Trim());
                        cus_tmp.customergroupid = Convert.IsDBNull(dt.Rows[i]["GroupId1"]) ? 0 : Convert.ToInt32(dt.Rows[i]["GroupId1"]);
                        cus_tmp.customergroupname = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["GroupName1"]).Trim());
                        cus_tmp.visitroutid = Convert.IsDBNull(dt.Rows[i]["ZoneId"]) ? 0 : Convert.ToInt32(dt.Rows[i]["ZoneId"]);
                        cus_tmp.visitorid = Convert.IsDBNull(dt.Rows[i]["VisitorId"]) ? 0 : Convert.ToInt32(dt.Rows[i]["VisitorId"]);
                        cus_tmp.description = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Comment"]).Trim());


                        cus_tmp.cuslat = Convert.IsDBNull(dt.Rows[i]["Lat"]) ? 0.0 : Convert.ToDouble(dt.Rows[i]["Lat"]);
                        cus_tmp.cuslong = Convert.IsDBNull(dt.Rows[i]["Long"]) ? 0.0 : Convert.ToDouble(dt.Rows[i]["Long"]);


                        // Remain has its own handler, so a bad balance only leaves mandehesab at
                        // its default while the row is still added.
                        try
                        {
                            cus_tmp.mandehesab = Convert.IsDBNull(dt.Rows[i]["Remain"]) ? (Decimal) 0.0 : Convert.ToDecimal(dt.Rows[i]["Remain"]);
                        }
                        catch (Exception ex_remain)
                        {
                            PublicFeilds.ErrorOnException = "Error in  Reg Remain in accountsyscode to Json String! accountsyscode: " + AccountSysCodeForCatchExeption + " ;" + ex_remain.Message;

                        }



                        cus_tmp.saghfeetebar = Convert.IsDBNull(dt.Rows[i]["CreditLimit"]) ? 0 : Convert.ToInt32(dt.Rows[i]["CreditLimit"]);
                        cus_tmp.cusaddress = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Address"]).Trim());
                        cus_tmp.custel = Convert.ToString(dt.Rows[i]["Tel"]).Trim();
                        cus_tmp.cusmobile = Convert.ToString(dt.Rows[i]["Mobile"]).Trim();
                        cus_tmp.cusfax = Convert.ToString(dt.Rows[i]["Fax"]).Trim();
                        cus_tmp.cusemail = Convert.ToString(dt.Rows[i]["Email"]).Trim();
                        cus_tmp.blacklist = Convert.IsDBNull(dt.Rows[i]["BlackList"]) ? false : Convert.ToBoolean(dt.Rows[i]["BlackList"]);
                        cus_tmp.SalePriceNo = Convert.IsDBNull(dt.Rows[i]["SalePriceNoId"]) ? 0 : Convert.ToInt32(dt.Rows[i]["SalePriceNoId"]);
                     

                        Customers_tmp.Add(cus_tmp);

                    }
                    catch (Exception ex_Customers_tmp)
                    {
                        // ErrorOnException holds a single message, so when several rows fail only
                        // the last message survives.
                        PublicFeilds.ErrorOnException = "Can not Add this accountsyscode to Json String! accountsyscode: " + AccountSysCodeForCatchExeption + " ;" + ex_Customers_tmp.Message;

                    }



                }
            }
            catch (Exception exx)
            {
                PublicFeilds.ErrorOnException = "Error in GetAllCustomers2Json !" + exx.Message;
            }

            // Returns whatever rows were mapped before any failure; an empty list serializes to
            // "[]".
            return Customers_tmp;
        }

        

    




        public string GetName()
        {
            return NAME;
        }
    }
}
