/*
 * Contract for handlers that each serve one HttpListener request and report a name.
 */
using System.Net; 

namespace Bazaryab_Server
{
    public interface HttpRequestHandler
    { 
        void Handle(HttpListenerContext context); 
        string GetName();
    }
}
