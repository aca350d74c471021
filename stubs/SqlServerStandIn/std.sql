-- Stand-in for SQL Server (see README): what the STD server holds, which is also the update
-- server. The logins are the ones the program names; the databases are the STD list and
-- BSSAPIConfig with the self-update table.
CREATE LOGIN [sa] WITH PASSWORD = N'<STD_PASSWORD>';
CREATE LOGIN [<db-user>] WITH PASSWORD = N'<db-password>';
CREATE DATABASE GoldSystem2020;
CREATE DATABASE JewelrySystem2020;
CREATE DATABASE PawnShop2020;
CREATE DATABASE BSSAPIConfig;
GO

USE GoldSystem2020;
CREATE TABLE dbo.Branch (
    BranchId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Branch PRIMARY KEY,
    BranchName nvarchar(100) NOT NULL,
    Phone varchar(20) NULL
);
CREATE TABLE dbo.Customer (
    CustomerId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Customer PRIMARY KEY,
    BranchId int NOT NULL CONSTRAINT FK_Customer_Branch REFERENCES dbo.Branch (BranchId),
    FullName nvarchar(150) NOT NULL,
    IdCardNo varchar(13) NOT NULL,
    Email nvarchar(200) NULL,
    CreatedAt datetime NOT NULL CONSTRAINT DF_Customer_CreatedAt DEFAULT (getdate())
);
CREATE TABLE dbo.GoldPrice (
    PriceDate date NOT NULL,
    BuyPrice decimal(18,2) NOT NULL,
    SellPrice decimal(18,4) NOT NULL,
    CONSTRAINT PK_GoldPrice PRIMARY KEY (PriceDate)
);
CREATE TABLE dbo.GoldItem (
    ItemId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_GoldItem PRIMARY KEY,
    ItemCode varchar(20) NOT NULL,
    Weight decimal(18,4) NOT NULL CONSTRAINT CK_GoldItem_Weight CHECK (Weight > 0),
    Purity decimal(5,2) NOT NULL CONSTRAINT DF_GoldItem_Purity DEFAULT (96.5),
    Status tinyint NOT NULL CONSTRAINT DF_GoldItem_Status DEFAULT (1),
    LocationCode int NOT NULL,
    CONSTRAINT CK_GoldItem_Purity CHECK (Purity >= 0 AND Purity <= 100)
);
CREATE UNIQUE NONCLUSTERED INDEX IX_GoldItem_ItemCode ON dbo.GoldItem (ItemCode);
CREATE NONCLUSTERED INDEX IX_GoldItem_Status ON dbo.GoldItem (Status DESC) INCLUDE (Weight) WHERE Status = 1;
CREATE TABLE dbo.SaleHeader (
    SaleId int IDENTITY(1,1) NOT NULL,
    SaleNo varchar(20) NOT NULL,
    CustomerId int NOT NULL,
    SaleDate datetime NOT NULL,
    CONSTRAINT PK_SaleHeader PRIMARY KEY (SaleId),
    CONSTRAINT FK_SaleHeader_Customer FOREIGN KEY (CustomerId) REFERENCES dbo.Customer (CustomerId) ON DELETE CASCADE
);
CREATE TABLE dbo.SaleDetail (
    SaleDetailId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_SaleDetail PRIMARY KEY,
    SaleId int NOT NULL CONSTRAINT FK_SaleDetail_SaleHeader REFERENCES dbo.SaleHeader (SaleId),
    ItemId int NOT NULL,
    Amount money NOT NULL
);
CREATE TABLE dbo.Supplier (
    SupplierId int NOT NULL CONSTRAINT PK_Supplier PRIMARY KEY,
    SupplierName nvarchar(100) NOT NULL
);
INSERT INTO dbo.Branch (BranchName, Phone) VALUES (N'สำนักงานใหญ่', '02-111-1111');
INSERT INTO dbo.GoldItem (ItemCode, Weight, LocationCode) VALUES ('G-0001', 15.2, 1);
GO
CREATE TRIGGER dbo.trGoldItem_Audit ON dbo.GoldItem AFTER INSERT, UPDATE AS
BEGIN
    SET NOCOUNT ON;
    PRINT 'audit';
