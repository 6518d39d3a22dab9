-- EasySite2: the portal database (search projects, index servers, search log, favourites)

CREATE TABLE Lingo_Project (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Title nvarchar(200) NOT NULL,
    Type int NOT NULL,
    Created datetime NOT NULL DEFAULT (getdate()),
    LastIndexed datetime NOT NULL,
    LastIndexInfo nvarchar(1000) NOT NULL,
    LingoServer int NOT NULL DEFAULT (0),
    LingoTable nvarchar(100) NOT NULL,
    Profile ntext NULL
);

CREATE TABLE Lingo_Servers (
    ID int IDENTITY(1,1) PRIMARY KEY,
    ObName nvarchar(100) NOT NULL,
    MachineName nvarchar(100) NOT NULL,
    Port int NOT NULL,
    ServerTag int NOT NULL DEFAULT (0)
);

CREATE TABLE UnionSearch_Log (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    ClientIp nvarchar(50) NOT NULL,
    ClientIp_B nvarchar(50) NOT NULL,
    ClientIp_C nvarchar(50) NOT NULL,
    ProjectID int NOT NULL,
    IdentifierField nvarchar(200) NOT NULL,
    IdentifierValue nvarchar(200) NOT NULL,
    Retrieve bit NOT NULL,
    ViewRecord bit NOT NULL DEFAULT (0),
    Download bit NOT NULL,
    RecordTitle nvarchar(200) NOT NULL,
    QueryWord nvarchar(50) NOT NULL,
    ExecuteTime datetime NOT NULL
);

CREATE TABLE MyLib_Favorite (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Title nvarchar(200) NOT NULL,
    Memo nvarchar(1000) NOT NULL DEFAULT (''),
    UserID int NOT NULL DEFAULT (0),
    [Open] bit NOT NULL DEFAULT (0),
    ParentID int NOT NULL DEFAULT (0)
);

CREATE TABLE MyLib_FavoriteLiteral (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    ProjectID int NOT NULL DEFAULT (0),
    ProjectType nvarchar(50) NOT NULL DEFAULT (''),
    IdentifierField nvarchar(200) NOT NULL DEFAULT (''),
    IdentifierValue nvarchar(200) NOT NULL DEFAULT (''),
    FavoriteID int NOT NULL DEFAULT (0),
    Title nvarchar(500) NOT NULL DEFAULT (''),
    Content ntext NOT NULL DEFAULT (''),
    FulltextLink nvarchar(500) NOT NULL DEFAULT ('')
);

CREATE TABLE MyLib_FavoriteElement (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID int NOT NULL,
    ElementType int NOT NULL DEFAULT (0),
    ElementID int NOT NULL DEFAULT (0),
    ElementTitle nvarchar(500) NOT NULL DEFAULT ('')
);
