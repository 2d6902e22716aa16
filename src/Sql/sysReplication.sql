-- The sysReplication database that ClsReplicateBase reads and writes; run it inside that database.

-- The replication jobs: FromTable is a regular expression on "schema.table", Frequency a unit and
-- a number such as "hour 2".
CREATE TABLE [dbo].[tbMain1] (
    [repMasterID] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FromServer] nvarchar(128) NOT NULL,
    [FromDatabase] nvarchar(128) NOT NULL,
    [FromTable] nvarchar(400) NOT NULL,
    [ToServer] nvarchar(128) NOT NULL,
    [ToDatabase] nvarchar(128) NOT NULL,
    [Frequency] nvarchar(50) NOT NULL,
    [dtNextExecution] datetimeoffset NOT NULL,
    [dtLastExecution] datetimeoffset NULL
);
GO

-- One result row per table and run; RowsCopied, Replicated and Elapsed stay empty when the
-- table failed.
CREATE TABLE [dbo].[tbMain2] (
    [repMasterID] bigint NOT NULL,
    [ServerName] nvarchar(128) NOT NULL,
    [DatabaseName] nvarchar(128) NOT NULL,
    [SchemaName] nvarchar(128) NOT NULL,
    [TableName] nvarchar(128) NOT NULL,
    [RowsCopied] bigint NULL,
    [Sql] nvarchar(max) NULL,
    [Replicated] datetimeoffset NULL,
    [Elapsed] nvarchar(50) NULL
);
GO

-- The jobs that are due now.
CREATE PROCEDURE [dbo].[GetReplicationJobs]
AS
SELECT [repMasterID], [FromServer], [FromDatabase], [FromTable], [ToServer], [ToDatabase], [Frequency], [dtNextExecution]
FROM [dbo].[tbMain1]
WHERE [dtNextExecution] <= SysDateTimeOffset();
GO
