// Stand-in for the report engine SDK: the engine view (ReportDocument, its subreports, report
// objects with fonts, colours and ObjectFormat, print options) and the shared enums. The view
// keeps no state of its own: it reads and writes the one report model, finding report objects by
// name each time, so it sees every change made through the client document.
using System;
using System.Collections.Generic;
using System.Drawing;
using CrystalDecisions.ReportAppServer.ClientDoc;
using ReportEngineStandIn;
using Ras = CrystalDecisions.ReportAppServer.ReportDefModel;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// Holds only three of the paper sizes that the library's PaperSize offers.
    /// </summary>
    public enum PaperSize { DefaultPaperSize, PaperLetter, PaperA4 }

    // Same order as the client document's CrAlignmentEnum, so the two convert by value.
    public enum Alignment { DefaultAlign, LeftAlign, HorizontalCenterAlign, RightAlign, Justified, Decimal }

    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    using CrystalDecisions.Shared;

    public class EngineObjectBase : IDisposable
    {
        /// <summary>
        /// Releases nothing in this stub, unlike the library, where disposing an engine object
        /// frees the engine resources it holds.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class PrintOptions
    {
        private readonly ReportModel model;
        internal PrintOptions(ReportModel model) { this.model = model; }

        public PaperSize PaperSize { get { return model.PaperSize; } set { model.PaperSize = value; } }
    }

    public class ReportDocument : EngineObjectBase
    {
        internal readonly ReportModel Model;

        public ReportDocument() : this(new ReportModel()) { }
        internal ReportDocument(ReportModel model) { Model = model; }

        /// <summary>Reads a report file in the stand-in's format (see ReportFile.cs).</summary>
        public void Load(string filename) { Model.Load(filename); }

        public string FileName { get { return Model.FileName; } }
        /// <summary>The subreport's name; null for a main report.</summary>
        public string Name { get { return Model.Name; } }
        public ISCDReportClientDocument ReportClientDocument { get { return Model.Client; } }
        public Subreports Subreports { get { return new Subreports(Model); } }
        public ReportDefinition ReportDefinition { get { return new ReportDefinition(Model); } }
        public PrintOptions PrintOptions { get { return new PrintOptions(Model); } }

        // The model is kept as it is.
        public void Refresh() { }
        /// <summary>
        /// Checks nothing in this stub, unlike the library, which checks the report's tables
        /// against the database they point to.
        /// </summary>
        public void VerifyDatabase() { }
        /// <summary>
        /// Does nothing in this stub, so the document stays usable after Close, unlike the library,
        /// which closes the report and releases it.
        /// </summary>
        public void Close() { }
    }

    public class Subreports : ItemCollection<ReportDocument>
    {
        private readonly ReportModel model;

        internal Subreports(ReportModel model)
        {
            this.model = model;
            foreach (ReportModel sub in model.Subreports) Items.Add(new ReportDocument(sub));
        }

        public ReportDocument this[string name] { get { return new ReportDocument(model.Subreport(name)); } }
    }

    public class ReportDefinition
    {
        private readonly ReportModel model;
        internal ReportDefinition(ReportModel model) { this.model = model; }

        public ReportObjects ReportObjects { get { return new ReportObjects(model); } }
    }

    public class ReportObjects : ItemCollection<ReportObject>
    {
        private readonly ReportModel model;

        internal ReportObjects(ReportModel model)
        {
            this.model = model;
            foreach (Ras.ReportObject o in model.AllObjects()) Items.Add(ReportObject.View(model, o));
        }

        public ReportObject this[string name]
        {
            get
            {
                Ras.ReportObject o = model.FindObject(name);
                if (o == null) throw new ArgumentException("The report holds no report object named " + name);
                return ReportObject.View(model, o);
            }
        }
    }

    /// <summary>A report object found by name in the model each time it is used.</summary>
    public class ReportObject : EngineObjectBase
    {
        private readonly ReportModel model;
        private readonly string name;

        internal ReportObject(ReportModel model, string name) { this.model = model; this.name = name; }

        internal static ReportObject View(ReportModel model, Ras.ReportObject o)
        {
            if (o is Ras.TextObject) return new TextObject(model, o.Name);
            if (o is Ras.FieldObject) return new FieldObject(model, o.Name);
            return new ReportObject(model, o.Name);
        }

        internal Ras.ReportObject Current
        {
            get
            {
                Ras.ReportObject o = model.FindObject(name);
                if (o == null) throw new InvalidOperationException("The report no longer holds a report object named " + name);
                return o;
            }
        }

        /// <summary>The format of the object that holds this name now.</summary>
        public ObjectFormat ObjectFormat { get { return new ObjectFormat(Current.Format); } }
        public Font Font { get { return Current.Font; } }
        public Color Color { get { return Current.Color; } set { Current.Color = value; } }
        public void ApplyFont(Font font) { Current.Font = font; }
    }

    public class FieldObject : ReportObject
    {
        internal FieldObject(ReportModel model, string name) : base(model, name) { }
    }

    public class TextObject : ReportObject
    {
        internal TextObject(ReportModel model, string name) : base(model, name) { }
    }

    public class ObjectFormat : EngineObjectBase
    {
        private readonly Ras.ObjectFormat format;
        internal ObjectFormat(Ras.ObjectFormat format) { this.format = format; }

        public Alignment HorizontalAlignment
        {
            get { return (Alignment)(int)format.HorizontalAlignment; }
            set { format.HorizontalAlignment = (Ras.CrAlignmentEnum)(int)value; }
        }
        public bool EnableSuppress { get { return format.EnableSuppress; } set { format.EnableSuppress = value; } }
        public bool EnableKeepTogether { get { return format.EnableKeepTogether; } set { format.EnableKeepTogether = value; } }
        public bool EnableCloseAtPageBreak { get { return format.EnableCloseAtPageBreak; } set { format.EnableCloseAtPageBreak = value; } }
        public bool EnableCanGrow { get { return format.EnableCanGrow; } set { format.EnableCanGrow = value; } }
        public string CssClass { get { return format.CssClass; } set { format.CssClass = value; } }
    }
}
