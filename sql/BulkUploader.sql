-- BulkUploader's database: the tables and procedures that the program calls.
-- Batches are separated by GO lines (sqlcmd -i sql/BulkUploader.sql).
CREATE DATABASE [BulkUploader]
GO
USE [BulkUploader]
GO

-- Settings the program reads through USP_BU_Configuration_Get.
CREATE TABLE [dbo].[BU_Configuration] (
    [ConfigurationName] NVARCHAR(100) NOT NULL PRIMARY KEY,
    [ConfigurationValue] NVARCHAR(MAX) NULL
)
GO

-- Country folders under <FileFolderPath><year>, and the names of the archive folders.
INSERT INTO [dbo].[BU_Configuration] ([ConfigurationName], [ConfigurationValue])
VALUES (N'FolderName', N'IN,US'),
       (N'PrcoessedFilePath', N'Processed'),
       (N'UnPrcoessedFilePath', N'UnProcessed')
GO

-- One row per staged sheet.
CREATE TABLE [dbo].[BU_Uploader] (
    [FileName] NVARCHAR(400) NULL,
    [SheetName] NVARCHAR(256) NULL,
    [TableName] NVARCHAR(400) NULL,
    [Year] INT NULL,
    [Month] NVARCHAR(100) NULL,
    [SessionId] NVARCHAR(100) NULL,
    [StatusId] NVARCHAR(50) NULL,
    [ExceptionCode] INT NULL,
    [ProcessingComments] NVARCHAR(MAX) NULL,
    [InsertedBy] NVARCHAR(256) NULL,
    [InsertedOn] DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- The master table: every staged row, as one JSON object, since every sheet has its own columns.
CREATE TABLE [dbo].[BU_DataMaster] (
    [TableName] NVARCHAR(128) NOT NULL,
    [RowData] NVARCHAR(MAX) NULL,
    [HostName] NVARCHAR(256) NULL,
    [InsertedOn] DATETIME NOT NULL DEFAULT GETDATE()
)
GO

CREATE PROCEDURE [dbo].[USP_BU_Configuration_Get]
    @ConfigurationName NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT [ConfigurationValue] FROM [dbo].[BU_Configuration] WHERE [ConfigurationName] = @ConfigurationName;
END
GO

CREATE PROCEDURE [dbo].[USP_BU_Uploader_Insert]
    @FileName NVARCHAR(400),
    @SheetName NVARCHAR(256),
    @TableName NVARCHAR(400),
    @Year INT,
    @Month NVARCHAR(100),
    @SessionId NVARCHAR(100),
    @StatusId NVARCHAR(50),
    @ExceptionCode INT,
    @ProcessingComments NVARCHAR(MAX),
    @InsertedBy NVARCHAR(256)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[BU_Uploader] ([FileName], [SheetName], [TableName], [Year], [Month], [SessionId], [StatusId], [ExceptionCode], [ProcessingComments], [InsertedBy])
    VALUES (@FileName, @SheetName, @TableName, @Year, @Month, @SessionId, @StatusId, @ExceptionCode, @ProcessingComments, @InsertedBy);
END
GO

-- Copies every row of the staging table @TableName into BU_DataMaster.
CREATE PROCEDURE [dbo].[USP_BU_DataMaster_Insert]
    @TableName NVARCHAR(128),
    @HostName NVARCHAR(256)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Sql NVARCHAR(MAX) = N'INSERT INTO [dbo].[BU_DataMaster] ([TableName], [RowData], [HostName]) '
        + N'SELECT @TableName, (SELECT t.* FOR JSON PATH, WITHOUT_ARRAY_WRAPPER), @HostName FROM [dbo].' + QUOTENAME(@TableName) + N' t';
    EXEC sp_executesql @Sql, N'@TableName NVARCHAR(128), @HostName NVARCHAR(256)', @TableName, @HostName;
END
GO

CREATE PROCEDURE [dbo].[USP_BU_DropTempTableBulkInsert]
    @TableName NVARCHAR(128)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Sql NVARCHAR(MAX) = N'DROP TABLE [dbo].' + QUOTENAME(@TableName);
    EXEC sp_executesql @Sql;
END
GO
