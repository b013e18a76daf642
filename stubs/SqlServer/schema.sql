-- Stand-in for SQL Server: the tables, views and procedures that the server calls, in their
-- plainest working form, for SQLite. One database serves every connection string.
-- Batches are separated by lines that say GO. A procedure is kept in sys_procedures, as SQL Server
-- keeps its procedures (DROP PROCEDURE takes one away), and is run with the call's parameters by
-- name; a parameter it is not given is NULL. SET @Name = expression gives an OUTPUT parameter its
-- value; RETURN expression gives the procedure's return value.
CREATE TABLE sys_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT);

-- The licence server (the master server and BazaryabDB's licence objects) refuses every question,
-- whatever is stored: no owner, not enabled, not trusted, no licence.
CREATE VIEW Tbl_LicenseforAll AS SELECT '' AS ServerIP, 0 AS Enable, '' AS CompanyName, NULL AS CompanyLogo, 0 AS Version WHERE 0;
CREATE VIEW Tbl_License_Master AS SELECT 0 AS CompanyIDSys, '' AS CompanyName, '' AS Owner, '' AS ServerInstanceName, '' AS ServerIP,
  '' AS ServerPort, '' AS DbName, 0 AS Enable, '' AS ExpireDate, '' AS PanelToken WHERE 0;
CREATE VIEW Tbl_License_Details AS SELECT 0 AS CompanyID, 0 AS VisitorIDSys, '' AS VisitorName, '' AS LicenceCode, '' AS MacCode, '' AS Username,
  '' AS Password, 0 AS GpsInterval, '' AS ExpireDate, 0 AS IsAppExpired, 0 AS IsAppDemo, 0 AS Enable, '' AS DeviceID, NULL AS IconFile, 0 AS fuel,
  '' AS MobileNumber, 0 AS GroupID, '' AS RegID, 0 AS AccDefCustomer, 0 AS AccViewFactor, 0 AS AccViewRemainHesab, 0 AS AccInsertFactor,
  0 AS AccInsertFactorBG, 0 AS AccViewVisitList, 0 AS AccViewRemainKala, 0 AS AccView5Price, 0 AS AccViewDiscountPercent, 0 AS AccChangeSettings,
  0 AS AccChangePrice, 0 AS AccSetDiscount, 0 AS AccViewReports, 0 AS AccManagerAssistant WHERE 0;

-- The customer database.
CREATE TABLE V_D_Visitors (LisenceCode nvarchar PRIMARY KEY, Title nvarchar, GpsInterval int DEFAULT 0, Enable bit DEFAULT 1,
  ShowAllCustomers bit DEFAULT 0, AccDefCustomer bit DEFAULT 0, AccViewFactor bit DEFAULT 0, AccViewRemainHesab bit DEFAULT 0,
  AccInsertFactor bit DEFAULT 0, AccInsertFactorBG bit DEFAULT 0, AccViewVisitList bit DEFAULT 0, AccViewRemainKala bit DEFAULT 0,
  AccView5Price bit DEFAULT 0, AccViewDiscountPercent bit DEFAULT 0, AccChangeSettings bit DEFAULT 0, AccChangePrice bit DEFAULT 0,
  AccSetDiscount bit DEFAULT 0, AccViewReports bit DEFAULT 0, AccManagerAssistant bit DEFAULT 0, AccViewListInvoices bit DEFAULT 0,
  AccViewListInvoiceDetails bit DEFAULT 0, AccViewListBanks bit DEFAULT 0, AccViewListChequeGet bit DEFAULT 0, AccViewListChequeGive bit DEFAULT 0,
  InvoiceShareSystem bit DEFAULT 0, GPSsystem bit DEFAULT 0, MacAddress nvarchar DEFAULT '', BasePercent float DEFAULT 0);
CREATE TABLE TBL_PersonsGroup1 (GroupId integer PRIMARY KEY, GroupName nvarchar);
CREATE TABLE TBL_Zones (SysCode integer PRIMARY KEY, ZoneName nvarchar);
CREATE TABLE TBL_Ways (SysCode integer PRIMARY KEY, WayName nvarchar);
CREATE TABLE mob_tbl_visitroute (syscode integer PRIMARY KEY, visitroutname nvarchar, activity nvarchar, description nvarchar);
CREATE TABLE TBL_AccountsL1 (AccountSysCode integer PRIMARY KEY, FK_AccountSysCode0 int, Title nvarchar, CreditLimit money,
  BedehkarOnly bit DEFAULT 0, SecureLevel int DEFAULT 0);
CREATE TABLE TBL_Contacts (ID integer PRIMARY KEY, Name nvarchar, Address nvarchar);
CREATE TABLE TBL_ContactInfo (SysCode integer PRIMARY KEY, TelBookID int, TelNo nvarchar, TelNoType int);
CREATE VIEW V_Contacts AS SELECT ID, Name, Address,
  (SELECT TelNo FROM TBL_ContactInfo WHERE TelBookID = ID AND TelNoType = 1) AS Tel,
  (SELECT TelNo FROM TBL_ContactInfo WHERE TelBookID = ID AND TelNoType = 2) AS Mobile,
  (SELECT TelNo FROM TBL_ContactInfo WHERE TelBookID = ID AND TelNoType = 3) AS Fax,
  (SELECT TelNo FROM TBL_ContactInfo WHERE TelBookID = ID AND TelNoType = 4) AS Email FROM TBL_Contacts;
CREATE TABLE TBL_PersonAccounts (FK_AccountSysCode int PRIMARY KEY, ContactId int, GroupId1 int, GroupId2 int, GroupId3 int, GroupId4 int,
  Comment nvarchar, Introducer nvarchar, Code int, SalePriceNo int, VisitorId int, ZoneId int, WayId int, BlackList bit DEFAULT 0,
  MoarefCode int, Latitude float, Longitude float, SignatureImage image, PersonImage image);
CREATE TABLE TBL_Banks (FK_AccountSysCode int PRIMARY KEY, AccountNo nvarchar);
CREATE TABLE TBL_Vouchers (SysCode integer PRIMARY KEY, DocDate nvarchar, Comment nvarchar, NumCode int, SysDate datetime);
CREATE TABLE TBL_VoucherRows (SysCode integer PRIMARY KEY, FK_DocSysCode int, FK_AccountSysCode int, AmountIn money, AmountOut money,
  Comment nvarchar, SndFk_AccountSysCode int);
CREATE TABLE TBL_BnkDets (Fk_DocDetailsyscode int, Number decimal);
CREATE TABLE TBL_ChequeGet (Fk_DocDetailSysCode int, SerialNo nvarchar, Comment nvarchar, BankName nvarchar, CheckDate nvarchar,
  Belongto int, CustomCheckNo nvarchar, ACCNo nvarchar, Status nvarchar DEFAULT '');
CREATE TABLE TBL_ChequeGive (Fk_DocDetailSysCode int, SerialNo nvarchar, Comment nvarchar, BankName nvarchar, CheckDate nvarchar,
  Belongto int, Status nvarchar DEFAULT '');
CREATE TABLE TBL_GoodsGroup1 (GroupID integer PRIMARY KEY, GroupName nvarchar);
CREATE TABLE TBL_GoodsGroup2 (GroupID integer PRIMARY KEY, GroupName nvarchar);
CREATE TABLE TBL_GoodsGroup3 (GroupID integer PRIMARY KEY, GroupName nvarchar);
CREATE TABLE TBL_GoodsGroup4 (GroupID integer PRIMARY KEY, GroupName nvarchar);
CREATE TABLE TBL_Goods (GoodSyscode integer PRIMARY KEY, Title nvarchar, Comment nvarchar, Remain float, BarCode nvarchar, Code nvarchar,
  UserPrice money, SalePrice1 money, SalePrice2 money, SalePrice3 money, SalePrice4 money, SalePrice5 money, Weight float, UnitRate int,
  FstUnit nvarchar, SecUnit nvarchar, ThirdUnit nvarchar, ThirdUnitRate int, DiscontPer float, GroupId1 int, GroupId2 int, GroupId3 int,
  GroupId4 int, TaxPer float);
CREATE TABLE TBL_Invoices (InvoiceSysCode integer PRIMARY KEY, InvoiceSerialNo int, CustomerName nvarchar, FK_AccountSysCode int,
  Comment nvarchar, InvoiceDate nvarchar, InvoiceNo int, Type int, VisitorSyscode int, Signature image, OrderPayType nvarchar,
  ExtSysDate datetime, FK_DocsysCode int, Amani bit DEFAULT 0);
CREATE TABLE TBL_InvoiceDetails (SysCode integer PRIMARY KEY, FK_InvoiceSysCode int, GoodSysCode int, Comment nvarchar, Quantity float,
  Fee money, Unit nvarchar, UnitRate int, UserPrice money, DiscountPercent float, Term nvarchar, RowNo int, TaxPer float, Count float,
  Width float, Length float, HasOffer bit, VisitorPercent float, Offer float, VisitorSysCode int);
CREATE TABLE TBL_InvoiceHtmls (Id integer PRIMARY KEY, DesignName nvarchar, HeaderHtml nvarchar, DetailHtml nvarchar);
CREATE TABLE Tbl_D_Data_Details (idx integer PRIMARY KEY, BID int, Latitude nvarchar, Longitude nvarchar, Speed real, UTCDateTime datetime, Status int);
CREATE TABLE Tbl_D_VisitStatusType (Idx integer PRIMARY KEY, VisitType nvarchar, Description nvarchar, Status int);
CREATE TABLE TBL_D_VisitStatus (Idx integer PRIMARY KEY, VID int, AccountSyscode int, Date nchar, VisitType int, Description nvarchar);
CREATE TABLE TBL_Logs (SysCode integer PRIMARY KEY, Log nvarchar, LogType int, LogDate datetime DEFAULT CURRENT_TIMESTAMP);
-- BazaryabDB's visit types.
CREATE TABLE Tbl_VisitStatusType (Idx integer PRIMARY KEY, VisitType nvarchar, Description nvarchar, Status int);
GO
CREATE PROCEDURE STP_D_GetSettingForOwners AS
SELECT * FROM Tbl_LicenseforAll;
GO
CREATE PROCEDURE STP_D_GetOwnerSettingByID AS
SELECT 0 AS Enable, '' AS ServerIP, '' AS ServerUser, '' AS ServerPass, NULL AS CompanyLogo, '' AS CompanyName WHERE 0;
GO
CREATE PROCEDURE STP_D_MacAddress_Test AS
RETURN 0;
GO
CREATE PROCEDURE STP_D_License_Test AS
SELECT LicenceCode FROM Tbl_License_Details;
GO
CREATE PROCEDURE STP_D_MasterSettingsWithUserAccessByCompanyId AS
SELECT * FROM Tbl_License_Master;
GO
CREATE PROCEDURE STP_D_LicenseCount AS
SELECT COUNT(*) AS LicenseCount FROM V_D_Visitors;
GO
CREATE PROCEDURE STP_D_NewLog AS
INSERT INTO TBL_Logs (Log, LogType) VALUES (@Log, @LogType);
GO
CREATE PROCEDURE STP_D_GetVisitorPer AS
SELECT BasePercent FROM V_D_Visitors WHERE CAST(substr(LisenceCode, 7, 6) AS int) = @VID;
GO
CREATE PROCEDURE STP_D_ListPersonsGroup1 AS
SELECT GroupId, GroupName FROM TBL_PersonsGroup1 ORDER BY GroupId;
GO
-- "Where a procedure takes @ShowAllCustomers, 0 limits the rows to the visitor's own customers."
CREATE PROCEDURE STP_D_CustomersList AS
SELECT a.AccountSysCode, a.Title, p.GroupId1, g.GroupName AS GroupName1, p.ZoneId, p.VisitorId, p.Comment, p.Latitude AS Lat,
  p.Longitude AS Long, (SELECT SUM(r.AmountIn - r.AmountOut) FROM TBL_VoucherRows r WHERE r.FK_AccountSysCode = a.AccountSysCode) AS Remain,
  a.CreditLimit, c.Address, c.Tel, c.Mobile, c.Fax, c.Email, p.BlackList, p.SalePriceNo AS SalePriceNoId
FROM TBL_AccountsL1 a JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = a.AccountSysCode
  LEFT JOIN TBL_PersonsGroup1 g ON g.GroupId = p.GroupId1 LEFT JOIN V_Contacts c ON c.ID = p.ContactId
WHERE CAST(@ShowAllCustomers AS int) = 1 OR p.VisitorId = @VisitorId ORDER BY a.AccountSysCode;
GO
CREATE PROCEDURE STP_D_CustomersDets AS
SELECT r.SysCode AS Syscode, r.FK_DocSysCode AS Fk_docSysCode, r.FK_AccountSysCode AS Fk_AccountSyscode, r.AmountIn AS AmmountIN,
  r.AmountOut AS AmmountOUT, r.SndFk_AccountSysCode AS SndFk_AccountSyscode, r.Comment, a.Title, v.DocDate
FROM TBL_VoucherRows r JOIN TBL_Vouchers v ON v.SysCode = r.FK_DocSysCode JOIN TBL_AccountsL1 a ON a.AccountSysCode = r.FK_AccountSysCode
  JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = r.FK_AccountSysCode
WHERE CAST(@ShowAllCustomers AS int) = 1 OR p.VisitorId = @VisitorID ORDER BY r.SysCode;
GO
-- The accounts that are no other visitor's customers.
CREATE PROCEDURE STP_D_AccountsList AS
SELECT a.FK_AccountSysCode0, a.AccountSysCode, a.CreditLimit, a.Title, a.BedehkarOnly
FROM TBL_AccountsL1 a LEFT JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = a.AccountSysCode
WHERE p.VisitorId IS NULL OR p.VisitorId = @VisitorId ORDER BY a.AccountSysCode;
GO
CREATE PROCEDURE STP_D_ListWays AS
SELECT SysCode, WayName FROM TBL_Ways
WHERE CAST(@ShowAllCustomers AS int) = 1 OR SysCode IN (SELECT WayId FROM TBL_PersonAccounts WHERE VisitorId = @VisitorID) ORDER BY SysCode;
GO
CREATE PROCEDURE STP_D_ListZone AS
SELECT SysCode, ZoneName FROM TBL_Zones
WHERE CAST(@ShowAllCustomers AS int) = 1 OR SysCode IN (SELECT ZoneId FROM TBL_PersonAccounts WHERE VisitorId = @VisitorID) ORDER BY SysCode;
GO
CREATE PROCEDURE STP_D_ListProductsGroup1 AS
SELECT GroupID, GroupName FROM TBL_GoodsGroup1 ORDER BY GroupID;
GO
CREATE PROCEDURE STP_D_ListProductsGroup2 AS
SELECT GroupID, GroupName FROM TBL_GoodsGroup2 ORDER BY GroupID;
GO
CREATE PROCEDURE STP_D_ListProductsGroup3 AS
SELECT GroupID, GroupName FROM TBL_GoodsGroup3 ORDER BY GroupID;
GO
CREATE PROCEDURE STP_D_ListProductsGroup4 AS
SELECT GroupID, GroupName FROM TBL_GoodsGroup4 ORDER BY GroupID;
GO
CREATE PROCEDURE STP_D_ProductList AS
SELECT * FROM TBL_Goods ORDER BY GoodSyscode;
GO
CREATE PROCEDURE STP_D_ListPoints AS
SELECT idx, Latitude, Longitude, Speed, UTCDateTime FROM Tbl_D_Data_Details ORDER BY idx;
GO
CREATE PROCEDURE STP_D_ListBanks AS
SELECT (SELECT MAX(v.DocDate) FROM TBL_VoucherRows r JOIN TBL_Vouchers v ON v.SysCode = r.FK_DocSysCode WHERE r.FK_AccountSysCode = a.AccountSysCode) AS LastDate,
  (SELECT SUM(r.AmountIn - r.AmountOut) FROM TBL_VoucherRows r WHERE r.FK_AccountSysCode = a.AccountSysCode) AS Remain, b.AccountNo, a.Title
FROM TBL_AccountsL1 a JOIN TBL_Banks b ON b.FK_AccountSysCode = a.AccountSysCode ORDER BY a.AccountSysCode;
GO
CREATE PROCEDURE STP_D_ListChequeGet AS
SELECT c.SerialNo, c.CheckDate, c.BankName, r.AmountIn AS AmmountIN, v.DocDate, a.Title AS Belongto, c.Comment, c.Status
FROM TBL_ChequeGet c JOIN TBL_VoucherRows r ON r.SysCode = c.Fk_DocDetailSysCode JOIN TBL_Vouchers v ON v.SysCode = r.FK_DocSysCode
  LEFT JOIN TBL_AccountsL1 a ON a.AccountSysCode = c.Belongto LEFT JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = c.Belongto
WHERE p.VisitorId IS NULL OR p.VisitorId = @VisitorID ORDER BY r.SysCode;
GO
CREATE PROCEDURE STP_D_ListChequeGive AS
SELECT c.SerialNo, c.CheckDate, c.BankName, r.AmountOut AS AmmountOUT, v.DocDate, a.Title AS Belongto, c.Comment, c.Status
FROM TBL_ChequeGive c JOIN TBL_VoucherRows r ON r.SysCode = c.Fk_DocDetailSysCode JOIN TBL_Vouchers v ON v.SysCode = r.FK_DocSysCode
  LEFT JOIN TBL_AccountsL1 a ON a.AccountSysCode = c.Belongto LEFT JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = c.Belongto
WHERE p.VisitorId IS NULL OR p.VisitorId = @VisitorID ORDER BY r.SysCode;
GO
CREATE PROCEDURE STP_D_ListInvoices AS
SELECT i.CustomerName, i.InvoiceSerialNo, i.InvoiceDate,
  (SELECT SUM(d.Quantity * d.Fee) FROM TBL_InvoiceDetails d WHERE d.FK_InvoiceSysCode = i.InvoiceSysCode) AS TotalAmount,
  i.Comment AS Caption, i.Type, i.FK_DocsysCode, i.Amani
FROM TBL_Invoices i LEFT JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = i.FK_AccountSysCode
WHERE CAST(@ShowAllCustomers AS int) = 1 OR p.VisitorId = @VisitorID ORDER BY i.InvoiceSysCode;
GO
CREATE PROCEDURE STP_D_ListInvoiceDetails AS
SELECT d.GoodSysCode, d.Quantity, d.Fee, d.Unit, d.DiscountPercent, g.Title, d.RowNo, d.Quantity * d.Fee AS TotalFee, d.FK_InvoiceSysCode, d.TaxPer
FROM TBL_InvoiceDetails d JOIN TBL_Invoices i ON i.InvoiceSysCode = d.FK_InvoiceSysCode LEFT JOIN TBL_Goods g ON g.GoodSyscode = d.GoodSysCode
  LEFT JOIN TBL_PersonAccounts p ON p.FK_AccountSysCode = i.FK_AccountSysCode
WHERE CAST(@ShowAllCustomers AS int) = 1 OR p.VisitorId = @VisitorID ORDER BY d.FK_InvoiceSysCode, d.RowNo;
GO
CREATE PROCEDURE STP_D_ListInvoiceHtmls AS
SELECT Id, DesignName, HeaderHtml, DetailHtml FROM TBL_InvoiceHtmls ORDER BY Id;
GO
CREATE PROCEDURE STP_D_CheckInvoiceExists AS
SELECT InvoiceSysCode FROM TBL_Invoices WHERE ExtSysDate = @ExtSysDate AND VisitorSyscode = @VisitorSysCode;
GO
CREATE PROCEDURE STP_D_NewInvoice AS
INSERT INTO TBL_Invoices (CustomerName, FK_AccountSysCode, Comment, InvoiceDate, InvoiceNo, Type, VisitorSyscode, Signature, OrderPayType, ExtSysDate)
  VALUES (@CustomerName, @FK_AccountSysCode, @Comment, @InvoiceDate, @InvoiceNo, @Type, @VisitorSyscode, @Signature, @OrderPayType, @ExtSysDate);
SET @ID = last_insert_rowid();
UPDATE TBL_Invoices SET InvoiceSerialNo = @ID WHERE InvoiceSysCode = @ID;
GO
CREATE PROCEDURE STP_D_NewInvoiceDetail AS
INSERT INTO TBL_InvoiceDetails (GoodSysCode, Comment, Quantity, Fee, Unit, UnitRate, UserPrice, FK_InvoiceSysCode, DiscountPercent, Term, RowNo,
  TaxPer, Count, Width, Length, HasOffer, VisitorPercent, Offer, VisitorSysCode)
  VALUES (@GoodSysCode, @Comment, @Quantity, @Fee, @Unit, @UnitRate, @UserPrice, @FK_InvoiceSysCode, @DiscountPercent, @term, @rowNo,
  @TaxPer, @Count, @Width, @Length, @HasOffer, @VisitorPercent, @Offer, @VisitorSysCode);
GO
CREATE PROCEDURE STP_D_InvoiceInfo AS
SELECT COUNT(d.SysCode) AS RowsCount, ifnull(SUM(d.Quantity), 0) AS RowsQuantity, i.ExtSysDate, ifnull(SUM(d.Quantity * d.Fee), 0) AS TotalFee
FROM TBL_Invoices i LEFT JOIN TBL_InvoiceDetails d ON d.FK_InvoiceSysCode = i.InvoiceSysCode
WHERE i.InvoiceSysCode = @InvoiceSysCode GROUP BY i.InvoiceSysCode;
GO
CREATE PROCEDURE STP_D_DeleteInvoice AS
DELETE FROM TBL_InvoiceDetails WHERE FK_InvoiceSysCode IN (SELECT InvoiceSysCode FROM TBL_Invoices WHERE InvoiceSerialNo = @InvoiceSerialNo);
DELETE FROM TBL_Invoices WHERE InvoiceSerialNo = @InvoiceSerialNo;
GO
CREATE PROCEDURE STP_D_NewVoucherHeader AS
INSERT INTO TBL_Vouchers (DocDate, Comment, NumCode, SysDate) VALUES (@DocDate, @Comment, @NumCode, @SysDate);
RETURN last_insert_rowid();
GO
CREATE PROCEDURE STP_D_NewVoucherRow AS
INSERT INTO TBL_VoucherRows (FK_DocSysCode, FK_AccountSysCode, AmountIn, AmountOut, Comment, SndFk_AccountSysCode)
  VALUES (@DocSysCode, @Account, @AmountIn, @AmountOut, @Comment, @SeccondAccount);
RETURN last_insert_rowid();
GO
CREATE PROCEDURE STP_NewChequeGet AS
INSERT INTO TBL_ChequeGet (Fk_DocDetailSysCode, SerialNo, Comment, BankName, CheckDate, Belongto, CustomCheckNo, ACCNo)
  VALUES (@DocDetailCode, @SerialNo, @comment, @BankName, @CheckDate, @Belongto, @CustomCheckNo, @ACCNo);
GO
CREATE PROCEDURE STP_D_NewCustomer AS
INSERT INTO TBL_Contacts (Name, Address) VALUES (@Title, @Address);
SET @ContactId = last_insert_rowid();
INSERT INTO TBL_ContactInfo (TelBookID, TelNo, TelNoType) SELECT @ContactId, @Tel, 1 WHERE ifnull(@Tel, '') <> '';
INSERT INTO TBL_ContactInfo (TelBookID, TelNo, TelNoType) SELECT @ContactId, @Mobile, 2 WHERE ifnull(@Mobile, '') <> '';
INSERT INTO TBL_ContactInfo (TelBookID, TelNo, TelNoType) SELECT @ContactId, @Fax, 3 WHERE ifnull(@Fax, '') <> '';
INSERT INTO TBL_ContactInfo (TelBookID, TelNo, TelNoType) SELECT @ContactId, @Email, 4 WHERE ifnull(@Email, '') <> '';
INSERT INTO TBL_AccountsL1 (FK_AccountSysCode0, Title, CreditLimit) VALUES (1, @Title, @CreditLimit);
SET @CustomerID = last_insert_rowid();
INSERT INTO TBL_PersonAccounts (FK_AccountSysCode, ContactId, GroupId1, Comment, WayId, ZoneId, Latitude, Longitude, SignatureImage)
  VALUES (@CustomerID, @ContactId, @GroupId, @Comment, @WayId, @ZoneId, @Latitude, @Longitude, @Signature);
GO
CREATE PROCEDURE STP_D_NewContact AS
INSERT INTO TBL_Contacts (Name, Address) VALUES (@Name, @Address);
SET @ID = last_insert_rowid();
GO
CREATE PROCEDURE STP_D_NewContactInfo AS
INSERT INTO TBL_ContactInfo (TelBookID, TelNo, TelNoType) VALUES (@TelBookID, @TelNo, @TelNoType);
GO
CREATE PROCEDURE STP_D_NewL1Account AS
INSERT INTO TBL_AccountsL1 (FK_AccountSysCode0, Title, CreditLimit, SecureLevel) VALUES (@code0, @Title, @CreditLimit, @SecureLevel);
SET @ID = last_insert_rowid();
GO
CREATE PROCEDURE STP_D_NewPersonAcc AS
INSERT INTO TBL_PersonAccounts (FK_AccountSysCode, ContactId, GroupId1, GroupId2, GroupId3, GroupId4, Comment, Introducer, Code, SalePriceNo,
  VisitorId, ZoneId, WayId, BlackList, MoarefCode, SignatureImage, PersonImage)
  VALUES (@AccountCode, @ContactId, @GroupId1, @GroupId2, @groupid3, @groupid4, @Comment, @Introducer, @Code, @SalePriceNo,
  @VisitorId, @ZoneId, @WayId, @BlackList, @MoarefCode, @SignatureImage, @PersonImage);
