-- DALDARA database that ReminderService reads: users and their addresses, the attachments still in
-- use, the tasks and payment requests, and the two stored procedures service.cs calls.
CREATE TABLE [dbo].[aspnet_Users] (
    [ApplicationId] uniqueidentifier NOT NULL,
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [UserName] nvarchar(256) NOT NULL
)
GO
CREATE TABLE [dbo].[aspnet_Membership] (
    [ApplicationId] uniqueidentifier NOT NULL,
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Email] nvarchar(256) NULL,
    [Comment] ntext NULL
)
GO
CREATE TABLE [dbo].[TmpAttach] (
    [Path] nvarchar(400) NOT NULL
)
GO
CREATE TABLE [dbo].[PaymentRequest] (
    [PayReqId] int IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL
)
GO
CREATE TABLE [dbo].[Tasks] (
    [TaskId] int IDENTITY(1,1) PRIMARY KEY,
    [UserId] uniqueidentifier NOT NULL,
    [Status] nvarchar(3) NOT NULL,
    [AssignDate] datetime NOT NULL,
    [DocumentId] int NOT NULL,
    [DocumentType] int NOT NULL
)
GO
CREATE PROCEDURE [dbo].[GetTasks] @Status nvarchar(3), @FromDate nvarchar(20), @ToDate nvarchar(20)
AS
SELECT u.UserName AS UserId, t.AssignDate, t.DocumentId, t.DocumentType
FROM [dbo].[Tasks] t INNER JOIN [dbo].[aspnet_Users] u ON u.UserId = t.UserId
WHERE t.Status = @Status AND t.AssignDate BETWEEN CONVERT(datetime, @FromDate) AND CONVERT(datetime, @ToDate)
GO
CREATE PROCEDURE [dbo].[GetPaymentReqPayee] @PayReqId int
AS
SELECT Name FROM [dbo].[PaymentRequest] WHERE PayReqId = @PayReqId
GO
