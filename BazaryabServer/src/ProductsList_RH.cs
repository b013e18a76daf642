/*
 * Sends the product list for one visitor as JSON and keeps a copy of that JSON in a text file.
 * Handle looks up the visitor settings from the posted user and pass. When a licence code is
 * present, it parses the key for a visitor id and passes that id to GetAllProducts2Json.
 * GetAllProducts2Json runs a stored procedure with the id and maps each row into a Product through
 * a series of small try blocks. A bad column therefore costs only the fields in its block, not the
 * row. Every caught error overwrites the shared PublicFeilds.ErrorOnException, so only the last
 * one survives.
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
    public class ProductsList_RH : HttpRequestHandler
    {
        /// <summary>
        /// Route path of the handler, returned by GetName.
        /// </summary>
        public const string NAME = "/productslist";

        private byte[] messageBytes;
        private string user = "";
        private string pass = "";

        /// <summary>
        /// Sent unchanged when no licence code is found, so a fresh instance answers "[]".
        /// </summary>
        private string Json = "[]";
        Dictionary<string, string> postParams;
        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<Product> Products;
        private Task<List<Product>> Products_1;
        private List<Product> Products_tmp = null;
        private DataTable dt;

        /// <summary>
        /// Holds the product being built for the current row and is cleared after it is added to
        /// the list.
        /// </summary>
        private Product prd_tmp;


        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // A missing form field makes user or pass null rather than "", because TryGetValue
                // resets the out variable.
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);

                this.ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                this.ConfigurationJson = await Configuration_;

                Products = new List<Product>();


                if (ConfigurationJson.LisenceCode != null)
                {
                    // The visitor id is taken from the licence key, converted to int and back to
                    // string, so a non-numeric id throws here and the request ends in the catch
                    // with status 500.
                    Products_1 = GetAllProducts2Json(Convert.ToString(Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID)));
                    this.Products = await Products_1;
                    // The serialized text stays in Json for both the file save and the response.
                    Json = JsonConvert.SerializeObject(Products);
                    // The file is written before the response is sent, so a failure while saving
                    // also ends in status 500.
                    PublicMethods.SaveJsonData("productslist.txt", Json);
                    // Only the task and list references are dropped here; the JSON text is kept
                    // for sending.
                    Products_1 = null;
                    Products = null;

                }


                // The content length is the encoded byte count, which is larger than the string
                // length when product names hold non-ASCII characters.
                messageBytes = Encoding.Default.GetBytes(Json);
                context.Response.ContentLength64 = messageBytes.Length;
                using (System.IO.Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }
            }
            catch (Exception e)
            {
                PublicFeilds.ErrorOnException = "Error ! :" + e.Message;
                PublicMethods.CloseWithError(context);
            }
        }

        public string GetName()
        {
            return NAME;
        }

        //get products from mysql
        private async Task<List<Product>> GetAllProducts2Json(string visitorID)
        {
            // Products_tmp and prd_tmp belong to this request's handler instance.
            Products_tmp = new List<Product>();
            try
            {
                // Here the command is a local, unlike the group handlers, where it is kept in a
                // field.
                MySqlCommand CMD = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_ProductList", System.Data.CommandType.StoredProcedure);
                // The visitor id is passed as text to the VisitorID parameter of the procedure.
                CMD.Parameters("VisitorID", visitorID);
                // The whole result arrives as a DataTable, so the row count is known before the
                // loop.
                dt = CMD.ExecuteReader();

                int RecCount = dt.Rows.Count;

                // This outer guard catches anything thrown outside the per-field blocks; it stops
                // the loop but keeps the products already added.
                try
                {
                    for (int i = 0; i < RecCount; i++)
                    {
                        prd_tmp = new Product();

                        // The field blocks fail independently. Fields in a failed block keep their
                        // state from before the throw: those assigned earlier in the block keep
                        // their values, and later ones keep their Product defaults. The row is
                        // still added.
                        try
                        {
                            prd_tmp.accountsyscode = !Convert.IsDBNull(dt.Rows[i]["GoodSyscode"]) ? Convert.ToInt32(dt.Rows[i]["GoodSyscode"]) : 0;
                            prd_tmp.accountname = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Title"]).Trim());
                            prd_tmp.description = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["Comment"]).Trim());

                        }
                        catch (System.Exception e)
                        {

                            PublicFeilds.ErrorOnException = "Error in 1111:  ;" + e.Message;
                        }


                        try
                        {
                            // The same Remain value is copied, trimmed, into both stock fields,
                            // and a NULL gives null in both.
                            prd_tmp.mojoodieforoush = !Convert.IsDBNull(dt.Rows[i]["Remain"]) ? Convert.ToString(dt.Rows[i]["Remain"]).Trim() : null;
                            prd_tmp.mojoodiekala = !Convert.IsDBNull(dt.Rows[i]["Remain"]) ? Convert.ToString(dt.Rows[i]["Remain"]).Trim() : null;
                        }
                        catch (System.Exception e)
                        {

                            // The message carries the product's accountsyscode, as set by the
                            // first block, to identify the row.
                            PublicFeilds.ErrorOnException = "Error in GetAllProducts2Json accountsyscode: " + prd_tmp.accountsyscode + " ;" + e.Message;

                        }

                        try
                        {
                            prd_tmp.barcode = !Convert.IsDBNull(dt.Rows[i]["BarCode"]) ? Convert.ToString(dt.Rows[i]["BarCode"]).Trim() : null;
                            prd_tmp.code = !Convert.IsDBNull(dt.Rows[i]["Code"]) ? Convert.ToString(dt.Rows[i]["Code"]).Trim() : null;
                            // Every product is sent with state true.
                            prd_tmp.state = true;
                            // Convert.ToInt32 rounds fractional prices to the nearest even
                            // integer, so 12.5 becomes 12 and 13.5 becomes 14. A value beyond the
                            // int range throws and leaves the rest of this block unset.
                            prd_tmp.gheymatmasraf = !Convert.IsDBNull(dt.Rows[i]["UserPrice"]) ? Convert.ToInt32(dt.Rows[i]["UserPrice"]) : 0;
                            prd_tmp.gheymat1 = !Convert.IsDBNull(dt.Rows[i]["SalePrice1"]) ? Convert.ToInt32(dt.Rows[i]["SalePrice1"]) : 0;
                            prd_tmp.gheymat2 = !Convert.IsDBNull(dt.Rows[i]["SalePrice2"]) ? Convert.ToInt32(dt.Rows[i]["SalePrice2"]) : 0;
                            prd_tmp.gheymat3 = !Convert.IsDBNull(dt.Rows[i]["SalePrice3"]) ? Convert.ToInt32(dt.Rows[i]["SalePrice3"]) : 0;
                            prd_tmp.gheymat4 = !Convert.IsDBNull(dt.Rows[i]["SalePrice4"]) ? Convert.ToInt32(dt.Rows[i]["SalePrice4"]) : 0;
                            prd_tmp.gheymat5 = !Convert.IsDBNull(dt.Rows[i]["SalePrice5"]) ? Convert.ToInt32(dt.Rows[i]["SalePrice5"]) : 0;
                            // Volume and the three dimensions are always sent as zero. Only the
                            // weight comes from the database.
                            prd_tmp.hajm = 0F;
                            prd_tmp.vaznenakhales = !Convert.IsDBNull(dt.Rows[i]["Weight"]) ? (float)Convert.ToDouble(dt.Rows[i]["Weight"]) : 0;
                            prd_tmp.omgh = 0F;
                            prd_tmp.arz = 0F;
                            prd_tmp.ertefa = 0F;
                            prd_tmp.tedaddarbaste = !Convert.IsDBNull(dt.Rows[i]["UnitRate"]) ? Convert.ToInt32(dt.Rows[i]["UnitRate"]) : 0;
                            // FstUnit fills both the purchase unit and the first sale unit, and
                            // SecUnit gives the second sale unit.
                            prd_tmp.vahedekharid = !Convert.IsDBNull(dt.Rows[i]["FstUnit"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["FstUnit"]).Trim()) : null;
                            prd_tmp.vahedeforoush1 = !Convert.IsDBNull(dt.Rows[i]["FstUnit"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["FstUnit"]).Trim()) : null;
                            prd_tmp.vahedeforoush2 = !Convert.IsDBNull(dt.Rows[i]["SecUnit"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["SecUnit"]).Trim()) : null;

                        }
                        catch (System.Exception e)
                        {

                            PublicFeilds.ErrorOnException = "Error in 1112:  ;" + e.Message;

                        }


                        try
                        {
                            prd_tmp.vahedeforoush3 = !Convert.IsDBNull(dt.Rows[i]["ThirdUnit"]) ? PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["ThirdUnit"]).Trim()) : null;

                        }
                        catch (Exception e)
                        {
                            // A failed read here leaves "", while a NULL ThirdUnit gives null, so
                            // clients see two different empty values.
                            prd_tmp.vahedeforoush3 = "";
                            PublicFeilds.ErrorOnException = "Error ! :" + e.Message;
                        }


                        try
                        {
                            prd_tmp.ThirdUnitRate = !Convert.IsDBNull(dt.Rows[i]["ThirdUnitRate"]) ? Convert.ToInt32(dt.Rows[i]["ThirdUnitRate"]) : 0;

                        }
                        catch (Exception e)
                        {
                            // Any failure reading ThirdUnitRate falls back to 0 with the error
                            // recorded.
                            prd_tmp.ThirdUnitRate = 0;
                            PublicFeilds.ErrorOnException = "Error ! :" + e.Message;
                        }


                        try
                        {
                            // The base unit is read without a DBNull check; a NULL FstUnit becomes
                            // "" before GetUnicodeString.
                            prd_tmp.vahedemabna = PublicMethods.GetUnicodeString(Convert.ToString(dt.Rows[i]["FstUnit"]).Trim());
                            prd_tmp.discontPer = !Convert.IsDBNull(dt.Rows[i]["DiscontPer"]) ? (float)Convert.ToDouble(dt.Rows[i]["DiscontPer"]) : 0;
                            prd_tmp.groupID1 = !Convert.IsDBNull(dt.Rows[i]["GroupId1"]) ? Convert.ToInt32(dt.Rows[i]["GroupId1"]) : 0;
                            prd_tmp.groupID2 = !Convert.IsDBNull(dt.Rows[i]["GroupId2"]) ? Convert.ToInt32(dt.Rows[i]["GroupId2"]) : 0;
                        }
                        catch (System.Exception e)
                        {

                            PublicFeilds.ErrorOnException = "Error in 1113:  ;" + e.Message;
                        }

                        try
                        {
                            // Failures for GroupId3 and GroupId4 reset the field to 0 without
                            // touching ErrorOnException.
                            prd_tmp.groupID3 = !Convert.IsDBNull(dt.Rows[i]["GroupId3"]) ? Convert.ToInt32(dt.Rows[i]["GroupId3"]) : 0;
                        }
                        catch (Exception)
                        {

                            prd_tmp.groupID3 = 0;
                        }
                        try
                        {
                            prd_tmp.groupID4 = !Convert.IsDBNull(dt.Rows[i]["GroupId4"]) ? Convert.ToInt32(dt.Rows[i]["GroupId4"]) : 0;
                        }
                        catch (Exception)
                        {

                            prd_tmp.groupID4 = 0;
                        }
                        try
                        {

                            // TaxPer goes through double to float, and 0 is the fallback when it
                            // is NULL or fails.
                            prd_tmp.taxPer = !Convert.IsDBNull(dt.Rows[i]["TaxPer"]) ? (float)Convert.ToDouble(dt.Rows[i]["TaxPer"]) : 0;
                        }
                        catch (Exception)
                        {
                            prd_tmp.taxPer = 0F;
                        }
                        try
                        {
                            // Both image fields get the same fixed address for every product.
                            prd_tmp.image1 = "http://test.ir/prlogo.jpg";
                            prd_tmp.image2 = "http://test.ir/prlogo.jpg";
                            // The list keeps the reference, and clearing prd_tmp afterwards does
                            // not affect it; each row gets a new Product.
                            Products_tmp.Add(prd_tmp);
                            prd_tmp = null;
                        }
                        catch (System.Exception e)
                        {
                            PublicFeilds.ErrorOnException = "Error in 1114:  ;" + e.Message;

                        }

                    }
                }
                catch (Exception e)
                {
                    // Reached when a failure escapes the field blocks, for example from the loop
                    // itself.
                    PublicFeilds.ErrorOnException = "Can not open connection ! :10 " + e.Message;
                }
            }

            catch (Exception e)
            {
                // Errors while building or running the command are recorded; the request still
                // gets an empty or partial list.
                PublicFeilds.ErrorOnException = e.Message;
            }


            // Returns the products mapped so far, which may be none.
            return Products_tmp;

        }
    }
}
