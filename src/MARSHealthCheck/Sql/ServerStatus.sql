CREATE SCHEMA Config
GO

CREATE TABLE [Config].[ServerStatus]
(
    [ServerId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServerName] varchar(100) NOT NULL,
    [IsActive] bit NOT NULL
)
GO
