-- The VisualGroups tables the admin pages (010) and their module VGglobal (016) read and write (SQL Server).
CREATE TABLE [dbo].[svg_ta_globalsettings] (
    [settingid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [settingname] nvarchar(100) NOT NULL,
    [settingvalue] nvarchar(max) NULL,
    [settingbinvalue] varbinary(max) NULL,
    [settingbigbinvalue] varbinary(max) NULL
);
CREATE TABLE [dbo].[svg_ta_swyxusers] (
    [swyxuserid] int NOT NULL PRIMARY KEY,
    [swyxusername] nvarchar(100) NULL
);
CREATE TABLE [dbo].[svg_ta_users] (
    [userid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [swyxuserid] int NOT NULL,
    [name] nvarchar(100) NULL,
    [aftercalltimemode] int NULL,
    [skin] nvarchar(100) NULL,
    [active] int NOT NULL DEFAULT 1
);
CREATE TABLE [dbo].[svg_ta_queuenames] (
    [queuenameid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [swyxuserid] int NULL,
    [language] int NULL,
    [active] int NOT NULL DEFAULT 1
);
CREATE TABLE [dbo].[svg_ta_queuemembers] (
    [userid] int NOT NULL,
    [queuenameid] int NOT NULL,
    [skilllevel] int NOT NULL DEFAULT -1
);
CREATE TABLE [dbo].[svg_ta_userskills] ([skillid] int NOT NULL, [userid] int NOT NULL);
CREATE TABLE [dbo].[svg_ta_queueskills] ([skillid] int NOT NULL, [queuenameid] int NOT NULL);
CREATE TABLE [dbo].[svg_ta_queuecallcategories] ([callcategoryid] int NOT NULL, [queuenameid] int NOT NULL);
CREATE TABLE [dbo].[svg_ta_reportqueues] ([reportid] int NOT NULL, [queuenameid] int NOT NULL);
CREATE TABLE [dbo].[svg_ta_wallboardqueues] ([wallboardid] int NOT NULL, [queuenameid] int NOT NULL);
CREATE TABLE [dbo].[svg_ta_wallboardusers] ([wallboardid] int NOT NULL, [userid] int NOT NULL);
