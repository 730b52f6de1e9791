// Stand-in for the report engine SDK: the layout side of the in-memory report model (areas,
// sections, report objects, their formats and condition formulas, paragraphs, subreport links).
// Only what src/ calls, written from those calls. src/ asks for deep copies only.
using System;
using System.Collections.Generic;
using System.Drawing;
using ReportEngineStandIn;

namespace CrystalDecisions.ReportAppServer.ReportDefModel
{
    public enum CrReportObjectKindEnum
    {
        crReportObjectKindFieldObject = 1,
        crReportObjectKindTextObject = 2,
        // src/ names a chart by both of these, so they are one value.
        crReportObjectKindChart = 3,
        crReportObjectKindChartObject = 3,
        crReportObjectKindSubreport = 4
    }

    public enum CrAlignmentEnum
    {
        crAlignmentDefault, crAlignmentLeft, crAlignmentHorizontalCenter, crAlignmentRight,
        crAlignmentJustified, crAlignmentDecimal
    }

    /// <summary>src/ names no kind: it only copies an area's kind to a section it adds.</summary>
    public enum CrSectionAreaKindEnum { }

    public enum CrParagraphElementKindEnum { crParagraphElementKindText, crParagraphElementKindField }

    /// <summary>src/ names the twelve object formula slots by number (0 to 11) only.</summary>
    public enum CrObjectFormatConditionFormulaTypeEnum { }

    public enum CrSectionAreaFormatConditionFormulaTypeEnum
    {
        crSectionAreaConditionFormulaTypeEnableSuppress,
        crSectionAreaConditionFormulaTypeEnableSuppressIfBlank,
        crSectionAreaConditionFormulaTypeEnableKeepTogether,
        crSectionAreaConditionFormulaTypeEnableNewPageBefore,
        crSectionAreaConditionFormulaTypeEnableNewPageAfter,
        crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage,
        crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter,
        crSectionAreaConditionFormulaTypeEnableUnderlaySection,
        crSectionAreaConditionFormulaTypeEnableHideForDrillDown,
        crSectionAreaConditionFormulaTypeEnableClampPageFooter,
        crSectionAreaConditionFormulaTypeBackgroundColor,
        crSectionAreaConditionFormulaTypePageOrientation,
        crSectionAreaConditionFormulaTypeCssClass
    }

    public class ConditionFormula
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Condition formulas by type; reading a type that has none gives an empty formula. Count is
    /// the number of types that hold text.
    /// </summary>
    public class ConditionFormulas<TType>
    {
        private readonly Dictionary<TType, ConditionFormula> formulas = new Dictionary<TType, ConditionFormula>();

        public ConditionFormula this[TType type]
        {
            get
            {
                ConditionFormula f;
                if (!formulas.TryGetValue(type, out f)) formulas[type] = f = new ConditionFormula();
                return f;
            }
        }

        public ConditionFormulas<TType> Formula { get { return this; } }

        public int Count
        {
            get { int n = 0; foreach (ConditionFormula f in formulas.Values) if (!string.IsNullOrEmpty(f.Text)) n++; return n; }
        }

        internal ConditionFormulas<TType> Copy()
        {
            ConditionFormulas<TType> copy = new ConditionFormulas<TType>();
            foreach (KeyValuePair<TType, ConditionFormula> e in formulas) copy.formulas[e.Key] = new ConditionFormula { Text = e.Value.Text };
            return copy;
        }
    }

    public class ObjectFormat
    {
        public CrAlignmentEnum HorizontalAlignment { get; set; }
        public ConditionFormulas<CrObjectFormatConditionFormulaTypeEnum> ConditionFormulas { get; private set; } = new ConditionFormulas<CrObjectFormatConditionFormulaTypeEnum>();
        // Read and written through the engine view's ObjectFormat only.
        internal bool EnableSuppress { get; set; }
        internal bool EnableKeepTogether { get; set; }
        internal bool EnableCloseAtPageBreak { get; set; }
        internal bool EnableCanGrow { get; set; }
        internal string CssClass { get; set; }

        internal ObjectFormat Copy()
        {
            ObjectFormat copy = (ObjectFormat)MemberwiseClone();
            copy.ConditionFormulas = ConditionFormulas.Copy();
            return copy;
        }
    }

    public interface ISCRReportObject
    {
        string Name { get; set; }
        CrReportObjectKindEnum Kind { get; }
        ObjectFormat Format { get; set; }
    }

    public abstract class ReportObject : ISCRReportObject
    {
        private ObjectFormat format = new ObjectFormat();

        public string Name { get; set; }
        public abstract CrReportObjectKindEnum Kind { get; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>Name of the section that holds the object.</summary>
        public string SectionName { get; set; }

        /// <summary>Each object owns its format: setting one stores a copy of it.</summary>
        public ObjectFormat Format
        {
            get { return format; }
            set { format = value == null ? new ObjectFormat() : value.Copy(); }
        }

        // Read and written through the engine view (fonts and colours).
        internal Font Font { get; set; }
        internal Color Color { get; set; }

        /// <summary>
        /// The deep argument is ignored here: every clone copies the format, and the subclasses
        /// also copy paragraphs or chart texts, whereas the engine's Clone(false) gives a shallow
        /// copy.
        /// </summary>
        public virtual ReportObject Clone(bool deep)
        {
            ReportObject copy = (ReportObject)MemberwiseClone();
            copy.format = format.Copy();
            return copy;
        }
    }

    public class FieldObject : ReportObject
    {
        public override CrReportObjectKindEnum Kind { get { return CrReportObjectKindEnum.crReportObjectKindFieldObject; } }
        public string DataSourceName { get; set; }
    }

