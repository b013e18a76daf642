/*
 * Takes a posted jsondata value, saves it through SaveJsonData to InsertDoc.txt and closes the
 * response without writing a body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using static SolrirexEntity;
using System.Web;
using Newtonsoft.Json;
using AppConfiguration;
using System.Linq.Expressions;

namespace Bazaryab_Server
{
    class AndroidLog : HttpRequestHandler
    {
        public const string NAME = "/insertandroidlog";
        public string JsonData;
        public Dictionary<string, string> postParams;
        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // The indexer throws KeyNotFoundException when jsondata is missing, and the catch
                // records that message.
                this.JsonData = postParams["jsondata"];
                SaveErr(this.JsonData);
            }
            catch (Exception ex)
            {
                PublicFeilds.ErrorOnException = ex.Message;
            }
            // Runs after the try/catch, so the response is closed on success and on failure alike.
            context.Response.Close();
        }
        public bool SaveErr(string Data)
        {
            try
            {
                // Any exception from SaveJsonData is swallowed and reported as false.
                PublicMethods.SaveJsonData(@"InsertDoc.txt", Data);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        public string GetName()
        {
            return NAME;
        }
    }
}
