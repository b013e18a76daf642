/*
 * Handles POST requests that register new customers. It decodes the form fields, looks up visitor
 * settings for the user and pass, and parses the jsondata field into a list of customer items. The
 * visitor ID read from the licence code goes first to a path that makes each customer with one
 * stored procedure. When that path returns null, a multi-step path creates the contact, its phone
 * entries, a level-1 account and a person-account link with separate calls. Both paths reply with
 * JSON that pairs each registered item's CustomerID with an account code, and both write status
 * and error text to the shared PublicFeilds.ErrorOnException field, where the last write wins.
 */
using System.Threading.Tasks;
using System.Net;
using System.Data.SqlClient;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using Bazaryab_Server;


namespace Bazaryab_Server
{
    class InsertCustomer_RH : HttpRequestHandler
    {
        /// <summary>
        /// Path this handler answers, also returned by GetName.
        /// </summary>
        public const string NAME = "/insertcustomer";
        /// <summary>
        /// Handle is async void, so its caller cannot await it or observe its exceptions; every
        /// failure has to end in the catch below, which is why the whole body sits in one try.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                // A GET only gets a plain-text hint and nothing else runs; any other verb is
                // treated as a form post.
                if (context.Request.HttpMethod == "GET")
                {
                    byte[] b = Encoding.Default.GetBytes("Please Send with Post Method!");
                    // The length header is set from the encoded byte count before writing, and
                    // disposing the output stream ends the response.
                    context.Response.ContentLength64 = b.Length;
                    using (Stream output = context.Response.OutputStream)
                    {
                        output.Write(b, 0, b.Length);
                    }
                    return;
                }

                HttpListenerRequest request = context.Request;
                string text;
                // The body is decoded with the encoding the request declares and read whole into
                // memory before any field is parsed.
                using (var reader = new StreamReader(request.InputStream,
                request.ContentEncoding))
                {
                    text = reader.ReadToEnd();
                }
                var postParams = new Dictionary<string, string>();
                // The body is split by hand: a pair without '=' is skipped, and a repeated key
                // keeps its last value.
                string[] pairs = text.Split('&');
                for (int i = 0; i < pairs.Length; i++)
                {
                    // Only the text between the first and second '=' becomes the value, so a
                    // value's own '=' must arrive percent-encoded, and keys are not URL-decoded;
                    // for example "user=x%3D1" gives "x=1", while "user=a=b" gives "a".
                    var pair = pairs[i].Split('=');
                    if (pair.Length < 2) continue;

                    var key = pair[0];
                    var value = HttpUtility.UrlDecode(pair[1]);
                    postParams[key] = value;
                }

                string user = "";
                // TryGetValue sets the variable to null when the key is absent, so the "" start
                // values do not survive a missing user or pass.
                postParams.TryGetValue("user", out user);
                string pass = "";
                postParams.TryGetValue("pass", out pass);
                // The indexer throws KeyNotFoundException when jsondata is missing, and the
                // request then ends in the catch below.
                string JsonData = postParams["jsondata"];

                SolrirexEntity.VisitorParams ConfigurationJson = new SolrirexEntity.VisitorParams();
                // The empty VisitorParams made above is replaced by this lookup result; a null
                // LisenceCode on it leaves the reply as "[]".
                ConfigurationJson = await PublicMethods.GetVisitorParamsInClientSide(user, pass);
                // Reply sent when the licence code or visitor ID is missing.
                string Json = "[]";



