// Stand-in for the report engine SDK: the client-document view of the report model and its
// controllers. Every edit acts on the one model that the engine view (ReportDocument) reads by
// name. No report server and no database are reached; printing writes one line to the console.
//
// A Database handed out (ISCDReportClientDocument.Database, DatabaseController.Database,
// DataDefController.Database, SubreportController.GetSubreportDatabase, the same on a
// SubreportClientDocument) is a deep copy of the model's database as it is at that moment: edits
// made on the copy (TableLinks.RemoveAll(), setting Tables[i].Alias) do not reach the model, and
// a copy taken earlier does not show later changes. The model changes only through the
// controller methods, which find its table by alias and its link by aliases and fields.
using System;
using System.Collections.Generic;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using ReportEngineStandIn;

namespace CrystalDecisions.ReportAppServer.ClientDoc
{
    public class SummaryInfo
    {
        public string Title { get; set; }
    }

    public interface ISCDReportClientDocument
    {
        DatabaseController DatabaseController { get; }
        DataDefController DataDefController { get; }
        ReportDefController ReportDefController { get; }
        SubreportController SubreportController { get; }
        PrintOutputController PrintOutputController { get; }
        ReportDefinition ReportDefinition { get; }
        SummaryInfo SummaryInfo { get; }
        Database Database { get; }
        /// <summary>Recorded only: no report server is reached.</summary>
        string ReportAppServer { get; set; }
        void Open(ref object documentPath, int options);
        void VerifyDatabase();
        void RefreshReportDocument();
    }

    internal class ClientDocument : ISCDReportClientDocument
    {
        private readonly ReportModel model;

        internal ClientDocument(ReportModel model)
        {
            this.model = model;
            DatabaseController = new DatabaseController(model);
            DataDefController = new DataDefController(model);
            ReportDefController = new ReportDefController(model);
            SubreportController = new SubreportController(model);
            PrintOutputController = new PrintOutputController(model);
        }

        public DatabaseController DatabaseController { get; private set; }
        public DataDefController DataDefController { get; private set; }
        public ReportDefController ReportDefController { get; private set; }
        public SubreportController SubreportController { get; private set; }
        public PrintOutputController PrintOutputController { get; private set; }
        public ReportDefinition ReportDefinition { get { return model.ReportDefinition; } }
        public SummaryInfo SummaryInfo { get { return model.SummaryInfo; } }
        /// <summary>A copy of the model's database as it is now.</summary>
        public Database Database { get { return model.Database.Copy(); } }
        public string ReportAppServer { get; set; }

        public void Open(ref object documentPath, int options) { model.Load(Convert.ToString(documentPath)); }

        // The model is kept as it is.
        public void VerifyDatabase() { }
        public void RefreshReportDocument() { }
    }
}

namespace CrystalDecisions.ReportAppServer.Controllers
{
    public class DatabaseController
    {
        private readonly ReportModel model;
        internal DatabaseController(ReportModel model) { this.model = model; }

        /// <summary>A copy of the model's database as it is now.</summary>
        public Database Database { get { return model.Database.Copy(); } }

        /// <summary>
        /// Moves the table with curTable's alias: name, qualified name and a copy of the connection
        /// info come from newTable; its fields and its own alias stay (newTable.Alias is not read).
        /// </summary>
        public void SetTableLocation(Table curTable, Table newTable)
        {
            Table table = model.FindTable(curTable.Alias);
            table.Name = newTable.Name;
            table.QualifiedName = newTable.QualifiedName;
            table.ConnectionInfo = newTable.ConnectionInfo == null ? new ConnectionInfo() : newTable.ConnectionInfo.Clone(true);
        }

