-- BlogWiki database: the tables and the stored procedures the BlogWiki.Poc code calls.
-- Run it in the BlogWiki database on SQL Server (sqlcmd -d BlogWiki -i BlogWiki.sql). The SQL Server
-- stand-in (stubs/SqlServer) loads this same file, so it uses only what SQL Server and SQLite both take:
-- plain column types, INSERT, DELETE, SELECT ... ORDER BY, one statement per ';', batches split by GO.
--
-- The statistics timer job (BlogStatisticJob) passes @UpdateDate as DateTime.Now.ToShortDateString(),
-- text in the server's culture, which does not sort as a date. Each insert therefore also stores Seq, one
-- more than the table's highest, and "the latest day" is the UpdateDate of the row with the highest Seq:
-- the day of the job's last run. A second run on the same day first deletes that day's row for the name,
-- so a day holds one row a name.

CREATE TABLE dbo.Tags (
    Seq        int           NOT NULL,
    TagName    nvarchar(255) NOT NULL,
    TagCnt     int           NOT NULL,
    UpdateDate nvarchar(20)  NOT NULL
)
GO

CREATE TABLE dbo.TeamBlogRank (
    Seq        int            NOT NULL,
    BlogName   nvarchar(255)  NOT NULL,
    BlogUrl    nvarchar(1000) NOT NULL,
    PostCnt    int            NOT NULL,
    UpdateDate nvarchar(20)   NOT NULL
)
GO

CREATE TABLE dbo.NewBlog (
    Seq        int            NOT NULL,
    BlogName   nvarchar(255)  NOT NULL,
    BlogUrl    nvarchar(1000) NOT NULL,
    CreateDate nvarchar(20)   NOT NULL,
    UpdateDate nvarchar(20)   NOT NULL
)
GO

CREATE TABLE dbo.PersonalBlog (
    Seq        int            NOT NULL,
    BlogName   nvarchar(255)  NOT NULL,
    BlogUrl    nvarchar(1000) NOT NULL,
    BlogPoint  int            NOT NULL,
    UpdateDate nvarchar(20)   NOT NULL
)
GO

-- One tag's use count for the day.
CREATE PROCEDURE dbo.up_InsertTags
    @TagName    nvarchar(255),
    @TagCnt     int,
    @UpdateDate nvarchar(20)
AS
DELETE FROM dbo.Tags WHERE TagName = @TagName AND UpdateDate = @UpdateDate;
INSERT INTO dbo.Tags (Seq, TagName, TagCnt, UpdateDate)
    SELECT COALESCE(MAX(Seq), 0) + 1, @TagName, @TagCnt, @UpdateDate FROM dbo.Tags;
GO

-- One team blog's post count for the day.
CREATE PROCEDURE dbo.up_InsertTeamBlogRank
    @BlogName   nvarchar(255),
    @BlogUrl    nvarchar(1000),
    @PostCnt    int,
    @UpdateDate nvarchar(20)
AS
DELETE FROM dbo.TeamBlogRank WHERE BlogName = @BlogName AND UpdateDate = @UpdateDate;
INSERT INTO dbo.TeamBlogRank (Seq, BlogName, BlogUrl, PostCnt, UpdateDate)
    SELECT COALESCE(MAX(Seq), 0) + 1, @BlogName, @BlogUrl, @PostCnt, @UpdateDate FROM dbo.TeamBlogRank;
GO

-- One team blog (BLOG web) seen on the day, with the day it was created.
CREATE PROCEDURE dbo.up_InsertNewBlog
    @BlogName   nvarchar(255),
    @BlogUrl    nvarchar(1000),
    @CreateDate nvarchar(20),
    @UpdateDate nvarchar(20)
AS
DELETE FROM dbo.NewBlog WHERE BlogName = @BlogName AND UpdateDate = @UpdateDate;
INSERT INTO dbo.NewBlog (Seq, BlogName, BlogUrl, CreateDate, UpdateDate)
    SELECT COALESCE(MAX(Seq), 0) + 1, @BlogName, @BlogUrl, @CreateDate, @UpdateDate FROM dbo.NewBlog;
GO

-- One personal blog's score (comments + posts + visits) for the day.
CREATE PROCEDURE dbo.up_InsertPersonalBlog
    @BlogName   nvarchar(255),
    @BlogUrl    nvarchar(1000),
    @BlogPoint  int,
    @UpdateDate nvarchar(20)
AS
DELETE FROM dbo.PersonalBlog WHERE BlogName = @BlogName AND UpdateDate = @UpdateDate;
INSERT INTO dbo.PersonalBlog (Seq, BlogName, BlogUrl, BlogPoint, UpdateDate)
    SELECT COALESCE(MAX(Seq), 0) + 1, @BlogName, @BlogUrl, @BlogPoint, @UpdateDate FROM dbo.PersonalBlog;
GO

-- The tags of the latest day, most used first (BlogSearchBar).
CREATE PROCEDURE dbo.up_SelectInterestTags
AS
SELECT TagName
    FROM dbo.Tags
    WHERE UpdateDate = (SELECT UpdateDate FROM dbo.Tags WHERE Seq = (SELECT MAX(Seq) FROM dbo.Tags))
    ORDER BY TagCnt DESC, TagName;
GO

-- The team blogs of the latest day, most posts first (TeamBlogRank).
CREATE PROCEDURE dbo.up_SelectTeamBlogRank
AS
SELECT BlogName, BlogUrl, PostCnt
    FROM dbo.TeamBlogRank
    WHERE UpdateDate = (SELECT UpdateDate FROM dbo.TeamBlogRank WHERE Seq = (SELECT MAX(Seq) FROM dbo.TeamBlogRank))
    ORDER BY PostCnt DESC, BlogName;
GO
