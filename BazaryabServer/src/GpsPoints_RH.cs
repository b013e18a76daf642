/*
 * Answers a request for GPS points. It reads user and pass from the posted form and asks
 * PublicMethods for the visitor's settings. Only when those settings carry a licence code does it
 * run the STP_D_ListPoints procedure and send its rows back as a JSON array. Both awaited steps
 * run in order and keep their results in this handler's fields, and the JSON text becomes the
 * whole response body. Any exception is recorded in PublicFeilds.ErrorOnException, and the context
 * is handed to PublicMethods.CloseWithError.
 */
using Newtonsoft.Json;
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    internal class GpsPoints_RH : HttpRequestHandler
    {
        public const string NAME = "/GpsPoints";
        /// <summary>
        /// Instance fields hold per-request state; each request gets its own handler instance.
        /// </summary>
        private string user = "";
        private string pass = "";
        /// <summary>
        /// Sent unchanged when the visitor settings have no licence code, so an unlicensed caller
        /// gets an empty JSON array rather than an error.
        /// </summary>
        private string Json = "[]";
        private byte[] messageBytes;
        private Dictionary<string, string> postParams;
        private VisitorParams ConfigurationJson;
        private Task<VisitorParams> Configuration_;
        private List<GpsPoints> gpsPoints;
        private Task<List<GpsPoints>> GpsPoints_T;

        public async void Handle(HttpListenerContext context)
        {
            try
            {
                postParams = PublicMethods.GetPostParameters(context);
                // TryGetValue sets user to null when the key is absent, and that null is what the
                // settings lookup below receives.
                postParams.TryGetValue("user", out user);
                postParams.TryGetValue("pass", out pass);
                ConfigurationJson = new VisitorParams();
                Configuration_ = PublicMethods.GetVisitorParamsInClientSide(user, pass);
                ConfigurationJson = await Configuration_; gpsPoints = new List<GpsPoints>();
                if (ConfigurationJson.LisenceCode != null)
                {
                    GpsPoints_T = GetAllPointsToJson(); gpsPoints = await GpsPoints_T;
                    Json = JsonConvert.SerializeObject(gpsPoints);
                }
                messageBytes = System.Text.Encoding.Default.GetBytes(Json);
                // The length must be set before the first write, because HttpListener fixes it
                // once the body starts; disposing the stream afterwards ends the response body.
                context.Response.ContentLength64 = messageBytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(messageBytes, 0, messageBytes.Length); return;
                }
            } catch (Exception ex) { PublicFeilds.ErrorOnException = "Error1 ! :" + ex.Message; PublicMethods.CloseWithError(context); }
        }

        /// <summary>
        /// Uses this request's handler fields for its working data. Despite async it has no await
        /// and runs synchronously.
        /// </summary>
        public async Task<List<GpsPoints>> GetAllPointsToJson() //Points
        {
            try
            {
                PointsListTmp = new List<GpsPoints>();
                // The wrapper opens its connection in its constructor, so an unreachable database
                // throws here and the caller gets the empty list created just above.
                CMD = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_ListPoints", CommandType.StoredProcedure);
                dt = CMD.ExecuteReader();
                RecCount = dt.Rows.Count;
                for (int i = 0; i < RecCount; i++)
                {
                    Points_TMP = new GpsPoints();
                    // Every column is copied as text; Convert.ToString turns a database null into
                    // an empty string, so a missing speed is sent as "".
                    Points_TMP.Idx = Convert.ToString(dt.Rows[i]["idx"]);
                    Points_TMP.Lat = Convert.ToString(dt.Rows[i]["Latitude"]);
                    Points_TMP.Long = Convert.ToString(dt.Rows[i]["Longitude"]);
                    Points_TMP.Speed = Convert.ToString(dt.Rows[i]["Speed"]);
                    Points_TMP.Date = Convert.ToString(dt.Rows[i]["UTCDateTime"]);
                    PointsListTmp.Add(Points_TMP);
                }

            } catch(Exception ex) { PublicFeilds.ErrorOnException = "Can not open Connection ! :2 " + ex.Message; }
            // A failure returns the points read before it.
            return PointsListTmp;
        }

        private GpsPoints Points_TMP;
        private List<GpsPoints> PointsListTmp;
        private MySqlCommand CMD;
        private DataTable dt;
        private int RecCount;

        public string GetName()
        {
            return NAME;
        }
    }
}
