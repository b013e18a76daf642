using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Bazaryab_Server;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BazaryabServer.Tests
{
    /// <summary>
    /// A new database in the SQL Server stand-in, the connection strings pointed at it, and the
    /// listener started as the window does, behind the master server's licence check, which
    /// refuses here; the test then starts the listener itself on a free loopback port.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly TdsServer database;
        private readonly HttpServer server = new HttpServer();
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        public readonly string Url;

        public TestServer()
        {
            database = new TdsServer(SqlEngine.Open(":memory:"), IPAddress.Loopback, 0);
            string login = @"Data Source=127.0.0.1\sqlserver ," + database.EndPoint.Port + ";User ID=u;Password=p;Initial Catalog=";
            PublicFeilds.connetionString_Master = login + "SolrirexMaster";
            PublicFeilds.connetionString_BazaryabDB = login + "BazaryabDB";
            PublicFeilds.connetionString_CustomerDB = login + "CustomerDB";
            Assert.False(PublicMethods.LicenseAuth_Master(@"127.0.0.1\sqlserver ,1433"));
            Url = "http://127.0.0.1:" + FreePort() + "/";
            server.Start(Url);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs SQL on the customer database with name/value pairs as parameters; gives its first value.</summary>
        public object Sql(string sql, params object[] nameValues)
        {
            using (var connection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                    command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>Inserts one row whose columns and values are the properties of row.</summary>
        public void Insert(string table, object row)
        {
            var properties = row.GetType().GetProperties();
            var nameValues = new List<object>();
            foreach (var property in properties)
            {
                nameValues.Add("@" + property.Name);
                nameValues.Add(property.GetValue(row));
            }
            Sql("INSERT INTO " + table + " (" + string.Join(", ", properties.Select(p => p.Name)) + ") VALUES ("
                + string.Join(", ", properties.Select(p => "@" + p.Name)) + ")", nameValues.ToArray());
        }

        public void Visitor(string licence, bool showAllCustomers = true)
        {
            Insert("V_D_Visitors", new { LisenceCode = licence, Title = "Rep " + licence, GpsInterval = 30, ShowAllCustomers = showAllCustomers, AccViewFactor = true, BasePercent = 2.5 });
        }

        /// <summary>Posts a form as the phone does and returns the answer's text.</summary>
        public string Post(string route, params string[] nameValues)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValues.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(nameValues[i], nameValues[i + 1]));
            return http.PostAsync(Url + route.TrimStart('/'), new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Posts the body as it is, such as "user=a&amp;pass", and returns the answer.</summary>
        public HttpResponseMessage Send(string route, string body)
        {
            return http.PostAsync(Url + route.TrimStart('/'), new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
        }

        public string Get(string path)
        {
            return http.GetStringAsync(Url + path).Result;
        }

        public void Dispose()
        {
            server.Stop();
            database.Stop();
            http.Dispose();
        }
    }
}
