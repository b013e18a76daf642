/*
 * Answers a POST from a licensed visitor with the JSON list of customer groups. Handle checks the
 * posted user and pass through GetVisitorParamsInClientSide. Only when a licence code comes back
 * does it call GetAllCustomersGroup2Json, which runs a stored procedure with no parameters and
 * maps each row to a CustomersGroup. The groups are serialized and written as the response body,
 * and without a licence code the body stays "[]". Errors are recorded in ErrorOnException and the
 * context is handed to CloseWithError.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Web;
using AppConfiguration;
using static SolrirexEntity;
using System.Threading.Tasks;
using System.Text;

namespace Bazaryab_Server
{
    public class CustomersGroup_RH : HttpRequestHandler
    {
        public const string NAME = "/customersgroup";
        private string user = "";
        private string pass = "";
        private string Json = "[]";

        Dictionary<string, string> postParams;
        private VisitorParams ConfigurationJson;
        private List<CustomersGroup> CustomersGroup;
        private Task<VisitorParams> Configuration_;
        private List<CustomersGroup> CustomersGroup_tmp;
        private CustomersGroup cusgrp_tmp;
        byte[] messageBytes;
        private Task<List<CustomersGroup>> CustomersGroup_1;

        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                // ConfigurationJson is not pre-set here, so if the awaited task yields null,
                // reading LisenceCode throws and the catch handles the request.
                this.ConfigurationJson = await Configuration_;

                if(this.ConfigurationJson.LisenceCode != null)
                {
                    // The procedure takes no visitor argument, so every licensed visitor gets the
                    // same group list.
                    this.CustomersGroup_1 = GetAllCustomersGroup2Json();
                    this.CustomersGroup = await CustomersGroup_1;
                    this.Json = JsonConvert.SerializeObject(this.CustomersGroup);
                    // Clearing the fields after serializing drops the handler's references to the
                    // list and its task.
                    this.CustomersGroup = null;
                    this.CustomersGroup_1 = null;
                }
                // Encoding.Default is ANSI on .NET Framework and UTF-8 on .NET Core and later, and
                // ContentLength64 must be set before the write below.
                messageBytes = Encoding.Default.GetBytes(Json);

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

        #region GetAllCustomersGroup2Json()
        /// <summary>
        /// The query runs synchronously, because nothing here is awaited. CustomersGroup_tmp and
        /// cusgrp_tmp belong to this request's handler instance.
        /// </summary>
        private async Task<List<CustomersGroup>> GetAllCustomersGroup2Json()
        {
            CustomersGroup_tmp = new List<CustomersGroup>();
            try
            {
                MySqlCommand myCmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_ListPersonsGroup1", CommandType.StoredProcedure);
                DataTable myData;
                myData = myCmd.ExecuteReader();
                int iRowsCount = myData.Rows.Count;
                for (int i = 0; i < iRowsCount; i++)
                {
                    cusgrp_tmp = new CustomersGroup();
                    // A DBNull GroupId maps to 0. For GroupName, Convert.ToString turns a DBNull
                    // into an empty string before it is trimmed and passed to GetUnicodeString.
                    cusgrp_tmp.GroupId = !Convert.IsDBNull(myData.Rows[i]["GroupId"]) ? Convert.ToInt32(myData.Rows[i]["GroupId"]) : 0;
                    cusgrp_tmp.GroupName = PublicMethods.GetUnicodeString(Convert.ToString(myData.Rows[i]["GroupName"]).Trim());
                    CustomersGroup_tmp.Add(cusgrp_tmp);
                }
             
            }
            catch(Exception ex)
            {
                // There is no per-row catch, so a row that throws ends the loop and the groups
                // added before it are returned: when row 2 fails, only rows 0 and 1 are returned.
                PublicFeilds.ErrorOnException = "Can not open connection ! :8 " + ex.Message;              
            }
            return CustomersGroup_tmp;
        }

        #endregion

        public string GetName()
        {
            return NAME;
        }
    }
}
