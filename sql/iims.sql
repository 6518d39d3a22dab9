-- iims: circulation (Cir_*) and cataloguing (Bib_*)

CREATE TABLE Cir_Codebar (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookSn nvarchar(20) NOT NULL UNIQUE,
    CataID int NOT NULL,
    DatabaseID int NOT NULL,
    PositionID nvarchar(50) NULL,
    State int NOT NULL DEFAULT (0),
    RegTime datetime NULL
);

CREATE TABLE Cir_Lib_Pos (
    libcode nvarchar(50) NOT NULL PRIMARY KEY,
    libname nvarchar(100) NOT NULL
);

CREATE TABLE Cir_Usr (
    UserID nvarchar(20) NOT NULL PRIMARY KEY,
    Money float NOT NULL DEFAULT (0),
    State nvarchar(20) NOT NULL DEFAULT ('正常')
);

CREATE TABLE Cir_Usr_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID nvarchar(20) NOT NULL,
    Action nvarchar(50) NOT NULL,
    ActionTime datetime NOT NULL,
    Operator nvarchar(50) NOT NULL
);

CREATE TABLE Cir_Bespeak (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID nvarchar(20) NOT NULL
);

CREATE TABLE Cir_Loan (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookSn nvarchar(20) NOT NULL,
    UserID nvarchar(20) NOT NULL,
    EndDate datetime NOT NULL
);

CREATE TABLE Cir_Loan_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookSn nvarchar(20) NOT NULL,
    UserID nvarchar(20) NOT NULL,
    Action nvarchar(50) NOT NULL,
    ActionTime datetime NOT NULL,
    Operator nvarchar(50) NOT NULL
);

CREATE TABLE Cir_Stow_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookSn nvarchar(20) NOT NULL,
    Memo nvarchar(200) NULL,
    Action nvarchar(50) NOT NULL,
    ActionTime datetime NOT NULL,
    Operator nvarchar(50) NOT NULL
);

CREATE TABLE Cir_Fine_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID nvarchar(20) NOT NULL,
    Reason nvarchar(200) NOT NULL,
    FTime datetime NOT NULL,
    FMoney float NOT NULL,
    Operator nvarchar(50) NOT NULL
);

-- cataloguing: MARC records, brief catalogues (read by column position: keep the order; a brief
-- catalogue row takes the ItemID of its MARC record), index tables

CREATE TABLE Bib_Marc_Book (
    ItemID int IDENTITY(1,1) PRIMARY KEY,
    MarcData ntext NULL
);

CREATE TABLE Bib_Marc_Periodical (
    ItemID int IDENTITY(1,1) PRIMARY KEY,
    MarcData ntext NULL
);

CREATE TABLE Bib_Marc_Tpt_Book (
    ItemID int IDENTITY(1,1) PRIMARY KEY,
    MarcData ntext NULL
);

CREATE TABLE Bib_Marc_Tpt_Periodical (
    ItemID int IDENTITY(1,1) PRIMARY KEY,
    MarcData ntext NULL
);

CREATE TABLE Bib_Sc_Book (
    ItemID int NOT NULL PRIMARY KEY,
    Identifier nvarchar(50) NULL,
    ISBN nvarchar(50) NULL,
    Title nvarchar(500) NULL,
    Author nvarchar(500) NULL,
    PubCity nvarchar(100) NULL,
    Publisher nvarchar(200) NULL,
    PubDate nvarchar(50) NULL,
    CLC nvarchar(100) NULL,
    Copies int NULL,
    Dimension nvarchar(50) NULL,
    Edition nvarchar(100) NULL,
    Pages nvarchar(100) NULL,
    Price nvarchar(50) NULL
);

CREATE TABLE Bib_Sc_Periodical (
    ItemID int NOT NULL PRIMARY KEY,
    Title nvarchar(500) NULL,
    Creator nvarchar(200) NULL,
    PubCity nvarchar(100) NULL,
    Publisher nvarchar(200) NULL,
    PubAddress nvarchar(200) NULL,
    Nation nvarchar(50) NULL,
    Editor nvarchar(500) NULL,
    ISSN nvarchar(50) NULL,
    CN nvarchar(50) NULL,
    Cycle nvarchar(10) NULL,
    Count nvarchar(50) NULL,
    GetWay nvarchar(50) NULL,
    Language nvarchar(50) NULL,
    CLC nvarchar(100) NULL,
    OrderNum nvarchar(50) NULL,
    fOrderNum nvarchar(50) NULL,
    Account nvarchar(100) NULL,
    Bank nvarchar(200) NULL,
    Issue nvarchar(50) NULL,
    Copies int NULL
);

CREATE TABLE Bib_CODEN (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_ISBN (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_ISSN (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Title (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Publish (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Class (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    FieldCode nvarchar(10) NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Subject (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    FieldCode nvarchar(10) NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Contributor (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    FieldCode nvarchar(10) NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Title_Extend (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BookID int NOT NULL,
    FieldCode nvarchar(10) NOT NULL,
    TagText nvarchar(500) NOT NULL
);

CREATE TABLE Bib_Work_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    ItemID int NOT NULL,
    BaseID int NOT NULL,
    Operator nvarchar(50) NOT NULL
);

CREATE TABLE Bib_BookNumber (
    ClassCode nvarchar(50) NOT NULL PRIMARY KEY,
    BookNumber int NOT NULL
);
