/*
 * Checks the phone's read-only list routes end to end. Most tests go through List, which builds
 * and seeds a fresh TestServer per call, posts only user and password, and parses the JSON array
 * answer. Tests that need extra rows or a dropped procedure build their own server and add rows
 * with Insert or Sql. Expected texts go through U because the routes return text fields in the
 * GetUnicodeString form. The last tests cover failing requests, odd form bodies and connection
 * reuse rather than data.
 */
using System.Linq;
using System.Net;
using Bazaryab_Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BazaryabServer.Tests
{
    /// <summary>The phone's list routes, through the listener and the SQL Server stand-in.</summary>
    public class ListRoutesTests
    {
        /// <summary>
        /// Converts expected text to the form the routes use for text fields, so plain literals can
        /// be compared with their answers.
        /// </summary>
        private static string U(string text)
        {
            return PublicMethods.GetUnicodeString(text);
        }

        /// <summary>
        /// Every call gets its own seeded server, disposed once the answer is read, so all tests
        /// using it start from the same seed. showAllCustomers is passed on to Data.Seed, and user
        /// defaults to Data.Rep7.
        /// </summary>
        private static JArray List(string route, bool showAllCustomers = true, string user = Data.Rep7)
        {
            using (var server = new TestServer())
            {
                Data.Seed(server, showAllCustomers);
                return JArray.Parse(server.Post(route, "user", user, "pass", "android"));
            }
        }

        /// <summary>
        /// Accounts 1 and 2 are plain accounts and 10 and 11 the visitor's customers; customer 12
        /// does not appear here.
        /// </summary>
        [Fact]
        public void AccountsList_GivesPlainAccountsAndTheVisitorsCustomers()
        {
            JArray accounts = List("/AccountsList");
            Assert.Equal(new[] { 1, 2, 10, 11 }, accounts.Select(a => (int)a["AccountSysCode"]));
            // Account 2's fields: parent 4, credit limit 1500.25 and BedehkarOnly true.
            Assert.Equal(4, (int)accounts[1]["FK_AccountSysCode0"]);
            Assert.Equal(U("Melli Bank"), (string)accounts[1]["Title"]);
            Assert.Equal(1500.25m, (decimal)accounts[1]["CreditLimit"]);
            Assert.True((bool)accounts[1]["BedehkarOnly"]);
        }

        /// <summary>
        /// Only voucher rows 1 and 3 belong to customers. Row 1 is 250 paid out by customer 10
        /// against account 2, and its Title is the customer's name.
        /// </summary>
        [Fact]
        public void CustomersDets_GivesTheVoucherRowsOfCustomers()
        {
            JArray rows = List("/customersdets");
            Assert.Equal(new[] { 1, 3 }, rows.Select(r => (int)r["Syscode"]));
            Assert.Equal(10, (int)rows[0]["Fk_AccountSyscode"]);
            Assert.Equal(250m, (decimal)rows[0]["AmmountOUT"]);
            Assert.Equal(2, (int)rows[0]["SndFk_AccountSyscode"]);
            Assert.Equal(U("Ali \"Shop\""), (string)rows[0]["Title"]);
            Assert.Equal("1403/01/05", (string)rows[0]["DocDate"]);
            Assert.Equal(40.5m, (decimal)rows[1]["AmmountIN"]);
            // Row 3's comment comes back as an empty string.
            Assert.Equal("", (string)rows[1]["Comment"]);
        }

        /// <summary>
        /// Customer 12 shows up because List seeds with showAllCustomers true; it belongs to
        /// visitor 8.
        /// </summary>
        [Fact]
        public void CustomersList_GivesEachCustomerWithContactPlaceAndBalance()
        {
            JArray customers = List("/customerslist");
            Assert.Equal(new[] { 10, 11, 12 }, customers.Select(c => (int)c["accountsyscode"]));
            JToken ali = customers[0];
            Assert.Equal(U("Ali \"Shop\""), (string)ali["accountname"]);
            Assert.Equal(U("Shops"), (string)ali["customergroupname"]);
            Assert.Equal(35.7, (double)ali["cuslat"]);
            Assert.Equal(51.4, (double)ali["cuslong"]);
            // mandehesab is -250, while /customersdets shows this customer's row paying out 250.
            Assert.Equal(-250m, (decimal)ali["mandehesab"]);
            Assert.Equal(10000, (int)ali["saghfeetebar"]);
            Assert.Equal(U("Street 10"), (string)ali["cusaddress"]);
            Assert.Equal("021-555", (string)ali["custel"]);
            Assert.Equal("0912", (string)ali["cusmobile"]);
            Assert.Equal("", (string)ali["cusfax"]);
            // Customer 11 is flagged blacklist, and customer 12 carries visitor 8.
            Assert.True((bool)customers[1]["blacklist"]);
            Assert.Equal(8, (int)customers[2]["visitorid"]);
        }

        /// <summary>
        /// With showAllCustomers false, other visitors' customers drop out. Zone 2 and invoice 2
        /// drop out as well, leaving zone 1 and invoice 1.
        /// </summary>
        [Fact]
        public void ShowAllCustomersOff_KeepsOtherVisitorsCustomersOut()
        {
            Assert.Equal(new[] { 10, 11 }, List("/customerslist", false).Select(c => (int)c["accountsyscode"]));
            Assert.Equal(new[] { 1 }, List("/zonelist", false).Select(z => (int)z["syscode"]));
            Assert.Equal(new[] { "1" }, List("/listinvoices", false).Select(i => (string)i["InvoiceSerialNo"]));
        }

        /// <summary>
        /// An unknown licence code gets an empty array rather than an error.
        /// </summary>
        [Fact]
        public void UnknownLicenceCode_GetsAnEmptyList()
        {
            Assert.Empty(List("/customerslist", true, "android011234999999"));
        }

        /// <summary>
        /// Each of the four group levels has its own table and route. GroupIDs 1 to 4 and 11 to 14
        /// keep the levels apart. The second group of every level has a non-Latin name, to check
        /// that it survives the text conversion.
        /// </summary>
        [Fact]
        public void ProductsGroups_GiveTheirOwnGroups()
        {
            using (var server = new TestServer())
            {
                // Only the visitor is set up here, not Data.Seed, so the group tables hold just
                // the rows inserted below.
                server.Visitor("011234000007");
                for (int level = 1; level <= 4; level++)
                {
                    server.Insert("TBL_GoodsGroup" + level, new { GroupID = level, GroupName = "G" + level });
                    server.Insert("TBL_GoodsGroup" + level, new { GroupID = 10 + level, GroupName = "چای" });
                }
                for (int level = 1; level <= 4; level++)
                {
                    JArray groups = JArray.Parse(server.Post("/productsgroup" + level, "user", Data.Rep7, "pass", "android"));
                    Assert.Equal(new[] { level, 10 + level }, groups.Select(g => (int)g["groupidsyscode"]));
                    Assert.Equal(U("G" + level), (string)groups[0]["groupname"]);
                    Assert.Equal(U("چای"), (string)groups[1]["groupname"]);
                }
            }
        }

        /// <summary>
        /// Tea shows price 800, consumer price 900, second sales unit Pack with 12 per pack, tax 9
        /// and barcode 626. Its stock is the text 12.5, while product 101 has no stock, so
        /// mojoodiekala is null.
        /// </summary>
        [Fact]
        public void ProductsList_GivesPricesUnitsStockAndGroups()
        {
            JArray goods = List("/productslist");
            Assert.Equal(new[] { 100, 101 }, goods.Select(g => (int)g["accountsyscode"]));
            JToken tea = goods[0];
            Assert.Equal(U("Tea"), (string)tea["accountname"]);
            Assert.Equal(800f, (float)tea["gheymat1"]);
            Assert.Equal(900f, (float)tea["gheymatmasraf"]);
            Assert.Equal(U("Pack"), (string)tea["vahedeforoush2"]);
            Assert.Equal(12, (int)tea["tedaddarbaste"]);
            Assert.Equal("12.5", (string)tea["mojoodiekala"]);
            Assert.Equal(9f, (float)tea["taxPer"]);
            Assert.Equal("626", (string)tea["barcode"]);
            Assert.Null((string)goods[1]["mojoodiekala"]);
            // When STP_D_ProductList is missing, this route answers an empty array rather than a
            // 500.
            using (var server = new TestServer())
            {
                server.Visitor("011234000007");
                server.Sql("DROP PROCEDURE STP_D_ProductList");
                Assert.Equal("[]", server.Post("/productslist", "user", Data.Rep7, "pass", "android"));
            }
        }

        /// <summary>
        /// Points are inserted straight into Tbl_D_Data_Details for BID 7 with Status 1.
        /// </summary>
        [Fact]
        public void GpsPoints_GivesTheStoredPoints()
        {
            using (var server = new TestServer())
            {
                server.Visitor("011234000007");
                server.Insert("Tbl_D_Data_Details", new { BID = 7, Latitude = "35.1", Longitude = "51.2", Speed = 12.5f, UTCDateTime = new System.DateTime(2024, 5, 1, 8, 30, 0), Status = 1 });
                server.Insert("Tbl_D_Data_Details", new { BID = 7, Latitude = "35.2", Longitude = "51.3", Speed = 0f, UTCDateTime = new System.DateTime(2024, 5, 1, 8, 31, 0), Status = 1 });
                JArray points = JArray.Parse(server.Post("/GpsPoints", "user", Data.Rep7, "pass", "android"));
                Assert.Equal(new[] { "35.1", "35.2" }, points.Select(p => (string)p["Lat"]));
                Assert.Equal("51.3", (string)points[1]["Long"]);
                Assert.Equal("12.5", (string)points[0]["Speed"]);
                // Date is the stored UTCDateTime turned into text by DateTime.ToString in the
                // current culture, so the expected value is built the same way.
                Assert.Equal(new System.DateTime(2024, 5, 1, 8, 30, 0).ToString(), (string)points[0]["Date"]);
            }
        }

        /// <summary>
        /// Route 2 has a null activity, which is listed as 0.
        /// </summary>
        [Fact]
        public void VisitRoutList_AnswersTheAppLogin_AndNokToOthers()
        {
            using (var server = new TestServer())
            {
                server.Insert("mob_tbl_visitroute", new { syscode = 1, visitroutname = "Monday", activity = "1", description = "d" });
                server.Insert("mob_tbl_visitroute", new { syscode = 2, visitroutname = "Friday", activity = (string)null, description = "" });
                // Only the bare android user gets the route list; a visitor's user string is
                // answered with nok.
                JArray routes = JArray.Parse(server.Post("/visitroutlist", "user", "android", "pass", "android"));
                Assert.Equal(new[] { 1, 2 }, routes.Select(r => (int)r["syscode"]));
                Assert.Equal(U("Monday"), (string)routes[0]["visitroutname"]);
                Assert.Equal("0", (string)routes[1]["activity"]);
                Assert.Equal("nok", server.Post("/visitroutlist", "user", Data.Rep7, "pass", "android"));
            }
        }

        /// <summary>
        /// Ways and zones come back in seed order, with their names converted.
        /// </summary>
        [Fact]
        public void WayListAndZoneList_GiveTheirNames()
        {
            Assert.Equal(new[] { U("Ring"), U("Coast") }, List("/waylist").Select(w => (string)w["wayname"]));
            Assert.Equal(new[] { U("North"), U("South") }, List("/zonelist").Select(z => (string)z["zonename"]));
        }

        /// <summary>
        /// The single bank shows its account number, Remain 250 as text, and the date of its last
        /// voucher row.
        /// </summary>
        [Fact]
        public void ListBanks_GivesEachBankWithBalanceAndLastDate()
        {
            JArray banks = List("/listbanks");
            Assert.Single(banks);
            Assert.Equal("0101-22", (string)banks[0]["AccountNo"]);
            Assert.Equal("250", (string)banks[0]["Remain"]);
            Assert.Equal("1403/01/05", (string)banks[0]["LastDate"]);
            Assert.Equal(U("Melli Bank"), (string)banks[0]["Title"]);
        }

        /// <summary>
        /// Cheques point at voucher rows through Fk_DocDetailSysCode. Amount and DocDate are taken
        /// from that row, and Belongto, a customer account code, is shown as the customer's name.
        /// </summary>
        [Fact]
        public void ListCheques_GiveReceivedAndGivenCheques()
        {
            using (var server = new TestServer())
            {
                Data.Seed(server, true);
                server.Insert("TBL_ChequeGet", new { Fk_DocDetailSysCode = 2, SerialNo = "S-1", BankName = "Melli", CheckDate = "1403/02/01", Belongto = 10, Comment = "first", Status = "new" });
                server.Insert("TBL_ChequeGet", new { Fk_DocDetailSysCode = 3, SerialNo = "S-2", BankName = "Saderat", CheckDate = "1403/02/02", Belongto = 11, Comment = "", Status = "" });
                server.Insert("TBL_ChequeGive", new { Fk_DocDetailSysCode = 1, SerialNo = "G-1", BankName = "Melli", CheckDate = "1403/03/01", Belongto = 10, Comment = "rent", Status = "paid" });
                JArray got = JArray.Parse(server.Post("/listchequeget", "user", Data.Rep7, "pass", "android"));
                Assert.Equal(new[] { "S-1", "S-2" }, got.Select(c => (string)c["SerialNo"]));
                // Detail 2's AmmountIN of 250 is shown with four decimals.
                Assert.Equal("250.0000", (string)got[0]["AmmountIN"]);
                Assert.Equal(U("Ali \"Shop\""), (string)got[0]["Belongto"]);
                Assert.Equal(U("Melli"), (string)got[0]["BankName"]);
                Assert.Equal("1403/01/05", (string)got[0]["DocDate"]);
                JArray given = JArray.Parse(server.Post("/listchequegive", "user", Data.Rep7, "pass", "android"));
                Assert.Equal("G-1", (string)given.Single()["SerialNo"]);
                // The given cheque reads AmmountOUT from voucher row 1.
                Assert.Equal("250.0000", (string)given[0]["AmmountOUT"]);
                Assert.Equal(U("paid"), (string)given[0]["Status"]);
            }
        }

        /// <summary>
        /// Invoice 1 totals 1735; invoice 2 has Type 3 and Amani true.
        /// </summary>
        [Fact]
        public void ListInvoices_GivesHeadersWithTheirTotals()
        {
            JArray invoices = List("/listinvoices");
            Assert.Equal(new[] { "1", "2" }, invoices.Select(i => (string)i["InvoiceSerialNo"]));
            Assert.Equal(U("Ali"), (string)invoices[0]["CustomerName"]);
            Assert.Equal(1735m, (decimal)invoices[0]["TotalAmount"]);
            Assert.Equal(3, (int)invoices[1]["Type"]);
            Assert.True((bool)invoices[1]["Amani"]);
            Assert.Equal("1403/01/07", (string)invoices[1]["InvoiceDate"]);
        }

        /// <summary>
        /// TotalFee is price × count, 800 × 2 = 1600, as text. Percentages come back as fractions:
        /// 5 as 0.05 and 9 as 0.09.
        /// </summary>
        [Fact]
        public void ListInvoiceDetails_GivesTheRowsWithGoodsAndTotals()
        {
            JArray rows = List("/listinvoicedetails", false);
            Assert.Equal(new[] { "100", "101" }, rows.Select(r => (string)r["GoodSysCode"]));
            Assert.Equal(U("Tea"), (string)rows[0]["Title"]);
            Assert.Equal("1600", (string)rows[0]["TotalFee"]);
            Assert.Equal(0.05m, (decimal)rows[0]["DiscountPercent"]);
            Assert.Equal(0.09m, (decimal)rows[0]["TaxPer"]);
            Assert.Equal("2", (string)rows[1]["RowNo"]);
            Assert.Equal(1, (int)rows[1]["FK_InvoiceSysCode"]);
        }

        /// <summary>
        /// Stored designs are returned as they are. When STP_D_ListInvoiceHtmls is missing, the
        /// route answers one built-in design with Id 1, built from AppVar's default header and
        /// detail.
        /// </summary>
        [Fact]
        public void InvoicePrintHtmls_GivesTheStoredDesigns_OrTheBuiltInOneWhenTheQueryFails()
        {
            using (var server = new TestServer())
            {
                server.Visitor("011234000007");
                server.Insert("TBL_InvoiceHtmls", new { Id = 4, DesignName = "A5", HeaderHtml = "<h1>%LINES%</h1>", DetailHtml = "<tr/>" });
                server.Insert("TBL_InvoiceHtmls", new { Id = 6, DesignName = "A4", HeaderHtml = "<h2/>", DetailHtml = "" });
                JArray designs = JArray.Parse(server.Post("/InvoicePrintHtmls", "user", Data.Rep7, "pass", "android"));
                Assert.Equal(new[] { 4, 6 }, designs.Select(d => (int)d["Id"]));
                Assert.Equal(U("<h1>%LINES%</h1>"), (string)designs[0]["HeaderHtml"]);
                server.Sql("DROP PROCEDURE STP_D_ListInvoiceHtmls");
                JToken builtIn = JArray.Parse(server.Post("/InvoicePrintHtmls", "user", Data.Rep7, "pass", "android")).Single();
                Assert.Equal(1, (int)builtIn["Id"]);
                Assert.Equal(U(AppVar.DefaultHtmlHeader), (string)builtIn["HeaderHtml"]);
                Assert.Equal(U(AppVar.DefaultHtmlDetail), (string)builtIn["DetailHtml"]);
            }
        }

        [Fact]
        public void GetSettingsDetail_GivesTheVisitorsSettings_OrItsStatus()
        {
            using (var server = new TestServer())
            {
                // The visitor is set up with false as second argument, which the answer reports as
                // ShowAllCustomers 0.
                server.Visitor("011234000007", false);
                server.Insert("Tbl_D_VisitStatusType", new { Idx = 1, VisitType = "1", Description = "Closed", Status = 1 });
                server.Insert("Tbl_D_VisitStatusType", new { Idx = 2, VisitType = "2", Description = "No money", Status = 1 });
                JObject settings = JObject.Parse(server.Post("/getsettingsdetail", "user", Data.Rep7, "pass", "android"));
                Assert.Equal("7", (string)settings["VisitorID"]);
                Assert.Equal("30", (string)settings["GpsInterval"]);
                Assert.Equal("1", (string)settings["AccViewFactor"]);
                Assert.Equal("0", (string)settings["ShowAllCustomers"]);
                // UnSuccVisitTypes joins the visit status type descriptions with a bar.
                Assert.Equal(U("Closed|No money"), (string)settings["UnSuccVisitTypes"]);
                // Status is null on success; on failure it holds text that repeats the posted user
                // and password.
                Assert.Null((string)settings["Status"]);
                Assert.Equal("LicenseKey is not Exists. Username:android011234999999 Password:android",
                    (string)JObject.Parse(server.Post("/getsettingsdetail", "user", "android011234999999", "pass", "android"))["Status"]);
                // A licence part that is too short gets its own message.
                Assert.Equal("Wrong License Code Length. Username:android0112 Password:android",
                    (string)JObject.Parse(server.Post("/getsettingsdetail", "user", "android0112", "pass", "android"))["Status"]);
            }
        }

        /// <summary>
        /// This code is refused, so every property of the /getsettings answer is null and
        /// ErrorOnException holds the refusal text.
        /// </summary>
        [Fact]
        public void LicenceRoutes_AnswerTheLicenceServersRefusal()
        {
            using (var server = new TestServer())
            {
                server.Visitor("011234000007");
                JObject config = JObject.Parse(server.Post("/getsettings", "lic", "011234000007", "mac", "02:00:00:00:00:01"));
                Assert.All(config.Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
                Assert.Equal("لایسنس مورد نظر یافت نشد! ", PublicFeilds.ErrorOnException);
                // /getsettingsmaster reports its refusal in Status, and a too-short code gets its
                // own Status text.
                Assert.Equal("Owner is not Exists.", (string)JObject.Parse(server.Post("/getsettingsmaster", "lic", "011234000007", "mac", "m"))["Status"]);
                Assert.Equal("Wrong License Code Length.", (string)JObject.Parse(server.Post("/getsettingsmaster", "lic", "0112", "mac", "m"))["Status"]);
            }
        }

        /// <summary>
        /// This visitor's code ends in letters. With it, each list route must fail with 500 and
        /// send a response rather than leave the request open.
        /// </summary>
        [Fact]
        public void ARequestThatFails_IsAnsweredWith500_AndNotLeftOpen()
        {
            using (var server = new TestServer())
            {
                server.Visitor("0112340000AB");
                foreach (string route in new[] { "/AccountsList", "/customersdets", "/customerslist", "/productslist", "/listbanks", "/listchequeget",
                    "/listchequegive", "/listinvoices", "/listinvoicedetails", "/InvoicePrintHtmls", "/waylist", "/zonelist" })
                    Assert.Equal(HttpStatusCode.InternalServerError, server.Send(route, "user=android0112340000AB&pass=android").StatusCode);
            }
        }

        [Fact]
        public void FormPairsWithoutAValueOrRepeated_AreRead()
        {
            using (var server = new TestServer())
            {
                Data.Seed(server, true);
                // The form repeats pass, has a flag with no value and ends with an ampersand.
                // Every route must still read user and pass and answer parseable JSON.
                string form = "user=" + Data.Rep7 + "&pass=android&pass=android&flag&";
                foreach (string route in new[] { "/customerslist", "/listbanks", "/listchequeget", "/listchequegive", "/listinvoices", "/listinvoicedetails", "/InvoicePrintHtmls", "/waylist", "/zonelist" })
                    JArray.Parse(server.Send(route, form).Content.ReadAsStringAsync().Result);
                // Two of the customers belong to visitor 7.
                Assert.Equal(2, JArray.Parse(server.Send("/customerslist", form).Content.ReadAsStringAsync().Result).Count(c => (int)c["visitorid"] == 7));
                // The jsondata values are URL-encoded. An empty GPS list is echoed back, and an
                // empty customer list is answered with an empty array.
                Assert.Equal("[]", server.Send("/savegps", form + "&VID=7&jsondata=%5B%5D").Content.ReadAsStringAsync().Result);
                Assert.Equal("[]", server.Send("/insertcustomer", form + "&jsondata=%7B%22NewCustomerItems%22%3A%5B%5D%7D").Content.ReadAsStringAsync().Result);
                // The app login also copes with a valueless pass; no routes were inserted, so it
                // answers an empty array.
                Assert.Equal("[]", server.Send("/visitroutlist", "user=android&pass=android&pass&").Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Capping the pool at three connections with a two-second timeout means a route that kept
        /// its connection would exhaust the pool. Each round sends eight requests, 32 in all, so a
        /// leak would make a later one time out.
        /// </summary>
        [Fact]
        public void RepeatedRequests_GiveTheirConnectionsBack()
        {
            using (var server = new TestServer())
            {
                Data.Seed(server, true);
                PublicFeilds.connetionString_CustomerDB += ";Max Pool Size=3;Connect Timeout=2";
                for (int i = 0; i < 4; i++)
                {
                    foreach (string route in new[] { "/customersdets", "/customerslist", "/listinvoices", "/waylist", "/zonelist", "/productslist" })
                        Assert.NotEmpty(JArray.Parse(server.Post(route, "user", Data.Rep7, "pass", "android")));
                    Assert.Equal("7", (string)JObject.Parse(server.Post("/getsettingsdetail", "user", Data.Rep7, "pass", "android"))["VisitorID"]);
                    server.Post("/visitroutlist", "user", "android", "pass", "android");
                }
            }
        }
    }
}
