CREATE TABLE sys_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT);
CREATE TABLE Tbl_LicenseforAll (ServerIP nvarchar, Enable bit, CompanyName nvarchar, CompanyLogo varbinary, Version int);
CREATE TABLE TBL_PersonsGroup1 (GroupId integer PRIMARY KEY, GroupName nvarchar);
GO
CREATE PROCEDURE STP_D_ListPersonsGroup1 AS
SELECT GroupId, GroupName FROM TBL_PersonsGroup1 ORDER BY GroupId;
