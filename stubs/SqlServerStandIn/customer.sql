-- Stand-in for SQL Server (see README): what a customer's server holds. Each database is a
-- branch copy of an STD database that has drifted from it in every kind of difference the
-- compare reports.
CREATE LOGIN [sa] WITH PASSWORD = N'<CUSTOMER_PASSWORD>';
CREATE DATABASE GoldShop_Branch1;
CREATE DATABASE JewelryShop_Branch1;
CREATE DATABASE PawnShop_Branch1;
GO

USE GoldShop_Branch1;
CREATE TABLE dbo.Branch (
    BranchId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Branch PRIMARY KEY,
    BranchName nvarchar(100) NOT NULL,
    Phone varchar(20) NULL
);
CREATE TABLE dbo.Customer (
    CustomerId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Customer PRIMARY KEY,
    BranchId int NOT NULL CONSTRAINT FK_Customer_Branch REFERENCES dbo.Branch (BranchId),
    FullName nvarchar(100) NOT NULL,
    IdCardNo varchar(13) NULL,
    CreatedAt datetime NOT NULL CONSTRAINT DF_Customer_CreatedAt DEFAULT (getdate()),
    LineId nvarchar(50) NULL,
    CONSTRAINT CK_Customer_IdCard CHECK (LEN(IdCardNo) = 13)
);
CREATE INDEX IX_Customer_FullName ON dbo.Customer (FullName);
CREATE TABLE dbo.GoldPrice (
    PriceDate date NOT NULL,
    BuyPrice decimal(10,2) NOT NULL,
    SellPrice decimal(18,2) NOT NULL
);
CREATE TABLE dbo.GoldItem (
    ItemId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_GoldItem PRIMARY KEY,
    ItemCode varchar(20) NOT NULL,
    Weight decimal(18,4) NOT NULL CONSTRAINT CK_GoldItem_Weight CHECK (Weight >= 0),
    Purity decimal(5,2) NOT NULL CONSTRAINT DF_GoldItem_Purity DEFAULT (99.99),
    Status tinyint NOT NULL,
    LocationCode varchar(10) NOT NULL
);
CREATE NONCLUSTERED INDEX IX_GoldItem_ItemCode ON dbo.GoldItem (ItemCode);
CREATE TABLE dbo.SaleHeader (
    SaleId int IDENTITY(1,1) NOT NULL,
    SaleNo varchar(20) NOT NULL,
    CustomerId int NOT NULL,
    SaleDate datetime NOT NULL,
    CONSTRAINT PK_SaleHeader PRIMARY KEY (SaleNo),
    CONSTRAINT FK_SaleHeader_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.Customer (CustomerId)
);
CREATE TABLE dbo.SaleDetail (
    SaleDetailId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SaleDetail PRIMARY KEY,
    SaleId int NOT NULL,
    ItemId int NOT NULL CONSTRAINT FK_SaleDetail_GoldItem REFERENCES dbo.GoldItem (ItemId),
    Amount money NOT NULL
);
CREATE TABLE dbo.BranchNote (
    NoteId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_BranchNote PRIMARY KEY,
    Note nvarchar(max) NULL
);
INSERT INTO dbo.Branch (BranchName, Phone) VALUES (N'สาขา 1', '053-222-222');
INSERT INTO dbo.Customer (BranchId, FullName, IdCardNo) VALUES (1, N'สมชาย ใจดี', '1100100100101');
INSERT INTO dbo.Customer (BranchId, FullName, IdCardNo) VALUES (1, N'สมหญิง รักทอง', NULL);
INSERT INTO dbo.GoldPrice (PriceDate, BuyPrice, SellPrice) VALUES ('2026-12-01', 40000, 40100);
INSERT INTO dbo.GoldItem (ItemCode, Weight, Status, LocationCode) VALUES ('G-0001', 15.2, 1, 'A1');
GO
CREATE TRIGGER dbo.trGoldItem_Audit ON dbo.GoldItem AFTER INSERT AS
BEGIN
    SET NOCOUNT ON;
END
GO
CREATE TRIGGER dbo.trBranch_Local ON dbo.Branch AFTER UPDATE AS
BEGIN
    SET NOCOUNT ON;
END
GO
CREATE VIEW dbo.vGoldStock AS
SELECT ItemId, ItemCode FROM dbo.GoldItem
GO
CREATE VIEW dbo.vBranchNote AS
SELECT NoteId, Note FROM dbo.BranchNote
GO
CREATE PROCEDURE dbo.spGetGoldPrice @PriceDate date AS
SELECT BuyPrice FROM dbo.GoldPrice WHERE PriceDate = @PriceDate
GO
CREATE PROCEDURE dbo.spLocalReport AS
SELECT COUNT(*) FROM dbo.Customer
GO
CREATE FUNCTION dbo.fnGoldValue (@Weight decimal(18,4), @Price decimal(18,2)) RETURNS decimal(18,2) AS
BEGIN
    RETURN @Weight * @Price / 15.2;
END
GO
CREATE FUNCTION dbo.fnLocalTax (@Amount money) RETURNS money AS
BEGIN
    RETURN @Amount * 0.07;
END
GO

USE JewelryShop_Branch1;
CREATE TABLE dbo.Product (
    ProductId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Product PRIMARY KEY,
    ProductName nvarchar(200) NOT NULL,
    Price money NOT NULL CONSTRAINT DF_Product_Price DEFAULT (0)
);
GO

USE PawnShop_Branch1;
CREATE TABLE dbo.PawnTicket (
    TicketId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PawnTicket PRIMARY KEY,
    TicketNo varchar(20) NOT NULL,
    PawnDate datetime NOT NULL,
    Principal money NOT NULL,
    InterestRate decimal(5,2) NOT NULL CONSTRAINT CK_PawnTicket_Rate CHECK (InterestRate >= 0)
);
CREATE INDEX IX_PawnTicket_TicketNo ON dbo.PawnTicket (TicketNo);
INSERT INTO dbo.PawnTicket (TicketNo, PawnDate, Principal, InterestRate) VALUES ('P-000001', '2026-11-30', 5000, 1.25);
GO
