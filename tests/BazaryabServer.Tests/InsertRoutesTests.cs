/*
 * Drives the phone's upload routes end to end. Each test builds a TestServer and seeds it through
 * Data.Seed. It then posts form fields whose jsondata value is JSON assembled by the string
 * helpers. It checks the outcome through the matching list routes and by direct SQL on the
 * server's tables. Invoice, Invoices, DocRow and NewCustomer only concatenate text, so their
 * output is valid JSON only while the embedded values need no escaping. The insert routes answer
 * with JSON arrays that pair each item's phone-side id with the id the server stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Bazaryab_Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BazaryabServer.Tests
{
    /// <summary>The phone's insert routes, through the listener and the SQL Server stand-in.</summary>
    public class InsertRoutesTests
    {
        /// <summary>
        /// Builds one sales invoice with two rows. The header total 1735 equals the plain sum of
        /// price × count: 800 × 2 = 1600 plus 45 × 3 = 135. Passing any other totalFee makes the
        /// header disagree with its rows, which the tests use to force a refusal. orderId is also
        /// written into the description, so a test can find and replace that one text.
        /// </summary>
        private static string Invoice(int orderId, int customer, string extDateTime, decimal totalFee)
        {
            return "{\"orderID_key\":" + orderId + ",\"orderDate_key\":\"1403/02/10\",\"orderPayType_key\":\"cash\",\"orderDescription_key\":\"order " + orderId + "\","
                + "\"orderCustomerID_key\":" + customer + ",\"orderCustomerName_key\":\"Ali\",\"signature\":\"\",\"RowsCount\":2,\"DetailsCount\":5,"
                + "\"TotalFee\":" + totalFee + ",\"ExtDateTime\":\"" + extDateTime + "\",\"FactorDetails\":["
                + "{\"productID_key\":100,\"productPrice_key\":800,\"productCount_key\":2,\"productDescription_key\":\"\",\"productUnit_key\":\"Box\",\"productUnitRate\":12,\"productDiscountPercentage_key\":5,\"productTaxPercentage_key\":9,\"Term\":\"cash\"},"
                + "{\"productID_key\":101,\"productPrice_key\":45,\"productCount_key\":3,\"productDescription_key\":\"\",\"productUnit_key\":\"Kg\",\"productUnitRate\":1}]}";
        }

        /// <summary>
        /// Wraps already built invoice texts in the FactorMaster array that the insert routes read;
        /// with no arguments it yields an empty array.
        /// </summary>
        private static string Invoices(params string[] invoices)
        {
            return "{\"FactorMaster\":[" + string.Join(",", invoices) + "]}";
        }

        /// <summary>
        /// Seeds with showAllCustomers false and then deletes every invoice row, details before
        /// headers. This keeps the seeded invoices out of the counts and list positions the tests
        /// check, so counts start at zero.
        /// </summary>
        private static TestServer Server()
        {
            var server = new TestServer();
            Data.Seed(server, false);
            server.Sql("DELETE FROM TBL_InvoiceDetails; DELETE FROM TBL_Invoices;");
            return server;
        }

        /// <summary>
        /// Posts as the given user with password android and the JSON in jsondata. The answer must
        /// parse as a JSON array, so a route that answers with anything else fails the test here.
        /// </summary>
        private static JArray Post(TestServer server, string route, string json, string user = Data.Rep7)
        {
            return JArray.Parse(server.Post(route, "user", user, "pass", "android", "jsondata", json));
        }

        /// <summary>
        /// Same form as Post but without jsondata, for the list routes, always as Data.Rep7.
        /// </summary>
        private static JArray List(TestServer server, string route)
        {
            return JArray.Parse(server.Post(route, "user", Data.Rep7, "pass", "android"));
        }

        /// <summary>
        /// Two valid invoices are answered in posted order, and /listinvoices shows them as Type 1
        /// with serial numbers equal to the Main_orderID_key values the insert returned.
        /// </summary>
        [Fact]
        public void InsertFactor_StoresSalesInvoices_ThatTheListsShow()
        {
            using (var server = Server())
            {
                // ErrorOnException is static, so it is cleared first; the later check then sees
                // only the message this request leaves.
                PublicFeilds.ErrorOnException = "";
                JArray answer = Post(server, "/insertfactor", Invoices(Invoice(501, 10, "2024-04-29T10:15:00", 1735), Invoice(502, 11, "2024-04-29T10:20:00", 1735)));
                Assert.Equal(new[] { 501, 502 }, answer.Select(a => (int)a["Internal_orderID_key"]));
                // After a finished run the route leaves this fixed message in ErrorOnException,
                // compared exactly, trailing space included.
                Assert.Equal("پایان فرآیند ثبت صورتحساب. ", PublicFeilds.ErrorOnException);
                JArray invoices = List(server, "/listinvoices");
                Assert.Equal(answer.Select(a => (string)a["Main_orderID_key"]), invoices.Select(i => (string)i["InvoiceSerialNo"]));
                Assert.All(invoices, i => Assert.Equal(1, (int)i["Type"]));
                // The first header keeps the posted TotalFee of 1735.
                Assert.Equal(1735m, (decimal)invoices[0]["TotalAmount"]);
                JArray rows = List(server, "/listinvoicedetails");
                // Two invoices of two rows each give four detail rows.
                Assert.Equal(4, rows.Count);
                // Fee comes back as text with four decimals, and the posted discount of 5 is
                // stored as the fraction 0.05.
                Assert.Equal("800.0000", (string)rows[0]["Fee"]);
                Assert.Equal(0.05m, Math.Round((decimal)rows[0]["DiscountPercent"], 4));
                // RowNo numbers rows within an invoice, so the second row of the first invoice has
                // RowNo 2.
                Assert.Equal("2", (string)rows[1]["RowNo"]);
                // VisitorPercent is read straight from the table; 2.5 is what these seeds give the
                // first row.
                Assert.Equal(2.5, (double)server.Sql("SELECT VisitorPercent FROM TBL_InvoiceDetails WHERE RowNo = 1 LIMIT 1"));
            }
        }

        /// <summary>
        /// /insertfactorbg reads the same JSON, but its invoices are listed with Type 3 instead of
        /// 1.
        /// </summary>
        [Fact]
        public void InsertFactorBg_StoresReturnInvoices()
        {
            using (var server = Server())
            {
                JArray answer = Post(server, "/insertfactorbg", Invoices(Invoice(601, 10, "2024-05-01T08:00:00", 1735), Invoice(602, 10, "2024-05-01T08:05:00", 1735)));
                Assert.Equal(new[] { 601, 602 }, answer.Select(a => (int)a["Internal_orderID_key"]));
                Assert.Equal(new[] { 3, 3 }, List(server, "/listinvoices").Select(i => (int)i["Type"]));
            }
        }

        /// <summary>
        /// Invoices in one batch are kept or rolled back one by one, so a bad invoice does not take
        /// the good ones with it. A resent invoice is answered with its first id and adds no rows.
        /// </summary>
        [Fact]
        public void Invoices_WithWrongTotalsOrRefusedRowsAreRolledBack_AndResentOnesAreStoredOnce()
        {
            using (var server = Server())
            {
                string good = Invoice(701, 10, "2024-05-02T09:00:00", 1735);
                // 702 claims 99999 against rows that sum to 1735, so only 701 is answered and only
                // its header and two rows remain.
                JArray answer = Post(server, "/insertfactor", Invoices(good, Invoice(702, 10, "2024-05-02T09:30:00", 99999)));
                Assert.Equal(701, (int)answer.Single()["Internal_orderID_key"]);
                Assert.Equal(1L, server.Sql("SELECT COUNT(*) FROM TBL_Invoices"));
                Assert.Equal(2L, server.Sql("SELECT COUNT(*) FROM TBL_InvoiceDetails"));
                // Resending 701 unchanged answers the Main_orderID_key already given and adds no
                // detail rows.
                JArray again = Post(server, "/insertfactor", Invoices(good));
                Assert.Equal((int)answer[0]["Main_orderID_key"], (int)again.Single()["Main_orderID_key"]);
                Assert.Single(List(server, "/listinvoices"));
                Assert.Equal(2L, server.Sql("SELECT COUNT(*) FROM TBL_InvoiceDetails"));
                // An empty jsondata body stores nothing and is answered with an empty array rather
                // than an error.
                Assert.Empty(Post(server, "/insertfactor", ""));
                Assert.Single(List(server, "/listinvoices"));
                // 704 reuses 701's ExtDateTime but carries a wrong total; it is refused and the
                // list keeps its single invoice.
                Assert.Empty(Post(server, "/insertfactor", Invoices(Invoice(704, 10, "2024-05-02T09:00:00", 99999))));
                Assert.Single(List(server, "/listinvoices"));
                // 705 is refused for its total, while 706, whose ExtDateTime has milliseconds, is
                // stored; the answer lists only 706.
                Assert.Equal(706, (int)Post(server, "/insertfactor", Invoices(Invoice(705, 10, "2024-05-02T09:40:00", 99999), Invoice(706, 10, "2024-05-02T09:45:00.001", 1735))).Single()["Internal_orderID_key"]);
                // 708's description is replaced by JSON null. This batch is answered with an empty
                // array, yet afterwards the list holds three invoices.
                Assert.Empty(Post(server, "/insertfactor", Invoices(Invoice(707, 10, "2024-05-02T09:50:00", 1735), Invoice(708, 10, "2024-05-02T09:55:00", 1735).Replace("\"order 708\"", "null"))));
                Assert.Equal(3, List(server, "/listinvoices").Count);
                // With the detail procedure dropped, invoice 703 cannot store its rows. It is
                // answered with nothing and the header count stays at three.
                server.Sql("DROP PROCEDURE STP_D_NewInvoiceDetail");
                Assert.Empty(Post(server, "/insertfactor", Invoices(Invoice(703, 10, "2024-05-02T10:00:00", 1735))));
                Assert.Equal(3L, server.Sql("SELECT COUNT(*) FROM TBL_Invoices"));
                // By the end TBL_Logs holds exactly four rows with LogType 1.
                Assert.Equal(4L, server.Sql("SELECT COUNT(*) FROM TBL_Logs WHERE LogType = @type", "@type", 1));
            }
        }

        /// <summary>
        /// A user string with an unknown licence code gets an empty answer and leaves TBL_Invoices
        /// empty.
        /// </summary>
        [Fact]
        public void UnknownLicenceCode_StoresNothing()
        {
            using (var server = Server())
            {
                Assert.Empty(Post(server, "/insertfactor", Invoices(Invoice(801, 10, "2024-05-03T09:00:00", 1735)), "android011234999999"));
                Assert.Equal(0L, server.Sql("SELECT COUNT(*) FROM TBL_Invoices"));
            }
        }

        /// <summary>
        /// Builds one voucher row. extra is appended inside the object, so it must begin with a
        /// comma, as the callers' bank and cheque fields do. UserRowNo is always 1 and Comment
        /// always row.
        /// </summary>
        private static string DocRow(int account, decimal amountIn, decimal amountOut, int second, string extra = "")
        {
            return "{\"Fk_AccountSyscode\":" + account + ",\"AmmountIN\":" + amountIn + ",\"AmmountOUT\":" + amountOut + ",\"UserRowNo\":1,\"SndFk_AccountSyscode\":" + second + ",\"Comment\":\"row\"" + extra + "}";
        }

        /// <summary>
        /// Two vouchers each move an amount between a customer and a second account. The bank row
        /// carries a BankNumber and the cheque row the cheque fields.
        /// </summary>
        [Fact]
        public void InsertDoc_StoresVouchersWithBankNumbersAndCheques()
        {
            using (var server = Server())
            {
                // Account 3, under parent 9, is created so the second voucher's cheque row has an
                // account to post to.
                server.Insert("TBL_AccountsL1", new { AccountSysCode = 3, FK_AccountSysCode0 = 9, Title = "Cheques received", CreditLimit = 0m });
                string doc = "{\"DocMaster\":[{\"DocInternalId\":71,\"DocDate\":\"1403/02/11\",\"Comment\":\"receipt\",\"SysDate\":\"2024-04-30T09:00:00\",\"DocDetails\":["
                    + DocRow(10, 0, 300, 2) + "," + DocRow(2, 300, 0, 10, ",\"BankNumber\":123456") + "]},"
                    + "{\"DocInternalId\":72,\"DocDate\":\"1403/02/12\",\"Comment\":\"cheque\",\"SysDate\":\"2024-05-01T09:00:00\",\"DocDetails\":["
                    + DocRow(11, 0, 500, 3) + "," + DocRow(3, 500, 0, 11, ",\"CheckSerialNo\":\"CH-9\",\"CheckDate\":\"1403/03/01\",\"BankName\":\"Tejarat\",\"CheckComment\":\"due\",\"AccNo\":\"77\",\"CustomCheckNo\":5") + "]}]}";
                JArray answer = Post(server, "/insertdoc", doc);
                // The answer pairs each DocInternalId with a MainDocID, and both MainDocID values
                // exist in TBL_Vouchers.
                Assert.Equal(new[] { 71, 72 }, answer.Select(a => (int)a["InternalID"]));
                Assert.Equal(2L, server.Sql("SELECT COUNT(*) FROM TBL_Vouchers WHERE SysCode IN (@a, @b)", "@a", (int)answer[0]["MainDocID"], "@b", (int)answer[1]["MainDocID"]));
                JArray details = List(server, "/customersdets");
                // The seeded row for customer 10 comes first, then the new rows for customers 10
                // and 11. details[1] is therefore the 300 paid out by customer 10 in the first
                // voucher.
                Assert.Equal(new[] { 10, 10, 11 }, details.Select(d => (int)d["Fk_AccountSyscode"]));
                Assert.Equal(300m, (decimal)details[1]["AmmountOUT"]);
                Assert.Equal("1403/02/11", (string)details[1]["DocDate"]);
                // The BankNumber sent on the second row lands in TBL_BnkDets.
                Assert.Equal(123456m, Convert.ToDecimal(server.Sql("SELECT Number FROM TBL_BnkDets")));
                // The cheque fields become one received cheque whose amount is the row's 500
                // AmmountIN, shown as text with four decimals.
                JToken cheque = List(server, "/listchequeget").Single();
                Assert.Equal("CH-9", (string)cheque["SerialNo"]);
                Assert.Equal("500.0000", (string)cheque["AmmountIN"]);
                // Belongto comes back as this fixed text in its GetUnicodeString form.
                Assert.Equal(PublicMethods.GetUnicodeString("کتاب"), (string)cheque["Belongto"]);
            }
        }

        /// <summary>
        /// Builds one customer; the negative id is the phone-side id echoed as
        /// Internal_CustomerID_key. Signature is base64, and AAEC stands for the bytes 0, 1, 2 that
        /// the signature check later expects.
        /// </summary>
        private static string NewCustomer(int id, string title, string tel)
        {
            return "{\"CustomerID\":" + id + ",\"Title\":\"" + title + "\",\"GroupId\":1,\"Comment\":\"new\",\"CreditLimit\":5000,\"WayId\":1,\"ZoneId\":2,\"Address\":\"Road " + id
                + "\",\"Latitude\":35.5,\"Longitude\":51.25,\"Tel\":\"" + tel + "\",\"Mobile\":\"0935\",\"Fax\":\"\",\"Email\":\"a@b.c\",\"Signature\":\"AAEC\",\"image\":\"\"}";
        }

        /// <summary>
        /// Seeds its own server with showAllCustomers true and keeps the seeded invoices, since it
        /// reads only customers.
        /// </summary>
        [Fact]
        public void InsertCustomer_StoresNewCustomers_ThatTheCustomerListShows()
        {
            using (var server = new TestServer())
            {
                Data.Seed(server, true);
                // The kiosk has both Tel and Mobile set to JSON null and is still accepted, as the
                // three returned ids show.
                string kiosk = NewCustomer(-3, "Kiosk", "").Replace("\"Tel\":\"\"", "\"Tel\":null").Replace("\"0935\"", "null");
                JArray answer = Post(server, "/insertcustomer", "{\"NewCustomerItems\":[" + NewCustomer(-1, "New Shop", "021-1") + "," + NewCustomer(-2, "Bakery", "") + "," + kiosk + "]}");
                Assert.Equal(new[] { -1, -2, -3 }, answer.Select(a => (int)a["Internal_CustomerID_key"]));
                // Main_CustomerID_key is the accountsyscode under which the customer list shows
                // the new customer.
                JToken shop = List(server, "/customerslist").Single(c => (int)c["accountsyscode"] == (int)answer[0]["Main_CustomerID_key"]);
                Assert.Equal(PublicMethods.GetUnicodeString("New Shop"), (string)shop["accountname"]);
                Assert.Equal("021-1", (string)shop["custel"]);
                Assert.Equal("0935", (string)shop["cusmobile"]);
                Assert.Equal(51.25, (double)shop["cuslong"]);
                // visitroutid carries the posted ZoneId 2 and saghfeetebar the CreditLimit 5000.
                Assert.Equal(2, (int)shop["visitroutid"]);
                Assert.Equal(5000, (int)shop["saghfeetebar"]);
                Assert.Equal(new byte[] { 0, 1, 2 }, (byte[])server.Sql("SELECT SignatureImage FROM TBL_PersonAccounts WHERE FK_AccountSysCode = @c", "@c", (int)answer[0]["Main_CustomerID_key"]));
            }
        }

        /// <summary>
        /// Dropping STP_D_NewCustomer makes the route store customers its other way. The same input
        /// must still be stored and assigned to visitor 7.
        /// </summary>
        [Fact]
        public void InsertCustomer_TakesTheOtherPath_WhenTheNewCustomerProcedureFails()
        {
            using (var server = Server())
            {
                server.Sql("DROP PROCEDURE STP_D_NewCustomer");
                JArray answer = Post(server, "/insertcustomer", "{\"NewCustomerItems\":[" + NewCustomer(-5, "Grocer", "021-9") + "," + NewCustomer(-6, "Butcher", "") + "]}");
                Assert.Equal(new[] { -5, -6 }, answer.Select(a => (int)a["Internal_CustomerID_key"]));
                JArray customers = List(server, "/customerslist");
                JToken grocer = customers.Single(c => (int)c["accountsyscode"] == (int)answer[0]["Main_CustomerID_key"]);
                Assert.Equal(7, (int)grocer["visitorid"]);
                Assert.Equal("021-9", (string)grocer["custel"]);
                Assert.Equal(PublicMethods.GetUnicodeString("Road -5"), (string)grocer["cusaddress"]);
                Assert.Contains(customers, c => (int)c["accountsyscode"] == (int)answer[1]["Main_CustomerID_key"]);
                // On this path too, resending -5 returns the same Main_CustomerID_key instead of a
                // second account.
                JArray again = Post(server, "/insertcustomer", "{\"NewCustomerItems\":[" + NewCustomer(-5, "Grocer", "021-9") + "]}");
                Assert.Equal((int)answer[0]["Main_CustomerID_key"], (int)again.Single()["Main_CustomerID_key"]);
                // On this path a customer whose Signature is null is not answered, while one with
                // a null Tel is, so only -8 comes back.
                string unsigned = NewCustomer(-7, "Tailor", "021-7").Replace("\"AAEC\"", "null");
                string noPhone = NewCustomer(-8, "Cobbler", "").Replace("\"Tel\":\"\"", "\"Tel\":null");
                JArray more = Post(server, "/insertcustomer", "{\"NewCustomerItems\":[" + unsigned + "," + noPhone + "]}");
                Assert.Equal(-8, (int)more.Single()["Internal_CustomerID_key"]);
            }
        }

        /// <summary>
        /// visit_type arrives as text. The second one, padded with spaces, is stored as VisitType 2
        /// with VID 7.
        /// </summary>
        [Fact]
        public void InsertVisits_StoresVisits_AndAResentVisitKeepsItsFirstId()
        {
            using (var server = Server())
            {
                string first = "{\"visit_id\":1,\"customer_code\":10,\"visit_date\":\"1403/02/12\",\"visit_description\":\"closed\",\"visit_type\":\"1\"}";
                string second = "{\"visit_id\":2,\"customer_code\":11,\"visit_date\":\"1403/02/12\",\"visit_description\":\"no money\",\"visit_type\":\" 2 \"}";
                JArray answer = Post(server, "/insertvisits", "{\"VisitMaster\":[" + first + "," + second + "]}");
                Assert.Equal(new[] { 1, 2 }, answer.Select(a => (int)a["Internal_VisitID_key"]));
                Assert.Equal("no money", server.Sql("SELECT Description FROM TBL_D_VisitStatus WHERE Idx = @i AND VID = 7 AND VisitType = 2", "@i", (int)answer[1]["Main_VisitID_key"]));
                // Resending visit 1 answers its first Main_VisitID_key and leaves two rows.
                JArray again = Post(server, "/insertvisits", "{\"VisitMaster\":[" + first + "]}");
                Assert.Equal((int)answer[0]["Main_VisitID_key"], (int)again.Single()["Main_VisitID_key"]);
                Assert.Equal(2L, server.Sql("SELECT COUNT(*) FROM TBL_D_VisitStatus"));
                // A visit with no visit_description is stored too, and resending it also keeps its
                // id, bringing the table to three rows.
                string silent = "{\"visit_id\":3,\"customer_code\":10,\"visit_date\":\"1403/02/13\",\"visit_type\":\"1\"}";
                int id = (int)Post(server, "/insertvisits", "{\"VisitMaster\":[" + silent + "]}").Single()["Main_VisitID_key"];
                Assert.Equal(id, (int)Post(server, "/insertvisits", "{\"VisitMaster\":[" + silent + "]}").Single()["Main_VisitID_key"]);
                Assert.Equal(3L, server.Sql("SELECT COUNT(*) FROM TBL_D_VisitStatus"));
            }
        }

        /// <summary>
        /// Three points are sent, the second with an empty Speed and the third with 0. The route
        /// answers by echoing the posted text exactly.
        /// </summary>
        [Fact]
        public void SaveGps_StoresThePoints_ThatGpsPointsShows()
        {
            using (var server = Server())
            {
                string points = "[{\"Lat\":\"35.71\",\"Long\":\"51.41\",\"Date\":\"2024-05-01 08:00\",\"Speed\":\"12.5\"},{\"Lat\":\"35.72\",\"Long\":\"51.42\",\"Date\":\"2024-05-01 08:01\",\"Speed\":\"\"},"
                    + "{\"Lat\":\"35.73\",\"Long\":\"51.43\",\"Date\":\"2024-05-01 08:02\",\"Speed\":\"0\"}]";
                Assert.Equal(points, server.Post("/savegps", "user", Data.Rep7, "pass", "android", "VID", "7", "jsondata", points));
                JArray listed = List(server, "/GpsPoints");
                Assert.Equal(new[] { "35.71", "35.72", "35.73" }, listed.Select(p => (string)p["Lat"]));
                // An empty Speed is listed back as an empty string, not as 0.
                Assert.Equal("", (string)listed[1]["Speed"]);
                Assert.Equal("51.42", (string)listed[1]["Long"]);
                Assert.Equal("12.5", (string)listed[0]["Speed"]);
                // An unknown licence code, and a request without VID, are both answered with nok.
                Assert.Equal("nok", server.Post("/savegps", "user", "android011234999999", "pass", "android", "VID", "7", "jsondata", points));
                Assert.Equal("nok", server.Post("/savegps", "user", Data.Rep7, "pass", "android", "jsondata", points));
            }
        }

        /// <summary>
        /// Every upload route posted without jsondata must answer 500 rather than leave the request
        /// hanging. Send returns the raw response so its status can be read.
        /// </summary>
        [Fact]
        public void APostWithoutJsondata_IsAnsweredWith500_AndNotLeftOpen()
        {
            using (var server = Server())
            {
                foreach (string route in new[] { "/insertfactor", "/insertfactorbg", "/insertdoc", "/insertcustomer", "/insertvisits", "/savegps" })
                    Assert.Equal(HttpStatusCode.InternalServerError, server.Send(route, "user=" + Data.Rep7 + "&pass=android&VID=7").StatusCode);
            }
        }

        /// <summary>
        /// A fresh GUID makes the logged text unique, so EndsWith shows that this very request
        /// appended to InsertDoc.txt in the working directory. The route needs no user or password
        /// and answers with an empty body.
        /// </summary>
        [Fact]
        public void InsertAndroidLog_AppendsThePostedDataToItsFile()
        {
            using (var server = new TestServer())
            {
                string log = "{\"crash\":\"" + Guid.NewGuid() + "\"}";
                Assert.Equal("", server.Post("/insertandroidlog", "jsondata", log));
                Assert.EndsWith(log, File.ReadAllText("InsertDoc.txt"));
            }
        }
    }
}
