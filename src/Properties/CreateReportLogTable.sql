IF OBJECT_ID(N'[dbo].[SRS_ReportLog]') IS NULL
CREATE TABLE [dbo].[SRS_ReportLog] (
    [Operator] [nvarchar](128) NOT NULL,
    [TableGUID] [nvarchar](128) NOT NULL,
    [ReportDate] [char](8) NOT NULL,
    [Debug] [char](1) NOT NULL
)
