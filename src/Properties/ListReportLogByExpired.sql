SELECT [TableGUID] FROM [dbo].[SRS_ReportLog]
WHERE [Operator] = N'{0}' AND [ReportDate] < CONVERT(char(8), GETDATE(), 112) AND [Debug] = 'N'