        /// <summary>Drops the table with that alias and every link that names it.</summary>
        public void RemoveTable(string alias)
        {
            Table table = model.Database.Tables.FindTableByAlias(alias);
            if (table == null) throw new ArgumentException("The report holds no table with alias " + alias);
            model.Database.Tables.Items.Remove(table);
            model.Database.TableLinks.Items.RemoveAll(l =>
                string.Equals(l.SourceTableAlias, alias, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(l.TargetTableAlias, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a copy of the link; both aliases must name tables of the report. A link already
        /// joining the same two tables (either way round) is replaced: one link a table pair.
        /// </summary>
        public void AddTableLink(TableLink link)
        {
            foreach (string alias in new[] { link.SourceTableAlias, link.TargetTableAlias })
                if (model.Database.Tables.FindTableByAlias(alias) == null)
                    throw new ArgumentException("The table link names no table of the report: " + alias);
            List<TableLink> links = model.Database.TableLinks.Items;
            int i = links.FindIndex(l => l.Joins(link.SourceTableAlias, link.TargetTableAlias));
            if (i < 0) links.Add(link.Copy());
            else links[i] = link.Copy();
        }

        /// <summary>Removes the link with the same aliases, fields and join type.</summary>
        public void RemoveTableLink(TableLink link)
        {
            List<TableLink> links = model.Database.TableLinks.Items;
            int i = links.FindIndex(l => l.SameAs(link));
            if (i < 0) throw new ArgumentException("The report holds no such table link");
            links.RemoveAt(i);
        }

        /// <summary>Renames the table with table's alias; its links follow.</summary>
        public void ModifyTableAlias(Table table, string newAlias)
        {
            Table found = model.FindTable(table.Alias);
            model.RenameInLinks(found.Alias, newAlias);
            found.Alias = newAlias;
        }

        /// <summary>
        /// Logs on: every table of this report takes the server (attribute QE_ServerDescription),
        /// the database (QE_DatabaseName), the user name and the password.
        /// </summary>
        public void LogonEx(string server, string database, string userName, string password)
        {
            foreach (Table t in model.Database.Tables.Items)
            {
                t.ConnectionInfo.Attributes["QE_ServerDescription"] = server;
                t.ConnectionInfo.Attributes["QE_DatabaseName"] = database;
                t.ConnectionInfo.UserName = userName;
                t.ConnectionInfo.Password = password;
            }
        }
    }

    public class FormulaFieldController
    {
        private readonly ReportModel model;
        internal FormulaFieldController(ReportModel model) { this.model = model; }

        public void Modify(FormulaField oldField, FormulaField newField)
        {
            List<FormulaField> fields = model.DataDefinition.FormulaFields.Items;
            int i = fields.IndexOf(oldField);
            if (i < 0) i = fields.FindIndex(f => f.Name == oldField.Name);
            if (i < 0) throw new ArgumentException("The report holds no formula field named " + oldField.Name);
            fields[i] = newField;
        }
    }

    public class DataDefController
    {
        private readonly ReportModel model;
        internal DataDefController(ReportModel model) { this.model = model; FormulaFieldController = new FormulaFieldController(model); }

        /// <summary>A copy of the model's database as it is now.</summary>
        public Database Database { get { return model.Database.Copy(); } }
        public DataDefinition DataDefinition { get { return model.DataDefinition; } }
        public FormulaFieldController FormulaFieldController { get; private set; }
    }

    public class ReportObjectController
    {
        private readonly ReportModel model;
        internal ReportObjectController(ReportModel model) { this.model = model; }

        /// <summary>A new collection of the report's objects as they are now.</summary>
        public ReportObjects GetAllReportObjects()
        {
            ReportObjects all = new ReportObjects();
            all.Items.AddRange(model.AllObjects());
            return all;
        }

        public void Add(ReportObject reportObject, Section section, int index)
        {
            if (section == null) throw new ArgumentNullException("section");
            reportObject.SectionName = section.Name;
            section.ReportObjects.Items.Insert(Math.Max(0, Math.Min(index, section.ReportObjects.Count)), reportObject);
        }

        public void Remove(ReportObject reportObject)
        {
            List<ReportObject> objects = model.SectionOf(reportObject).ReportObjects.Items;
            int i = objects.IndexOf(reportObject);
            objects.RemoveAt(i >= 0 ? i : objects.FindIndex(o => o.Name == reportObject.Name));
        }

        /// <summary>Puts newObject in the place of oldObject.</summary>
        public void Modify(ReportObject oldObject, ReportObject newObject)
        {
            Section section = model.SectionOf(oldObject);
            List<ReportObject> objects = section.ReportObjects.Items;
            int i = objects.IndexOf(oldObject);
            if (i < 0) i = objects.FindIndex(o => o.Name == oldObject.Name);
            newObject.SectionName = section.Name;
            objects[i] = newObject;
        }
    }

    public class ReportSectionController
    {
        private readonly ReportModel model;
        internal ReportSectionController(ReportModel model) { this.model = model; }

        public void Add(Section section, Area area, int index)
        {
            area.Sections.Items.Insert(Math.Max(0, Math.Min(index, area.Sections.Count)), section);
        }

        public void Remove(Section section)
        {
            foreach (Area a in model.ReportDefinition.Areas.Items)
                if (a.Sections.Items.Remove(section)) return;
            foreach (Area a in model.ReportDefinition.Areas.Items)
            {
                int i = a.Sections.Items.FindIndex(s => s.Name == section.Name);
                if (i >= 0) { a.Sections.Items.RemoveAt(i); return; }
            }
            throw new ArgumentException("The report holds no section named " + section.Name);
        }
    }

    public class ReportDefController
    {
        private readonly ReportModel model;

        internal ReportDefController(ReportModel model)
        {
            this.model = model;
            ReportObjectController = new ReportObjectController(model);
            ReportSectionController = new ReportSectionController(model);
        }

        public ReportDefinition ReportDefinition { get { return model.ReportDefinition; } }
        public ReportObjectController ReportObjectController { get; private set; }
        public ReportSectionController ReportSectionController { get; private set; }

        public void ModifyChartObject(ChartObject oldChart, ChartObject newChart) { ReportObjectController.Modify(oldChart, newChart); }
    }

    public class SubreportClientDocument
    {
        internal SubreportClientDocument(ReportModel model)
        {
            DatabaseController = new DatabaseController(model);
            DataDefController = new DataDefController(model);
            ReportDefController = new ReportDefController(model);
        }

        public DatabaseController DatabaseController { get; private set; }
        public DataDefController DataDefController { get; private set; }
        public ReportDefController ReportDefController { get; private set; }
    }

    public class SubreportController
    {
        private readonly ReportModel model;
        internal SubreportController(ReportModel model) { this.model = model; }

        public SubreportClientDocument GetSubreport(string name) { return new SubreportClientDocument(model.Subreport(name)); }
        /// <summary>A copy of the subreport's database as it is now.</summary>
        public Database GetSubreportDatabase(string name) { return model.Subreport(name).Database.Copy(); }

        /// <summary>A copy of the subreport's links as they are now.</summary>
        public SubreportLinks GetSubreportLinks(string name) { return model.Subreport(name).Links.Copy(); }
        public void SetSubreportLinks(string name, SubreportLinks links) { model.Subreport(name).Links = links.Copy(); }

        public void SetTableLocation(string name, Table curTable, Table newTable)
        {
            new DatabaseController(model.Subreport(name)).SetTableLocation(curTable, newTable);
        }
    }

    public class PrintReportOptions
    {
        internal readonly List<int[]> PageRanges = new List<int[]>();

        public string PrinterName { get; set; }
        public string JobTitle { get; set; }
        public int NumberOfCopies { get; set; }
        public bool Collated { get; set; }

        public void AddPrinterPageRange(int startPage, int endPage) { PageRanges.Add(new[] { startPage, endPage }); }
    }

    public class PrintReportOptionsClass : PrintReportOptions { }

    public class PrintOutputController
    {
        private readonly ReportModel model;
        internal PrintOutputController(ReportModel model) { this.model = model; }

        /// <summary>In place of a printer: writes one line naming the job and its settings.</summary>
        public void PrintReport(PrintReportOptions options)
        {
            List<string> ranges = options.PageRanges.ConvertAll(r => r[0] + "-" + r[1]);
            Console.WriteLine("PRINT title=\"{0}\" printer=\"{1}\" copies={2} collated={3} pages={4}",
                options.JobTitle, options.PrinterName, options.NumberOfCopies, options.Collated,
                ranges.Count == 0 ? "all" : string.Join(",", ranges));
        }
    }
}
