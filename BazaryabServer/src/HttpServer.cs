/*
 * Routes HTTP requests by exact path to a fixed set of handler types. The constructor builds the
 * path table once, and Start opens the listener and a background accept thread. Each accepted
 * request is then dispatched on the thread pool to a new handler instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Bazaryab_Server
{
    /// <summary>
    /// Listens on one prefix and hands each request to a new instance of the handler whose
    /// GetName() equals the request's path; a path that no handler serves gets 404.
    /// </summary>
    internal class HttpServer
    {
        /// <summary>
        /// To add a handler, list its type here. Each type needs a public parameterless constructor
        /// for Activator.CreateInstance.
        /// </summary>
        private static readonly Type[] HandlerTypes =
        {
            typeof(MorningHttpRequestHandler), typeof(AndroidLog), typeof(AccountsList), typeof(CustomersDetails_RH),
            typeof(CustomersGroup_RH), typeof(CustomersList_RH), typeof(InsertDoc), typeof(FactorBazgashti_RH),
            typeof(InsertFactor_RH), typeof(GetSettings_RH), typeof(GetSettingsMaster_RH), typeof(GetSettingsDetail_RH),
            typeof(GpsPoints_RH), typeof(SaveGpsPos_RH), typeof(InsertCustomer_RH), typeof(InsertVisit_RH),
            typeof(InvoicePrintHtmls_RH), typeof(ListBanks_RH), typeof(ListChequeGet_RH), typeof(ListChequeGive_RH),
            typeof(ListInvoiceDetails_RH), typeof(ListInvoices_RH), typeof(ProductsGroup1_RH), typeof(ProductsGroup2_RH),
            typeof(ProductsGroup3_RH), typeof(ProductsGroup4_RH), typeof(ProductsList_RH), typeof(VisitRoutesList_RH),
            typeof(WayesList_RH), typeof(ZonesList_RH)
        };

        private readonly Dictionary<string, Type> handlers = new Dictionary<string, Type>();
        private readonly HttpListener listener = new HttpListener();

        public HttpServer()
        {
            // Each type is instantiated once, only to read its path. If two types report the same
            // path, the later one in the array wins.
            foreach (Type type in HandlerTypes)
                handlers[((HttpRequestHandler)Activator.CreateInstance(type)).GetName()] = type;
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread does not keep the process alive after the window closes.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives. Once Stop closes the listener, it
                // throws and this thread ends.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Each request gets a new handler instance, so handler fields such as
                // DeserializedGpsData are never shared between requests.
                ThreadPool.QueueUserWorkItem(_ => Dispatch(context));
            }
        }

        private void Dispatch(HttpListenerContext context)
        {
            Type type;
            // The match uses the whole absolute path with the dictionary's default ordinal
            // comparison, so case and a trailing slash matter: /savegps/ or /SaveGPS gets 404.
            if (handlers.TryGetValue(context.Request.Url.AbsolutePath, out type))
            {
                ((HttpRequestHandler)Activator.CreateInstance(type)).Handle(context);
                return;
            }
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.Close();
        }
    }
}
