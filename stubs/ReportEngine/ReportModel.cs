// Stand-in for the report engine SDK: the one in-memory report model behind both the engine view
// (ReportDocument) and the client-document view (ISCDReportClientDocument). Not part of the SDK's
// surface; src/ never names it.
using System;
using System.Collections.Generic;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;

namespace ReportEngineStandIn
{
    internal class ReportModel
    {
        internal string Name;
        internal string FileName;
        internal SummaryInfo SummaryInfo = new SummaryInfo();
        internal Database Database = new Database();
        internal DataDefinition DataDefinition = new DataDefinition();
        internal ReportDefinition ReportDefinition = new ReportDefinition();
        internal List<ReportModel> Subreports = new List<ReportModel>();
        internal SubreportLinks Links = new SubreportLinks();
        internal CrystalDecisions.Shared.PaperSize PaperSize;

        private ClientDocument client;
        internal ClientDocument Client { get { return client ?? (client = new ClientDocument(this)); } }

        /// <summary>Replaces the whole model with the report read from the file.</summary>
        internal void Load(string path)
        {
            ReportModel read = ReportFile.Read(path);
            SummaryInfo = read.SummaryInfo;
            Database = read.Database;
            DataDefinition = read.DataDefinition;
            ReportDefinition = read.ReportDefinition;
            Subreports = read.Subreports;
            Links = read.Links;
            PaperSize = read.PaperSize;
            FileName = path;
        }

        internal ReportModel Subreport(string name)
        {
            ReportModel sub = Subreports.Find(s => s.Name == name);
            if (sub == null) throw new ArgumentException("The report has no subreport named " + name);
            return sub;
        }

        internal IEnumerable<Section> AllSections()
        {
            foreach (Area a in ReportDefinition.Areas.Items)
                foreach (Section s in a.Sections.Items)
                    yield return s;
        }

        internal List<ReportObject> AllObjects()
        {
            List<ReportObject> all = new List<ReportObject>();
            foreach (Section s in AllSections()) all.AddRange(s.ReportObjects.Items);
            return all;
        }

        /// <summary>The object with that name, or null.</summary>
        internal ReportObject FindObject(string name)
        {
            return AllObjects().Find(o => o.Name == name);
        }

        /// <summary>The section that holds the object itself, else one holding an object of its name.</summary>
        internal Section SectionOf(ReportObject o)
        {
            foreach (Section s in AllSections())
                if (s.ReportObjects.Items.Contains(o)) return s;
            foreach (Section s in AllSections())
                if (s.ReportObjects.Items.Exists(x => x.Name == o.Name)) return s;
            throw new ArgumentException("The report holds no report object named " + o.Name);
        }

        /// <summary>The model's table with that alias (case ignored): callers hold copies only.</summary>
        internal Table FindTable(string alias)
        {
            Table table = Database.Tables.FindTableByAlias(alias);
            if (table == null) throw new ArgumentException("The report holds no table with alias " + alias);
            return table;
        }

        internal void RenameInLinks(string oldAlias, string newAlias)
        {
            foreach (TableLink l in Database.TableLinks.Items)
            {
                if (TableLink.Is(l.SourceTableAlias, oldAlias)) l.SourceTableAlias = newAlias;
                if (TableLink.Is(l.TargetTableAlias, oldAlias)) l.TargetTableAlias = newAlias;
            }
        }
    }
}