    public abstract class ParagraphElement
    {
        public abstract CrParagraphElementKindEnum Kind { get; }
        internal ParagraphElement Copy() { return (ParagraphElement)MemberwiseClone(); }
    }

    public class ParagraphTextElement : ParagraphElement
    {
        public override CrParagraphElementKindEnum Kind { get { return CrParagraphElementKindEnum.crParagraphElementKindText; } }
        public string Text { get; set; }
    }

    public class ParagraphTextElementClass : ParagraphTextElement { }

    public class ParagraphFieldElement : ParagraphElement
    {
        public override CrParagraphElementKindEnum Kind { get { return CrParagraphElementKindEnum.crParagraphElementKindField; } }
        public string DataSource { get; set; }
    }

    public class ParagraphFieldElementClass : ParagraphFieldElement { }

    public class ParagraphElements : ItemCollection<ParagraphElement> { }

    public class Paragraph
    {
        public ParagraphElements ParagraphElements { get; internal set; } = new ParagraphElements();

        internal Paragraph Copy()
        {
            Paragraph copy = new Paragraph();
            foreach (ParagraphElement e in ParagraphElements) copy.ParagraphElements.Add(e.Copy());
            return copy;
        }
    }

    public class ParagraphClass : Paragraph { }

    public class Paragraphs : ItemCollection<Paragraph> { }

    public class TextObject : ReportObject
    {
        public override CrReportObjectKindEnum Kind { get { return CrReportObjectKindEnum.crReportObjectKindTextObject; } }
        public Paragraphs Paragraphs { get; private set; } = new Paragraphs();
        /// <summary>Kept and handed on as it is; src/ reads nothing in it.</summary>
        public object TextObjectFormat { get; set; }

        public override ReportObject Clone(bool deep)
        {
            TextObject copy = (TextObject)base.Clone(deep);
            copy.Paragraphs = new Paragraphs();
            foreach (Paragraph p in Paragraphs) copy.Paragraphs.Add(p.Copy());
            return copy;
        }
    }

    public class TextObjectClass : TextObject { }

    public class ChartTextOptions
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Footnote { get; set; }
        public string GroupTitle { get; set; }
        public string DataTitle { get; set; }
        public string SeriesTitle { get; set; }
    }

    public class ChartStyle
    {
        public ChartTextOptions TextOptions { get; internal set; } = new ChartTextOptions();
    }

    public class ChartObject : ReportObject
    {
        public override CrReportObjectKindEnum Kind { get { return CrReportObjectKindEnum.crReportObjectKindChart; } }
        public ChartStyle ChartStyle { get; private set; } = new ChartStyle();

        public override ReportObject Clone(bool deep)
        {
            ChartObject copy = (ChartObject)base.Clone(deep);
            ChartTextOptions t = ChartStyle.TextOptions;
            copy.ChartStyle = new ChartStyle();
            copy.ChartStyle.TextOptions = new ChartTextOptions
            {
                Title = t.Title, Subtitle = t.Subtitle, Footnote = t.Footnote,
                GroupTitle = t.GroupTitle, DataTitle = t.DataTitle, SeriesTitle = t.SeriesTitle
            };
            return copy;
        }
    }

    /// <summary>Places a subreport in a section.</summary>
    public class SubreportObject : ReportObject
    {
        public override CrReportObjectKindEnum Kind { get { return CrReportObjectKindEnum.crReportObjectKindSubreport; } }
    }

    public class ReportObjects : ItemCollection<ReportObject> { }

    public class SectionFormat
    {
        public ConditionFormulas<CrSectionAreaFormatConditionFormulaTypeEnum> ConditionFormulas { get; internal set; } = new ConditionFormulas<CrSectionAreaFormatConditionFormulaTypeEnum>();
    }

    public class Section
    {
        public string Name { get; set; }
        public CrSectionAreaKindEnum Kind { get; set; }
        public SectionFormat Format { get; private set; } = new SectionFormat();
        public ReportObjects ReportObjects { get; private set; } = new ReportObjects();

        public Section Clone(bool deep)
        {
            Section copy = new Section { Name = Name, Kind = Kind };
            copy.Format.ConditionFormulas = Format.ConditionFormulas.Copy();
            foreach (ReportObject o in ReportObjects) copy.ReportObjects.Add(o.Clone(true));
            return copy;
        }
    }

    public class SectionClass : Section { }

    public class Sections : ItemCollection<Section>
    {
        public int FindIndexOf(Section section) { return Items.IndexOf(section); }
    }

    public class Area
    {
        public CrSectionAreaKindEnum Kind { get; set; }
        public Sections Sections { get; } = new Sections();
    }

    public class Areas : ItemCollection<Area> { }

    public class ReportDefinition
    {
        public Areas Areas { get; } = new Areas();

        /// <summary>The first section with that name, or null.</summary>
        public Section FindSectionByName(string name)
        {
            foreach (Area a in Areas.Items)
                foreach (Section s in a.Sections.Items)
                    if (s.Name == name) return s;
            return null;
        }
    }

    public class SubreportLink
    {
        public string MainReportField { get; set; }
        public string SubreportField { get; set; }
    }

    public class SubreportLinks : ItemCollection<SubreportLink>
    {
        internal SubreportLinks Copy()
        {
            SubreportLinks copy = new SubreportLinks();
            foreach (SubreportLink l in Items) copy.Add(new SubreportLink { MainReportField = l.MainReportField, SubreportField = l.SubreportField });
            return copy;
        }
    }
}
