INSERT INTO [dbo].[SRS_ReportLog] ([Operator], [TableGUID], [ReportDate], [Debug])
VALUES (N'{0}', N'{1}', '{2}', '{3}')
