/*
 * Answers /Morning with a plain text greeting built from the name query parameter, and greets a
 * stranger when that parameter is absent.
 */
using System.Net;

namespace Bazaryab_Server
{
    public class MorningHttpRequestHandler : HttpRequestHandler
    {
        public const string NAME = "/Morning";

        public void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            // nosniff tells browsers to keep the text/plain type rather than guess one from the
            // content.
            response.AddHeader("X-Content-Type-Options", "nosniff");
            string name = context.Request.QueryString["name"];
            string result;
            if (name == null)
            {
                result = "Good morning stranger!";
            }
            else
            {
                result = ("Good morning " + name + "!");
            }
            byte[] buffer = System.Text.Encoding.Default.GetBytes(result);
            response.OutputStream.Write(buffer, 0, buffer.Length);
            // No content length is set; Close sends the body and ends the response.
            response.Close();
        }

        public string GetName()
        {
            return NAME;
        }
    }
}
