-- A MetaViewer database of before 6.8: no [DBVersionEnh], Mup_UserProfile instead of UserProfile, and no DocClass.
CREATE TABLE [System] ([Company] NVARCHAR(100), [AppName] NVARCHAR(100), [DBVersion] NVARCHAR(20), [SharedPath] NVARCHAR(260));
INSERT INTO [System] VALUES ('Fabrikam', 'MetaViewer ES', '6.50', '\\fabrikam\mv');

CREATE TABLE [Mup_UserProfile] ([UserProfileID] INT);
INSERT INTO [Mup_UserProfile] VALUES (1), (2);