END
GO
CREATE TRIGGER dbo.trCustomer_Insert ON dbo.Customer AFTER INSERT AS
BEGIN
    SET NOCOUNT ON;
END
GO
CREATE VIEW dbo.vGoldStock AS
SELECT ItemId, ItemCode, Weight FROM dbo.GoldItem WHERE Status = 1
GO
CREATE VIEW dbo.vCustomerSales AS
SELECT h.SaleNo, c.FullName FROM dbo.SaleHeader h JOIN dbo.Customer c ON c.CustomerId = h.CustomerId
GO
CREATE PROCEDURE dbo.spGetGoldPrice @PriceDate date AS
SELECT BuyPrice, SellPrice FROM dbo.GoldPrice WHERE PriceDate = @PriceDate
GO
CREATE PROCEDURE dbo.spAddCustomer @BranchId int, @FullName nvarchar(150), @IdCardNo varchar(13), @NewId int OUTPUT AS
BEGIN
    INSERT INTO dbo.Customer (BranchId, FullName, IdCardNo) VALUES (@BranchId, @FullName, @IdCardNo);
END
GO
CREATE FUNCTION dbo.fnGoldValue (@Weight decimal(18,4), @Price decimal(18,2)) RETURNS decimal(18,2) AS
BEGIN
    RETURN @Weight * @Price / 15.244;
END
GO
CREATE FUNCTION dbo.fnItemsByStatus (@Status tinyint) RETURNS TABLE AS
RETURN SELECT ItemId, ItemCode FROM dbo.GoldItem WHERE Status = @Status
GO

USE JewelrySystem2020;
CREATE TABLE dbo.Product (
    ProductId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Product PRIMARY KEY,
    ProductName nvarchar(200) NOT NULL,
    Category nvarchar(50) NULL,
    Price money NOT NULL CONSTRAINT DF_Product_Price DEFAULT (0)
);
CREATE TABLE dbo.Gemstone (
    GemId int NOT NULL CONSTRAINT PK_Gemstone PRIMARY KEY,
    ProductId int NOT NULL CONSTRAINT FK_Gemstone_Product REFERENCES dbo.Product (ProductId),
    Carat decimal(8,3) NOT NULL
);
GO
CREATE PROCEDURE dbo.spJewelryPrice WITH ENCRYPTION AS
SELECT ProductId, Price FROM dbo.Product
GO

USE PawnShop2020;
CREATE TABLE dbo.PawnTicket (
    TicketId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PawnTicket PRIMARY KEY,
    TicketNo varchar(30) NOT NULL,
    PawnDate datetime NOT NULL,
    Principal money NOT NULL,
    InterestRate decimal(5,2) NOT NULL CONSTRAINT CK_PawnTicket_Rate CHECK (InterestRate >= 0)
);
CREATE INDEX IX_PawnTicket_TicketNo ON dbo.PawnTicket (TicketNo);
GO
CREATE VIEW dbo.vOpenTickets AS
SELECT TicketId, TicketNo, Principal FROM dbo.PawnTicket
GO

USE BSSAPIConfig;
CREATE TABLE dbo.UpdateDatabaseCompare (
    AutoNo int IDENTITY(1,1) NOT NULL CONSTRAINT PK_UpdateDatabaseCompare PRIMARY KEY,
    Product nvarchar(50) NOT NULL,
    Version nvarchar(20) NOT NULL,
    FileSize int NOT NULL,
    Sha256 nvarchar(64) NOT NULL,
    FileData varbinary(max) NULL,
    CreatedAt datetime NOT NULL CONSTRAINT DF_UpdateDatabaseCompare_CreatedAt DEFAULT (getdate())
);
GO
