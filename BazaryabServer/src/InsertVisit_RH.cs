/*
 * Accepts a POST of visit records as JSON and saves each one in TBL_D_VisitStatus. It reads user,
 * pass and jsondata from the form, awaits the visitor settings for those credentials, and
 * continues only when a licence code comes back whose parsed key has a visitor ID. For each visit,
 * Insert_VisitStatus_For_Dastyar first looks for a row with the same visitor, account, date, type
 * and description and reuses its Idx; otherwise it inserts a row and reads the new Idx back. The
 * reply pairs each client visit_id with its server Idx as JSON, is "[]" when no licence or visitor
 * ID is found, and becomes status 500 on any exception in Handle.
 */
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    /// <summary>
    /// Request handler bound to the path in NAME; Handle does the work and GetName reports the
    /// path.
    /// </summary>
    class InsertVisit_RH : HttpRequestHandler
    {
        /// <summary>
        /// Path string that GetName returns for this handler.
        /// </summary>
        public const string NAME = "/insertvisits";
        /// <summary>
        /// These are instance fields; each request gets its own handler instance, and with it its
        /// own postParams, user, pass and JsonData.
        /// </summary>
        Dictionary<string, string> postParams;
        /// <summary>
        /// Response body bytes; ContentLength64 is set from their length before the write.
        /// </summary>
        byte[] messageBytes;
        string JsonData;
        VisitorParams ConfigurationJson;
        /// <summary>
        /// Task for the settings lookup; it is awaited straight after being started.
        /// </summary>
        Task<VisitorParams> Configuration_;
        /// <summary>
        /// Both start empty, but TryGetValue overwrites them with null when the key is missing, so
        /// a lookup can receive null credentials.
        /// </summary>
        string user = "", pass = "";
        VisitsList DeserializedVisit;

        /// <summary>
        /// This is async void, so the caller cannot await it and no exception reaches the caller.
        /// Every failure ends in the catch below, which records the message and answers 500.
        /// </summary>
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // On a missing key, TryGetValue assigns default(string), which is null, to the out
                // field.
                postParams.TryGetValue("user", out this.user);
                postParams.TryGetValue("pass", out this.pass);
                // The indexer throws KeyNotFoundException when "jsondata" is absent, unlike
                // TryGetValue above. The catch then answers with status 500.
                JsonData = postParams["jsondata"];
                ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_;
                string Json = "[]";

                // A null licence code skips saving and answers "[]".
                if (ConfigurationJson.LisenceCode != null)
                {
                    // Runs before deserialization, so it is reached even when the JSON later fails
                    // to parse and the catch answers 500.
                    PublicMethods.SaveJsonData("VisitJson.txt", JsonData);
                    DeserializedVisit = Newtonsoft.Json.JsonConvert.DeserializeObject<VisitsList>(JsonData);
                    if (PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID != null)
                    {
                        string _Json = await Insert_VisitStatus_For_Dastyar(DeserializedVisit, Convert.ToInt32(PublicMethods.Parsing_LisenceKey(ConfigurationJson.LisenceCode).VisitorID));
                        // The insert method reports failure with the text "NULL", which is not
                        // null, so in that case the body sent is that four-letter text.
                        if (_Json != null)
                            Json = _Json;
                    }
                }

                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core, so non-ASCII bytes depend on the runtime.
                messageBytes = Encoding.Default.GetBytes(Json);
                // The length must be set before the first write, because the headers go out then.
                context.Response.ContentLength64 = messageBytes.Length;
                // Disposing the output stream closes the response and completes it.
                using (var stream = context.Response.OutputStream)
                    stream.Write(messageBytes, 0, messageBytes.Length);
            }
            catch (Exception ex)
            {
                // The message goes into a shared static field, so a later request can overwrite
                // it.
                PublicFeilds.ErrorOnException = ex.Message;
                PublicMethods.CloseWithError(context);
                return;
            }

        }

        public string GetName()
        {
            return NAME;
        }

        /// <summary>
        /// Returns a JSON list of VisitsListResult, or the text "NULL" on any exception. A failure
        /// partway keeps the rows already inserted in the database but drops their results from the
        /// reply. An empty VisitMaster gives "[]".
        /// </summary>
        static async Task<string> Insert_VisitStatus_For_Dastyar(VisitsList Visit, int VisitorSyscode)
        {
            int _VisitID;
            try
            {
                List<VisitsListResult> VisitsListResult = new List<VisitsListResult>();
                bool Err = false;
                for (int i = 0; i < Visit.VisitMaster.Count(); i++)
                {
                    // Returns the Idx of a matching row, or 0 when none matches, so ExecuteScalar
                    // always yields one value.
                    string CheckQuery = "IF EXISTS ( SELECT * FROM TBL_D_VisitStatus" +
                            "\tWHERE VID = @VID AND AccountSyscode = @AccountSyscode AND Date = @Date AND VisitType = @VisitType AND Description = @Description) \r\n" +
                            "                   SELECT Idx FROM TBL_D_VisitStatus WHERE VID = @VID AND AccountSyscode = @AccountSyscode AND Date = @Date AND VisitType = @VisitType AND Description = @Description ELSE SELECT 0";

                    // This connection is closed once the check is read.
                    SqlConnection CheckConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB);
                    CheckConnection.Open();
                    SqlCommand CheckCommand = new SqlCommand(CheckQuery, CheckConnection);
                    CheckCommand.Parameters.Add("@VID", System.Data.SqlDbType.Int).Value = VisitorSyscode;
                    CheckCommand.Parameters.Add("@AccountSyscode", System.Data.SqlDbType.Int).Value = Visit.VisitMaster[i].customer_code;
                    // visit_date is sent as a 10-character fixed string, and the same shape is
                    // used in the insert so the two compare alike.
                    CheckCommand.Parameters.Add("@Date", System.Data.SqlDbType.NChar, 10).Value = Visit.VisitMaster[i].visit_date;
                    // visit_type is text; " 3 " trims to "3" and becomes 3, while non-numeric text
                    // throws FormatException and ends in the outer catch.
                    CheckCommand.Parameters.Add("@VisitType", System.Data.SqlDbType.Int).Value = Convert.ToInt32(Visit.VisitMaster[i].visit_type.Trim());
                    // Description goes through NullFilter with an empty-string fallback; the
                    // insert uses the same call, so the check and the insert see identical values.
                    CheckCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 300).Value = PublicMethods.NullFilter(Visit.VisitMaster[i].visit_description, "");
                    int IfexistsVisit = Convert.ToInt32(CheckCommand.ExecuteScalar());
                    CheckConnection.Close();


                    // Zero means no identical row exists, so a new one is inserted.
                    if (IfexistsVisit == 0)
                    {
                        try
                        {
                            using (SqlConnection SCON = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                            {
                                var query = "INSERT INTO [dbo].[Tbl_D_VisitStatus]([VID],[AccountSyscode],[Date],[VisitType],[Description])" +
                                    " VALUES (@VID,@AccountSyscode,@Date,@VisitType,@Description)";

                                SCON.Open();
                                using (var insertCommand = new SqlCommand(query, SCON))
                                {
                                    insertCommand.Parameters.Add("@VID", System.Data.SqlDbType.Int).Value = VisitorSyscode;
                                    insertCommand.Parameters.Add("@AccountSyscode", System.Data.SqlDbType.Int).Value = Visit.VisitMaster[i].customer_code;
                                    insertCommand.Parameters.Add("@Date", System.Data.SqlDbType.NChar, 10).Value = Visit.VisitMaster[i].visit_date;
                                    insertCommand.Parameters.Add("@VisitType", System.Data.SqlDbType.Int).Value = Convert.ToInt32(Visit.VisitMaster[i].visit_type.Trim());
                                    insertCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 300).Value = PublicMethods.NullFilter(Visit.VisitMaster[i].visit_description, "");
                                    insertCommand.ExecuteNonQuery();
                                }
                            }
                            using (SqlConnection FCON = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                            {
                                // This reads the Idx of the row with this visit's five columns, so
                                // a concurrent insert of another visit cannot give it that row's Idx.
                                var LastIDQuery = "SELECT TOP 1 [Idx] FROM [Tbl_D_VisitStatus] WHERE VID = @VID AND AccountSyscode = @AccountSyscode AND Date = @Date AND VisitType = @VisitType AND Description = @Description order by Idx Desc";
                                FCON.Open();
                                using (var LastIDCommand = new SqlCommand(LastIDQuery, FCON))
                                {
                                    // Each parameter is cloned because a SqlParameter can belong
                                    // to only one command's collection; adding the same object to
                                    // a second command throws ArgumentException.
                                    foreach (SqlParameter parameter in CheckCommand.Parameters)
                                        LastIDCommand.Parameters.Add(((ICloneable)parameter).Clone());
                                    SqlDataReader CmdReader = LastIDCommand.ExecuteReader();
                                    // Read returns false when there is no row, and HasRows then
                                    // picks the 0 branch.
                                    CmdReader.Read();
                                    if (CmdReader.HasRows)
                                    {
                                        // The Idx is read as text, trimmed and parsed back to an
                                        // int.
                                        _VisitID = Convert.ToInt32(CmdReader[0].ToString().Trim());
                                    }
                                    else
                                    {
                                        _VisitID = 0;
                                    }
                                }
                            }

                        }
                        catch (Exception exs)
                        {
                            // An insert or read-back failure ends the whole batch at once with
                            // "NULL"; visits handled before it stay in the table.
                            PublicFeilds.ErrorOnException = exs.Message;
                            Err = true;
                            return "NULL";
                        }
                    }
                    else
                    {
                        // A duplicate visit reuses the Idx found by the check, so resending the
                        // same batch maps to the same server rows.
                        _VisitID = IfexistsVisit;
                    }

                    if (Err == false)
                    {
                        VisitsListResult VisitsListRes = new SolrirexEntity.VisitsListResult();
                        // Pairs the client's own visit_id with the server Idx, letting the caller
                        // match the results to its records.
                        VisitsListRes.Internal_VisitID_key = Visit.VisitMaster[i].visit_id;
                        VisitsListRes.Main_VisitID_key = _VisitID;
                        VisitsListResult.Add(VisitsListRes);
                        // Overwritten for each visit, so only the latest message stays until the
                        // end-of-process message replaces it.
                        PublicFeilds.ErrorOnException = "ویزیت به شماره " + Convert.ToString(VisitsListRes.Main_VisitID_key) + " در سیستم مالی ثبت شد.";
                    }

                }
                PublicFeilds.ErrorOnException = "پایان فرآیند ثبت ویزیت. ";
                // Serializes the collected pairs in input order.
                return Newtonsoft.Json.JsonConvert.SerializeObject(VisitsListResult);
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
                // The text "NULL" is returned, not a null reference.
                return "NULL";
            }
        }
    }
}
