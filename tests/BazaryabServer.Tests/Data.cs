/*
 * Fills a TestServer with a fixed set of rows through its Visitor and Insert calls, so list tests
 * can check replies against known codes and amounts. Seed writes the reference rows first (group,
 * zones, ways, plain accounts and the bank), then the customers through Customer, then vouchers,
 * goods and invoices that point back at those codes. Customer writes the five rows that make up
 * one customer, all keyed by the same code.
 */
using System;

namespace BazaryabServer.Tests
{
    /// <summary>
    /// The rows that the list tests share: visitor 7 (011234000007) with two customers, visitor 8
    /// (011234000008) with one, two plain accounts and a bank, groups, zones, ways, goods, a
    /// voucher on the customers and on the bank, and an invoice for each visitor.
    /// </summary>
    internal static class Data
    {
        /// <summary>
        /// Both constants are android followed by the visitor numbers that Seed passes to Visitor;
        /// tests that use them rely on the two staying the same.
        /// </summary>
        public const string Rep7 = "android011234000007", Rep8 = "android011234000008";

        public static void Seed(TestServer server, bool showAllCustomers)
        {
            // Both visitors get the same showAllCustomers flag, so this method cannot seed one
            // visitor with each setting.
            server.Visitor("011234000007", showAllCustomers);
            server.Visitor("011234000008", showAllCustomers);
            server.Insert("TBL_PersonsGroup1", new { GroupId = 1, GroupName = "Shops" });
            server.Insert("TBL_Zones", new { SysCode = 1, ZoneName = "North" });
            server.Insert("TBL_Zones", new { SysCode = 2, ZoneName = "South" });
            server.Insert("TBL_Ways", new { SysCode = 1, WayName = "Ring" });
            server.Insert("TBL_Ways", new { SysCode = 2, WayName = "Coast" });
            server.Insert("TBL_AccountsL1", new { AccountSysCode = 1, FK_AccountSysCode0 = 1, Title = "Cash", CreditLimit = 0m, BedehkarOnly = false });
            server.Insert("TBL_AccountsL1", new { AccountSysCode = 2, FK_AccountSysCode0 = 4, Title = "Melli Bank", CreditLimit = 1500.25m, BedehkarOnly = true });
            server.Insert("TBL_Banks", new { FK_AccountSysCode = 2, AccountNo = "0101-22" });
            Customer(server, 10, "Ali \"Shop\"", 7, 1, 1, 35.7, 51.4, "021-555", "0912");
            Customer(server, 11, "کتاب", 7, 1, 1, 36.1, 52.2, "", "");
            Customer(server, 12, "Other", 8, 2, 2, 30.0, 50.0, "031-1", "");
            server.Insert("TBL_Vouchers", new { SysCode = 1, DocDate = "1403/01/05", Comment = "", NumCode = 1, SysDate = new DateTime(2024, 3, 24) });
            // Rows 1 and 2 mirror each other: customer 10 has 250 out and bank account 2 has 250
            // in, each naming the other in SndFk_AccountSysCode; row 3 gives customer 12 40.5 in
            // with a null Comment.
            server.Insert("TBL_VoucherRows", new { SysCode = 1, FK_DocSysCode = 1, FK_AccountSysCode = 10, AmountIn = 0m, AmountOut = 250m, Comment = "paid", SndFk_AccountSysCode = 2 });
            server.Insert("TBL_VoucherRows", new { SysCode = 2, FK_DocSysCode = 1, FK_AccountSysCode = 2, AmountIn = 250m, AmountOut = 0m, Comment = "in", SndFk_AccountSysCode = 10 });
            server.Insert("TBL_VoucherRows", new { SysCode = 3, FK_DocSysCode = 1, FK_AccountSysCode = 12, AmountIn = 40.5m, AmountOut = 0m, Comment = (string)null, SndFk_AccountSysCode = 1 });
            server.Insert("TBL_Goods", new { GoodSyscode = 100, Title = "Tea", Remain = 12.5, BarCode = "626", Code = "T1", UserPrice = 900m, SalePrice1 = 800m, SalePrice2 = 790m, UnitRate = 12, FstUnit = "Box", SecUnit = "Pack", ThirdUnitRate = 0, DiscontPer = 5.0, GroupId1 = 1, TaxPer = 9.0, Weight = 0.5 });
            // This good sets far fewer columns than good 100, which gives tests a second row with
            // most of its fields unset.
            server.Insert("TBL_Goods", new { GoodSyscode = 101, Title = "قند", UserPrice = 50m, SalePrice1 = 45m, UnitRate = 1 });
            server.Insert("TBL_Invoices", new { InvoiceSysCode = 1, InvoiceSerialNo = 1, CustomerName = "Ali", FK_AccountSysCode = 10, Comment = "Sale", InvoiceDate = "1403/01/06", Type = 1, VisitorSyscode = 7, Amani = false });
            server.Insert("TBL_Invoices", new { InvoiceSysCode = 2, InvoiceSerialNo = 2, CustomerName = "Other", FK_AccountSysCode = 12, Comment = "Return", InvoiceDate = "1403/01/07", Type = 3, VisitorSyscode = 8, Amani = true });
            server.Insert("TBL_InvoiceDetails", new { FK_InvoiceSysCode = 1, GoodSysCode = 100, Quantity = 2.0, Fee = 800m, Unit = "Box", DiscountPercent = 0.05, RowNo = 1, TaxPer = 0.09 });
            server.Insert("TBL_InvoiceDetails", new { FK_InvoiceSysCode = 1, GoodSysCode = 101, Quantity = 3.0, Fee = 45m, Unit = "Kg", DiscountPercent = 0.0, RowNo = 2, TaxPer = 0.0 });
            server.Insert("TBL_InvoiceDetails", new { FK_InvoiceSysCode = 2, GoodSysCode = 100, Quantity = 1.0, Fee = 790m, Unit = "Box", DiscountPercent = 0.0, RowNo = 1, TaxPer = 0.0 });
        }

        public static void Customer(TestServer server, int code, string title, int visitor, int zone, int way, double lat, double lng, string tel, string mobile)
        {
            // The credit limit is 1000 times the code, so customer 10 gets 10000, customer 11 gets
            // 11000 and customer 12 gets 12000.
            server.Insert("TBL_AccountsL1", new { AccountSysCode = code, FK_AccountSysCode0 = 1, Title = title, CreditLimit = 1000m * code });
            server.Insert("TBL_Contacts", new { ID = code, Name = title, Address = "Street " + code });
            // Two ContactInfo rows are always written, TelNoType 1 holding tel and TelNoType 2
            // holding mobile, even when the value passed is empty, as it is for customer 11.
            server.Insert("TBL_ContactInfo", new { TelBookID = code, TelNo = tel, TelNoType = 1 });
            server.Insert("TBL_ContactInfo", new { TelBookID = code, TelNo = mobile, TelNoType = 2 });
            // Only customer 11 is blacklisted. VisitorId ties each customer to visitor 7 or 8, and
            // the shared code links this row to the account, contact and phone rows written above.
            server.Insert("TBL_PersonAccounts", new { FK_AccountSysCode = code, ContactId = code, GroupId1 = 1, Comment = "c" + code, VisitorId = visitor, ZoneId = zone, WayId = way, Latitude = lat, Longitude = lng, BlackList = code == 11, SalePriceNo = 2 });
        }
    }
}
