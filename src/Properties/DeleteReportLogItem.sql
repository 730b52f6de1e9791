DELETE FROM [dbo].[SRS_ReportLog] WHERE [TableGUID] = N'{0}'
