-- Accounting database that TorveLix fills: the tables and columns Program.cs reads and writes.
-- Load it into the accounting database (config.txt) and into the older database (oldconfig.txt),
-- whose Client table option 9 copies from.
CREATE TABLE [dbo].[_etblGLSegment] (
    [idSegment] int IDENTITY(1,1) PRIMARY KEY,
    [iSegmentNo] int NOT NULL,
    [cCode] nvarchar(50) NOT NULL,
    [cDescription] nvarchar(40) NULL
)
GO
CREATE TABLE [dbo].[Project] (
    [ProjectLink] int IDENTITY(1,1) PRIMARY KEY,
    [ProjectCode] nvarchar(50) NOT NULL,
    [ProjectName] nvarchar(40) NULL,
    [ActiveProject] bit NOT NULL
)
GO
CREATE TABLE [dbo].[Client] (
    [DCLink] int IDENTITY(1,1) PRIMARY KEY,
    [Account] nvarchar(20) NOT NULL,
    [Name] nvarchar(60) NULL,
    [DCBalance] float NULL,
    [fForeignBalance] float NULL
)
GO
CREATE TABLE [dbo].[Accounts] (
    [AccountLink] int IDENTITY(1,1) PRIMARY KEY,
    [Master_Sub_Account] nvarchar(50) NOT NULL,
    [AccountLevel] int NOT NULL,
    [Account] nvarchar(50) NOT NULL,
    [SubAccOfLink] int NOT NULL,
    [Dept] nvarchar(20) NULL,
    [Brch] nvarchar(20) NULL,
    [Account_Type] int NULL,
    [Jr] bit NULL,
    [Description] nvarchar(100) NULL,
    [CaseAcc] nvarchar(20) NULL,
    [ActiveAccount] bit NOT NULL,
    [dAccountsTimeStamp] datetime NULL,
    [cNextChequeNum] nvarchar(20) NULL,
    [iGLSegment0ID] int NULL,
    [iGLSegment1ID] int NULL,
    [iGLSegment2ID] int NULL,
    [iGLSegment3ID] int NULL,
    [iGLSegment4ID] int NULL,
    [iReportCategoryID] int NULL,
    [fBankStatementBalance] float NULL,
    [cExtDescription] nvarchar(255) NULL,
    [iTaxTypeINVID] int NULL,
    [iTaxTypeCRNID] int NULL,
    [iTaxTypeGRVID] int NULL,
    [iTaxTypeRTSID] int NULL,
    [iAllowICSales] bit NULL,
    [iAllowICPurchases] bit NULL
)
GO