                if (ConfigurationJson.LisenceCode != null)
                {
                    string JsonFile = "InsertCusJson.txt";
                    // The raw jsondata goes to a file in the working directory only if that file
                    // is absent, so later requests never overwrite the first saved copy.
                    if (!File.Exists(JsonFile))
                    {
                        File.WriteAllText(JsonFile, JsonData);
                    }

                    SolrirexEntity.NewCustomers DeserializedNewCustomers = new SolrirexEntity.NewCustomers();
                    DeserializedNewCustomers = JsonConvert.DeserializeObject<SolrirexEntity.NewCustomers>(JsonData);

                    // The licence code is parsed again for each use of VisitorID. A null VisitorID
                    // skips both insert paths, and a value that Convert.ToInt32 cannot turn into
                    // an int throws into the catch.
                    if (PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID != null)
                    {
                        var InsertJson = await Insert_NewCustomer_For_Dastyar_ForOthersDB(DeserializedNewCustomers, Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID));
                        // Only a null from the first path starts the fallback. That path returns
                        // null when an item fails, but returns the string "NULL" from its outer
                        // catch, and that string is sent as is. Items it inserted before the
                        // failing one go through the fallback again with the rest.
                        if (InsertJson == null)
                        {
                            InsertJson = await Insert_NewCustomer_For_Dastyar(DeserializedNewCustomers, Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID));
                        }
                        // Each return in Insert_NewCustomer_For_Dastyar gives a string, so after
                        // the fallback this always replaces "[]".
                        if (InsertJson != null)
                        {
                            Json = InsertJson;
                        }
                    }


                }
                //---------

                /////////****************JSON RESPONSE**************/        
                byte[] messageBytes = Encoding.Default.GetBytes(Json);
                // Encoding.Default turns the reply into bytes, and the length header comes from
                // that byte count.
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length);
                }

                //*********************************/
            }
                    catch (Exception ex)
            {
                // Errors are recorded in a shared field and the client gets status 500.
                PublicFeilds.ErrorOnException = ex.Message;
                PublicMethods.CloseWithError(context);
            }

        }
        public string GetName()
        {
            return NAME;
        }
        /// <summary>
        /// Fallback path: for each item it looks for a matching account, and if none is found it
        /// creates a contact, its phone entries, a level-1 account and a person-account link. It
        /// returns the mapping as JSON, "Not Registered New Customer" when a contact or account
        /// cannot be created, or "NULL" on an unexpected error.
        /// </summary>
        static async Task<string> Insert_NewCustomer_For_Dastyar(SolrirexEntity.NewCustomers NewCustomers, int VisitorSyscode)
        {
            try
            {
                List<SolrirexEntity.NewCustomersRegedResult> NewCustomersRegedResult = new List<SolrirexEntity.NewCustomersRegedResult>();
                // Reset for each item, so a failed person-account insert leaves out only that
                // customer.
                bool ErrorInRegNewCustomer = false;

                // NewCustomerItems is counted through LINQ on each pass; a null list throws, and
                // the outer catch returns "NULL".
                for (int i = 0; i < NewCustomers.NewCustomerItems.Count(); i++)
                {
                    ErrorInRegNewCustomer = false;
                    var Title = NewCustomers.NewCustomerItems[i].Title;
                    var Address = NewCustomers.NewCustomerItems[i].Address;
                    var Tel = NewCustomers.NewCustomerItems[i].Tel;
                    var Mobile = NewCustomers.NewCustomerItems[i].Mobile;
                    var Comment = NewCustomers.NewCustomerItems[i].Comment;


                    //----Check If Account Exist

                    SqlConnection conn = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
                    // Finds an account already linked to a contact whose Title, Tel, Mobile,
                    // Address and Comment all match and yields its AccountSysCode, or 0 when there
                    // is none. isnull(...,'') on the column side makes a stored null Tel or Mobile
                    // equal an empty string. For example, a match on account 1520 gives Resault
                    // 1520, and the item is mapped to it without inserting anything.
                    SqlCommand cmd = new SqlCommand(@"if exists(SELECT    top 1    TBL_AccountsL1.AccountSysCode
                    FROM TBL_AccountsL1 INNER JOIN   TBL_PersonAccounts ON TBL_AccountsL1.AccountSysCode = TBL_PersonAccounts.FK_AccountSysCode LEFT OUTER JOIN
                         V_Contacts ON TBL_PersonAccounts.ContactId = V_Contacts.ID
                    WHERE Title = @Title AND isnull(Tel,'') = @Tel AND isnull(Mobile,'') =@Mobile AND Address = @Address AND Comment=@Comment)  
                    begin
                    SELECT   top 1     TBL_AccountsL1.AccountSysCode
                    FROM TBL_AccountsL1 INNER JOIN   TBL_PersonAccounts ON TBL_AccountsL1.AccountSysCode = TBL_PersonAccounts.FK_AccountSysCode LEFT OUTER JOIN
                         V_Contacts ON TBL_PersonAccounts.ContactId = V_Contacts.ID
                    WHERE Title = @Title AND isnull(Tel,'') = @Tel AND isnull(Mobile,'') =@Mobile AND Address = @Address  AND Comment=@Comment
                    end
                    else
                    select 0", conn);

                    cmd.Parameters.AddWithValue("@Title", Title);
                    // Tel and Mobile go through NullFilter with "" as its second argument, to line
                    // up with the isnull(...,'') on the column side.
                    cmd.Parameters.AddWithValue("@Tel", PublicMethods.NullFilter(Tel, ""));
                    cmd.Parameters.AddWithValue("@Mobile", PublicMethods.NullFilter(Mobile, ""));
                    // Title, Address and Comment are compared with plain '=', so a row where any
                    // of them is NULL never counts as a match.
                    cmd.Parameters.AddWithValue("@Address", Address);
                    cmd.Parameters.AddWithValue("@Comment", Comment);
                    // This connection is opened for each item and closed once the check is read.
                    conn.Open();
                    // ExecuteScalar returns the first column of the first row, which here is
                    // either an account code or 0.
                    int Resault = Convert.ToInt32( cmd.ExecuteScalar());
                    conn.Close();

                    // Zero means no match. The customer is then built in order: contact, phone
                    // entries for that contact, level-1 account, and finally the person-account
                    // link that ties the account, contact and visitor ID together.
                    if (Resault == 0)
                    {
                        //insert Contact
                        int ContactID = await Insert_Contact_For_Dastyar(NewCustomers.NewCustomerItems[i]);
                        // Insert_Contact_For_Dastyar returns -1 on failure, and then no account
                        // is created for this customer.
                        if (ContactID < 0)
                            return "Not Registered New Customer";
                        //isert ContactData(tel , mobile,...)
                        await Insert_ContactData_For_Dastyar(NewCustomers.NewCustomerItems[i], ContactID);
                        //STP_D_NewL1Account

                        var syscode = await Insert_STP_NewL1Account_For_Dastyar(NewCustomers.NewCustomerItems[i].Title, NewCustomers.NewCustomerItems[i].CreditLimit);
                        // A failed account step returns for the whole request, as a failed contact
                        // step does. Mappings from earlier items are dropped, later items are not
                        // tried, and the contact and phone rows already written for this item stay
                        // in place.
                        if (syscode < 0)
                            return "Not Registered New Customer";

                        //Insert to  TBL_PersonAccounts
                        //Insert Signature

                        try
                        {
                            // From here on, a failure only flags this item. This includes a null
                            // or malformed Base64 Signature or image. The account and contact
                            // already created stay, and the loop moves on to the next item.
                            using (SqlConnection myConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                            {
                                // The statement is built in two parts and calls the procedure with
                                // named arguments; the group, code, sale price, introducer and
                                // referrer fields get fixed defaults, and BlackList is false.
                                string oString = @"EXEC [dbo].[STP_D_NewPersonAcc] @AccountCode = @AccountCode_,@GroupId1 = @GroupId1_,@GroupId2 = @GroupId2_,@groupid3 = @GroupId3_,@groupid4 = @GroupId4_,@Comment = @Comment_,@Introducer = @Introducer_,@Code = @Code_,";
                                      
                                    oString = oString +  "@ContactId = @ContactId_,@SalePriceNo = @SalePriceNo_,@VisitorId = @VisitorId_,@ZoneId = @ZoneId_,@WayId = @WayId_,@BlackList = @BlackList_,@MoarefCode = @MoarefCode_,@SignatureImage = @SignatureImage_,@PersonImage = @Image_";
                                myConnection.Open();
                                using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                                {
                                    // syscode is the new level-1 account, ContactID is the contact
                                    // made above, and VisitorSyscode comes from the licence code.
                                    oCmd.Parameters.Add("@AccountCode_", System.Data.SqlDbType.Int).Value = syscode;
                                    oCmd.Parameters.Add("@GroupId1_", System.Data.SqlDbType.Int).Value = 0;
                                    oCmd.Parameters.Add("@GroupId2_", System.Data.SqlDbType.Int).Value = 0;
                                    oCmd.Parameters.Add("@GroupId3_", System.Data.SqlDbType.Int).Value = 0;
                                    oCmd.Parameters.Add("@GroupId4_", System.Data.SqlDbType.Int).Value = 0;
                                    // The parameter has a fixed Size, so a Comment longer than 300
                                    // characters is cut to that length when sent.
                                    oCmd.Parameters.Add("@Comment_", System.Data.SqlDbType.NVarChar, 300).Value = NewCustomers.NewCustomerItems[i].Comment;
                                    oCmd.Parameters.Add("@Introducer_", System.Data.SqlDbType.NVarChar, 300).Value = "";
                                    oCmd.Parameters.Add("@Code_", System.Data.SqlDbType.Int).Value = 0;
                                    oCmd.Parameters.Add("@ContactId_", System.Data.SqlDbType.Int).Value = ContactID;
                                    oCmd.Parameters.Add("@SalePriceNo_", System.Data.SqlDbType.Int).Value = 0;
                                    oCmd.Parameters.Add("@VisitorId_", System.Data.SqlDbType.Int).Value = VisitorSyscode;
                                    oCmd.Parameters.Add("@ZoneId_", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].ZoneId;
                                    oCmd.Parameters.Add("@WayId_", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].WayId;
                                    oCmd.Parameters.Add("@BlackList_", System.Data.SqlDbType.Bit).Value = false;
                                    oCmd.Parameters.Add("@MoarefCode_", System.Data.SqlDbType.Int).Value = 0;
                                    // Both images are decoded from Base64 strings on the item and
                                    // sent as raw bytes.
                                    oCmd.Parameters.Add("@SignatureImage_", System.Data.SqlDbType.Image).Value = Convert.FromBase64String(NewCustomers.NewCustomerItems[i].Signature);
                                    oCmd.Parameters.Add("@Image_", System.Data.SqlDbType.Image).Value = Convert.FromBase64String(NewCustomers.NewCustomerItems[i].image);

                                    // The signature is written to signature.bmp in the working
                                    // directory before the procedure runs and only when the file
                                    // does not exist, so the first signature seen by either path
                                    // is the one kept, whether or not this call succeeds.
                                    if (!File.Exists("signature.bmp"))
                                    {
                                        System.IO.File.WriteAllBytes("signature.bmp", Convert.FromBase64String(NewCustomers.NewCustomerItems[i].Signature));
                                    }
                                    oCmd.ExecuteNonQuery();

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error text overwrites the shared field, and later status
                            // messages in this loop overwrite it again.
                            PublicFeilds.ErrorOnException = ex.Message;
                            ErrorInRegNewCustomer = true;
                        }


                        //End
                        if (!ErrorInRegNewCustomer)
                        {
                            SolrirexEntity.NewCustomersRegedResult NewCustomersRegedResultItems;
                            NewCustomersRegedResultItems = new SolrirexEntity.NewCustomersRegedResult();

                            // The item's CustomerID is paired with the new level-1 account code.
                            NewCustomersRegedResultItems.Internal_CustomerID_key = NewCustomers.NewCustomerItems[i].CustomerID;
                            NewCustomersRegedResultItems.Main_CustomerID_key = syscode;
                            NewCustomersRegedResult.Add(NewCustomersRegedResultItems);
                            // A Persian status message with the new account code goes into the
                            // shared field, and each success overwrites the one before it.
                            PublicFeilds.ErrorOnException = "مشتری جدید به شماره " + Convert.ToString(NewCustomersRegedResultItems.Main_CustomerID_key) + " در سیستم مالی ثبت شد.";
                        }


                    }

                    else
                    {

                        SolrirexEntity.NewCustomersRegedResult NewCustomersRegedResultItems;
                        NewCustomersRegedResultItems = new SolrirexEntity.NewCustomersRegedResult();
                        NewCustomersRegedResultItems.Internal_CustomerID_key = NewCustomers.NewCustomerItems[i].CustomerID;
                        // A found account is reported with its code in the same form as a newly
                        // created one.
                        NewCustomersRegedResultItems.Main_CustomerID_key = Resault;
                        NewCustomersRegedResult.Add(NewCustomersRegedResultItems);
                    }
                }
                // A closing Persian status message replaces any per-item message or error text. An
                // empty item list still reaches here and serializes to "[]".
                PublicFeilds.ErrorOnException = "پایان فرآیند ثبت مشتری جدید. " ;
               return JsonConvert.SerializeObject(NewCustomersRegedResult);
            }
            catch (Exception ex)
            {
                // Errors outside the person-account step end here, such as a failed existence
                // query; the result is the string "NULL", not a null reference.
                PublicFeilds.ErrorOnException = ex.Message;
                return "NULL";
            }
        }
        /// <summary>
        /// Sends each item to the single STP_D_NewCustomer procedure with all of its fields and
        /// reads the new code from an output parameter. It stops at the first item that throws or
        /// returns -1 and gives back null, which makes Handle run the multi-step path. On success
        /// it returns the same JSON mapping as that path; only a failure outside the per-item try
        /// gives the string "NULL".
        /// </summary>
        static async Task<string> Insert_NewCustomer_For_Dastyar_ForOthersDB(SolrirexEntity.NewCustomers NewCustomers, int VisitorSyscode)
        {
            string Result = null;
            try
            {
                List<SolrirexEntity.NewCustomersRegedResult> NewCustomersRegedResult = new List<SolrirexEntity.NewCustomersRegedResult>();
                // Set only just before an early return, so it is still false for every item that
                // reaches the mapping step.
                bool ErrorInRegNewCustomer = false;

                for (int i = 0; i < NewCustomers.NewCustomerItems.Count(); i++)
                {
                    // -1 is also the procedure's failure value, which is checked below.
                    int syscode = -1;
                    try
                    {
                        using (SqlConnection myConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                        {
                            // A database without this procedure throws here, which leads to the
                            // null return and so to the fallback path.
                            string oString = @"EXEC	[dbo].[STP_D_NewCustomer] @Title = @Title, @GroupId = @GroupId, @Comment = @Comment, @CreditLimit = @CreditLimit, @WayId = @WayId, @ZoneId = @ZoneId, @Address = @Address, @Latitude = @Latitude, @Longitude = @Longitude, @Tel = @Tel, @Mobile = @Mobile, @Fax = @Fax, @Email = @Email, @Signature = @Signature, @CustomerID = @CustomerID OUTPUT";
                            myConnection.Open();
                            using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                            {


                                oCmd.Parameters.Add("@Title", System.Data.SqlDbType.NVarChar, 100).Value = NewCustomers.NewCustomerItems[i].Title;
                                oCmd.Parameters.Add("@GroupId", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].GroupId;
                                oCmd.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar, 300).Value = NewCustomers.NewCustomerItems[i].Comment;
                                oCmd.Parameters.Add("@CreditLimit", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].CreditLimit;
                                oCmd.Parameters.Add("@WayId", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].WayId;
                                oCmd.Parameters.Add("@ZoneId", System.Data.SqlDbType.Int).Value = NewCustomers.NewCustomerItems[i].ZoneId;
                                oCmd.Parameters.Add("@Address", System.Data.SqlDbType.NVarChar, 300).Value = NewCustomers.NewCustomerItems[i].Address;
                                oCmd.Parameters.Add("@Latitude", System.Data.SqlDbType.Float).Value = NewCustomers.NewCustomerItems[i].Latitude;
                                oCmd.Parameters.Add("@Longitude", System.Data.SqlDbType.Float).Value = NewCustomers.NewCustomerItems[i].Longitude;
                                oCmd.Parameters.Add("@Tel", System.Data.SqlDbType.NVarChar, 30).Value = PublicMethods.NullFilter(NewCustomers.NewCustomerItems[i].Tel, "");
                                oCmd.Parameters.Add("@Mobile", System.Data.SqlDbType.NVarChar, 30).Value = PublicMethods.NullFilter(NewCustomers.NewCustomerItems[i].Mobile, "");
                                // Fax and Email longer than 30 characters are cut to 30 when sent,
                                // because of the parameter Size.
                                oCmd.Parameters.Add("@Fax", System.Data.SqlDbType.NVarChar, 30).Value = NewCustomers.NewCustomerItems[i].Fax;
                                oCmd.Parameters.Add("@Email", System.Data.SqlDbType.NVarChar, 30).Value = NewCustomers.NewCustomerItems[i].Email;
                                // A null or malformed Signature throws here and ends the whole run
                                // with null.
                                oCmd.Parameters.Add("@Signature", System.Data.SqlDbType.Image).Value = Convert.FromBase64String(NewCustomers.NewCustomerItems[i].Signature);
                                oCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                                oCmd.ExecuteNonQuery();
                                // Convert.ToInt32 throws on a DBNull output value, and that also
                                // leads to the null return.
                                syscode = Convert.ToInt32(oCmd.Parameters["@CustomerID"].Value);

                                if (syscode == -1)
                                {
                                    ErrorInRegNewCustomer = true;
                                }

                                // The signature file is written only after the procedure has run,
                                // and only if the file is absent.
                                if (!File.Exists("signature.bmp"))
                                {
                                    System.IO.File.WriteAllBytes("signature.bmp", Convert.FromBase64String(NewCustomers.NewCustomerItems[i].Signature));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PublicFeilds.ErrorOnException = ex.Message;
                        ErrorInRegNewCustomer = true;
                        // Mappings collected for earlier items are discarded with this return.
                        Result = null;
                        return Result;

                    }

                    // An output of -1 ends the run in the same way as an exception.
                    if (ErrorInRegNewCustomer)
                    {
                        Result = null;
                        return Result;
                    }

                    //END
                    if (!ErrorInRegNewCustomer)
                    {
                        SolrirexEntity.NewCustomersRegedResult NewCustomersRegedResultItems = new SolrirexEntity.NewCustomersRegedResult();
                        NewCustomersRegedResultItems.Internal_CustomerID_key = NewCustomers.NewCustomerItems[i].CustomerID;
                        NewCustomersRegedResultItems.Main_CustomerID_key = syscode;
                        NewCustomersRegedResult.Add(NewCustomersRegedResultItems);
                        // Same Persian status message as the fallback path, overwritten by each
                        // success.
                        PublicFeilds.ErrorOnException = "مشتری جدید به شماره " + Convert.ToString(NewCustomersRegedResultItems.Main_CustomerID_key) + " در سیستم مالی ثبت شد.";
                    }

                }

                PublicFeilds.ErrorOnException = "پایان فرآیند ثبت مشتری جدید. ";
                // Assigns and returns the JSON in one statement; an empty item list gives "[]".
                return Result = JsonConvert.SerializeObject(NewCustomersRegedResult);

            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
                // Reached only from errors outside the per-item try, such as a null item list.
                // "NULL" is not a null reference, so Handle sends it without trying the fallback.
                return Result = "NULL";
            }
        }
        static async Task<int> Insert_STP_NewL1Account_For_Dastyar(string Title, long CreditLimit)
        {
            try
            {
                using (SqlConnection myConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    string oString = "EXEC [dbo].[STP_D_NewL1Account] @Title = @Title_,@CreditLimit = @CreditLimit_,@SecureLevel = 0,@code0 = 1, @ID= @ID OUTPUT";
                    myConnection.Open();
                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {




                        oCmd.Parameters.Add("@Title_", System.Data.SqlDbType.NVarChar, 100).Value = Title;
                        oCmd.Parameters.Add("@CreditLimit_", System.Data.SqlDbType.BigInt).Value = CreditLimit;
                        oCmd.Parameters.Add("@ID", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                        oCmd.ExecuteNonQuery();
                        return Convert.ToInt32(oCmd.Parameters["@ID"].Value);

                    }
                }
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
                return -1;

            }
        }
        static async Task<int> Insert_Contact_For_Dastyar(SolrirexEntity.NewCustomerItems NewCustomersItems)
        {
            try
            {
                using (SqlConnection myConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    string oString = "EXEC [dbo].[STP_D_NewContact] @Name = @Name_,@Address = @Address_,@ID = @ID OUTPUT";
                    myConnection.Open();
                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {




                        oCmd.Parameters.Add("@Name_", System.Data.SqlDbType.NVarChar, 100).Value = NewCustomersItems.Title;
                        oCmd.Parameters.Add("@Address_", System.Data.SqlDbType.NVarChar, 1000).Value = NewCustomersItems.Address;
                        oCmd.Parameters.Add("@ID", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                        oCmd.ExecuteNonQuery();
                        return Convert.ToInt32(oCmd.Parameters["@ID"].Value);

                    }
                }
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
                return -1;

            }
        }
        /// <summary>
        /// Adds one contact-info row for each non-empty Tel, Mobile, Fax and Email, with type codes
        /// 1, 2, 3 and 4, all on one open connection. For example, an item with only Tel and Email
        /// set makes two calls, with types 1 and 4. It returns 1 when done, or -1 at the first
        /// exception, and rows already added stay. The caller ignores the result.
        /// </summary>
        static async Task<int> Insert_ContactData_For_Dastyar(SolrirexEntity.NewCustomerItems NewCustomersItems, int ContactID)
        {

            string oString = null;
            try
            {
                using (SqlConnection myConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    oString = "EXEC [dbo].[STP_D_NewContactInfo]  @TelBookID = @TelBookID_, @TelNo = @TelNo_, @TelNoType = @TelNoType_";
                    myConnection.Open();
                    // A fresh command for each field keeps each call's parameter set separate,
                    // though all four use the same statement text.
                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {
                        // A null or empty field is skipped.
                        if (!string.IsNullOrEmpty(NewCustomersItems.Tel))
                        {
                            oCmd.Parameters.Add("@TelBookID_", System.Data.SqlDbType.Int).Value = ContactID;
                            // Values longer than 50 characters are cut to 50 when sent.
                            oCmd.Parameters.Add("@TelNo_", System.Data.SqlDbType.NVarChar, 50).Value = NewCustomersItems.Tel;
                            oCmd.Parameters.Add("@TelNoType_", System.Data.SqlDbType.Int).Value = 1;
                            oCmd.ExecuteNonQuery();
                        }
                    }


                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {
                        if (!string.IsNullOrEmpty(NewCustomersItems.Mobile))
                        {
                            oCmd.Parameters.Add("@TelBookID_", System.Data.SqlDbType.Int).Value = ContactID;
                            oCmd.Parameters.Add("@TelNo_", System.Data.SqlDbType.NVarChar, 50).Value = NewCustomersItems.Mobile;
                            oCmd.Parameters.Add("@TelNoType_", System.Data.SqlDbType.Int).Value = 2;
                            oCmd.ExecuteNonQuery();
                        }
                        
                    }
                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {
                        if (!string.IsNullOrEmpty(NewCustomersItems.Fax))
                        {
                            oCmd.Parameters.Add("@TelBookID_", System.Data.SqlDbType.Int).Value = ContactID;
                            oCmd.Parameters.Add("@TelNo_", System.Data.SqlDbType.NVarChar, 50).Value = NewCustomersItems.Fax;
                            oCmd.Parameters.Add("@TelNoType_", System.Data.SqlDbType.Int).Value = 3;
                            oCmd.ExecuteNonQuery();
                        }
            
                    }
                    using (SqlCommand oCmd = new SqlCommand(oString, myConnection))
                    {
                        if (!string.IsNullOrEmpty(NewCustomersItems.Email))
                        {
                            oCmd.Parameters.Add("@TelBookID_", System.Data.SqlDbType.Int).Value = ContactID;
                            oCmd.Parameters.Add("@TelNo_", System.Data.SqlDbType.NVarChar, 50).Value = NewCustomersItems.Email;
                            oCmd.Parameters.Add("@TelNoType_", System.Data.SqlDbType.Int).Value = 4;
                            oCmd.ExecuteNonQuery();

                        }
                        
                    }
                    return 1;
                }
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
                return -1;
            }
        }
    }
}
