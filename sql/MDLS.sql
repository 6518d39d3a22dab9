-- MDLS: a digital-library database: the target of the data bridges, and (through jxConnection)
-- the search and download logs with the users imported from the certification system

CREATE TABLE MDLS_Database_Structure (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Field nvarchar(100) NOT NULL,
    DataType int NOT NULL,
    Lang nvarchar(20) NOT NULL DEFAULT ('')
);

CREATE TABLE MDLS_Literature_Metadata (
    SYSID int IDENTITY(1,1) PRIMARY KEY,
    SYS_MetaID nvarchar(36) NOT NULL DEFAULT (CONVERT(nvarchar(36), newid())),
    Title nvarchar(500) NULL,
    Creator nvarchar(500) NULL,
    Subject nvarchar(500) NULL,
    Keyword nvarchar(500) NULL,
    Description ntext NULL,
    Publisher nvarchar(200) NULL,
    PubDate nvarchar(50) NULL,
    SYS_Security_Level int NOT NULL DEFAULT (0),
    SYS_Check_State int NOT NULL DEFAULT (0)
);

CREATE TABLE MDLS_Literature_File (
    SYSID int IDENTITY(1,1) PRIMARY KEY,
    MetaID int NOT NULL,
    Type nvarchar(10) NULL,
    Format nvarchar(20) NULL,
    SYS_FileName nvarchar(260) NULL,
    SYS_FileSize int NULL,
    SYS_MD5 nvarchar(32) NULL,
    SYS_Content_Type int NOT NULL DEFAULT (0),
    SYS_FileLink nvarchar(500) NULL,
    SYS_ReadOnline int NULL,
    SYS_FileContent varbinary(max) NULL
);

CREATE TABLE MDLS_SearchLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Search_UserID nvarchar(20) NOT NULL,
    User_Unit nvarchar(200) NOT NULL,
    Search_IP nvarchar(50) NOT NULL,
    Search_DateTime datetime NOT NULL,
    useTimes int NOT NULL,
    Search_Content nvarchar(500) NOT NULL,
    Remark nvarchar(500) NOT NULL
);

CREATE TABLE MDLS_DownloadLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Download_UserID nvarchar(20) NOT NULL,
    User_Unit nvarchar(200) NOT NULL,
    Download_IP nvarchar(50) NOT NULL,
    Start_DateTime datetime NOT NULL,
    End_DateTime datetime NOT NULL,
    useTimes int NOT NULL,
    DownLoad_Content nvarchar(500) NOT NULL,
    Remark nvarchar(500) NOT NULL
);

CREATE TABLE MDLS_UserImported (
    UserID int NOT NULL PRIMARY KEY,
    DeptName nvarchar(200) NOT NULL
);
