-- A small MetaViewer Enterprise 7.0 database, in SQLite's dialect, for the SQL Server stand-in.
CREATE TABLE [System] ([Company] NVARCHAR(100), [AppName] NVARCHAR(100), [DBVersion] NVARCHAR(20), [DBVersionEnh] NVARCHAR(20), [SharedPath] NVARCHAR(260));
INSERT INTO [System] VALUES ('Contoso Manufacturing', 'MetaViewer', '7.00', '23.0', '\\contoso\metaviewer');

CREATE TABLE [UserInfo] ([UserID] INT, [UserName] NVARCHAR(50), [SIDType] INT);
INSERT INTO [UserInfo] VALUES (1, 'admin', 0), (2, 'clerk', 0), (3, 'CONTOSO\ap', 1);

CREATE TABLE [UserProfile] ([UserProfileID] INT, [ProfileName] NVARCHAR(50));
INSERT INTO [UserProfile] VALUES (1, 'AP Clerk'), (2, 'AP Manager'), (3, 'Controller'), (4, 'Auditor');

CREATE TABLE [DocClass] ([TypeID] INT, [ClassName] NVARCHAR(50), [Form] NVARCHAR(50), [Active] INT, [Notes] NVARCHAR(255), [ArchAddr] NVARCHAR(255));
INSERT INTO [DocClass] VALUES
    (1, 'AP Invoices', 'APInvoice', -1, 'Vendor invoices routed for approval.', NULL),
    (2, 'Legal Contracts', NULL, 0, NULL, NULL),
    (3, 'Check Archive', NULL, -1, NULL, '\\contoso\archive\checks'),
    (4, 'Old Scans', NULL, 0, NULL, '\\contoso\archive\scans');

CREATE TABLE [Document] ([DocID] INT, [TypeID] INT, [CreateDate] DATETIME, [LastRoute] INT);
INSERT INTO [Document] VALUES
    (1, 1, '2019-03-14 09:30:00', 1),
    (2, 1, '2021-06-01 10:00:00', 2),
    (3, 1, '2021-07-15 11:45:00', 2),
    (4, 1, '2024-11-30 16:20:00', 3),
    (5, 2, '2024-02-02 08:00:00', 1);

CREATE TABLE [Route] ([TypeID] INT, [RouteNum] INT, [StepName] NVARCHAR(50), [Conditional] INT, [CondExpr] NVARCHAR(255), [CondFail] INT,
    [Form] NVARCHAR(50), [Icon] NVARCHAR(50), [Migrate] INT, [NewStop] INT, [NextStop] NVARCHAR(255), [SizeX] INT, [SizeY] INT, [StartX] INT, [StartY] INT);
INSERT INTO [Route] VALUES
    (1, 1, 'Scan', 0, NULL, 0, 'APInvoice', 'scanner', 0, -1, '2', 1500, 1500, 1500, 3000),
    (1, 2, 'Approve', 1, 'Amount > 1000', 3, 'APInvoice', 'approve', 0, 0, '3,1', 1500, 1500, 6000, 3000),
    (1, 3, 'Post', 0, NULL, 0, NULL, 'post', 0, 0, NULL, 1500, 1500, 10500, 3000),
    (2, 1, 'Review', 0, NULL, 0, NULL, 'review', 0, -1, NULL, 1500, 1500, 1500, 3000);

CREATE TABLE [Task] ([TaskID] INT, [TaskName] NVARCHAR(50), [Descr] NVARCHAR(255));
INSERT INTO [Task] VALUES (10, 'Email', 'Sends an email.');

CREATE TABLE [TaskTemp] ([TaskID] INT, [TempName] NVARCHAR(50), [Descr] NVARCHAR(255), [TypeID] INT, [RouteStep] INT, [SRouteStep] INT, [FRouteStep] INT,
    [Implmt] NVARCHAR(255), [ImplType] INT, [InputParams] NVARCHAR(255), [Type] INT, [DocSelect] INT, [Enabled] INT);
INSERT INTO [TaskTemp] VALUES
    (10, 'Notify Approver', 'Emails the approver.', 1, 2, 3, 1, 'NotifyApprover', 0, 'to=manager', 1, 1, 0),
    (11, 'Archive Copy', NULL, 1, 2, 0, 0, 'MV.Archive', 1, NULL, 7, 0, -1);
