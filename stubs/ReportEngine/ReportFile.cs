// Stand-in for the report engine SDK: the loader behind ReportDocument.Load and
// ISCDReportClientDocument.Open. It reads the stand-in's OWN small XML report format, not the
// engine maker's file format:
//
// <Report title="Sales">                           root; title is SummaryInfo.Title
//   <Table name="xml/Orders" alias="Orders" qualifiedName="Orders" kind="crConnectionInfoKindCRQE"
//          user="" password="">                     only name is required; alias defaults to the
//                                                  name, kind to CRQE; the controllers find a
//                                                  table by its alias, which moving keeps
//     <Attribute name="Database DLL" value="crdb_xml.dll"/>    connection attributes, in order
//     <Attribute name="QE_LogonProperties">                    an attribute without value holds
//       <Attribute name="File Path" value="C:\data.xml"/>      a nested bag of attributes
//     </Attribute>
//     <Field name="Orders_Id"/>                                the table's fields, in order
//   </Table>
//   <TableLink source="Orders" target="Lines" join="crTableJoinTypeEqualJoin">   join defaults to
//     <SourceField>Orders_Id</SourceField>                     equal join; source and target are
//     <TargetField>Orders_Id</TargetField>                     table aliases of this report
//   </TableLink>
//   <FormulaField name="Total">formula text</FormulaField>
//   <Area kind="crSectionAreaKindDetail" name="Details">       kind and name optional, not kept
//     <Section name="S-Cover-sheet" kind="...">                kind optional, not kept
//       <ConditionFormula type="crSectionAreaConditionFormulaTypeEnableSuppress">text</ConditionFormula>
//       <Field name="F1" source="{Root/SystemInformation.Company}" .../>   field object
//       <Text name="T1" ...>                                               text object
//         <Paragraph><TextElement>Page </TextElement><FieldElement source="{Orders.Id}"/></Paragraph>
//       </Text>
//       <Chart name="C1" title="" subtitle="" footnote="" groupTitle="" dataTitle="" seriesTitle="" .../>
//       <Subreport name="Lines" ...>                           a subreport object; name is also the
//         ... Table, TableLink, FormulaField, Area as in Report ...   subreport's name (unique); its
//         <SubreportLink mainReportField="{Orders.Id}" subreportField="{Lines.Order_Id}"/>  own parts
//       </Subreport>                                                                         inside
//     </Section>
//   </Area>
// </Report>
//
// Every report object (Field, Text, Chart, Subreport) takes name (required, unique in its report)
// and these optional attributes: left, top, width, height (integers); align (a CrAlignmentEnum
// name); css (CSS class name); font ("Family,size" or "Family,size,Bold" - styles as in
// System.Drawing.FontStyle); color (HTML colour, "#1F4E79" or "Red"); suppress, keepTogether,
// closeAtPageBreak, canGrow (true/false). It may hold <ConditionFormula type="N">text</...>
// elements, N being the object formula slot number 0 to 11.
// An element or attribute not listed here, a missing name, or a value that does not parse makes
// the load fail with a FormatException.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;

namespace ReportEngineStandIn
{
    internal static class ReportFile
    {
        private const string ObjectAttributes = "name left top width height align css font color suppress keepTogether closeAtPageBreak canGrow ";

        /// <summary>
        /// A file in the engine's own report format is not XML, so it fails here with a
        /// FormatException, while the engine would load it.
        /// </summary>
        internal static ReportModel Read(string path)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(path)) doc.Load(stream);
            }
            catch (XmlException e)
            {
                throw new FormatException("Not a report file: " + path + ": " + e.Message, e);
            }
            XmlElement root = doc.DocumentElement;
            if (root.Name != "Report") throw new FormatException("Not a report file: " + path + ": the root element is not <Report>");
            Check(root, "title");
            ReportModel model = new ReportModel();
            model.SummaryInfo.Title = Attr(root, "title");
            ReadParts(root, model, false);
            return model;
        }

        private static void ReadParts(XmlElement parent, ReportModel model, bool subreport)
        {
            foreach (XmlElement e in Children(parent))
            {
                switch (e.Name)
                {
                    case "Table": model.Database.Tables.Add(ReadTable(e)); break;
                    case "TableLink": model.Database.TableLinks.Add(ReadLink(e)); break;
                    case "FormulaField":
                        Check(e, "name");
                        model.DataDefinition.FormulaFields.Add(new FormulaField { Name = Required(e, "name"), Text = e.InnerText });
                        break;
                    case "Area": ReadArea(e, model); break;
                    case "SubreportLink":
                        if (!subreport) goto default;
                        Check(e, "mainReportField subreportField");
                        model.Links.Add(new SubreportLink { MainReportField = Attr(e, "mainReportField"), SubreportField = Attr(e, "subreportField") });
                        break;
                    case "ConditionFormula":
                        if (!subreport) goto default;
                        break;
                    default:
                        throw Bad(e, "an element that the report format does not have here");
                }
            }
        }

        private static Table ReadTable(XmlElement e)
        {
            Check(e, "name alias qualifiedName kind user password");
            Table table = new Table { Name = Required(e, "name"), QualifiedName = Attr(e, "qualifiedName") };
            table.Alias = Attr(e, "alias") ?? table.Name;
            table.ConnectionInfo.Kind = Enum<CrConnectionInfoKindEnum>(e, "kind", CrConnectionInfoKindEnum.crConnectionInfoKindCRQE);
            table.ConnectionInfo.UserName = Attr(e, "user");
            table.ConnectionInfo.Password = Attr(e, "password");
            foreach (XmlElement c in Children(e))
            {
                if (c.Name == "Attribute") ReadAttribute(c, table.ConnectionInfo.Attributes);
                else if (c.Name == "Field") { Check(c, "name"); table.DataFields.Add(new Field { Name = Required(c, "name") }); }
                else throw Bad(c, "an element that a Table does not have");
            }
            return table;
        }

        private static void ReadAttribute(XmlElement e, PropertyBag bag)
        {
            Check(e, "name value");
            if (e.HasAttribute("value"))
            {
                if (Children(e).Count > 0) throw Bad(e, "an Attribute with both a value and nested attributes");
                bag.Add(Required(e, "name"), e.GetAttribute("value"));
                return;
            }
            PropertyBag inner = new PropertyBag();
            foreach (XmlElement c in Children(e))
            {
                if (c.Name != "Attribute") throw Bad(c, "an element that an Attribute does not have");
                ReadAttribute(c, inner);
            }
            bag.Add(Required(e, "name"), inner);
        }

        private static TableLink ReadLink(XmlElement e)
        {
            Check(e, "source target join");
            TableLink link = new TableLink
            {
                SourceTableAlias = Required(e, "source"),
                TargetTableAlias = Required(e, "target"),
                JoinType = Enum<CrTableJoinTypeEnum>(e, "join", CrTableJoinTypeEnum.crTableJoinTypeEqualJoin)
            };
            foreach (XmlElement c in Children(e))
            {
                Check(c, "");
                if (c.Name == "SourceField") link.SourceFieldNames.Add(c.InnerText);
                else if (c.Name == "TargetField") link.TargetFieldNames.Add(c.InnerText);
                else throw Bad(c, "an element that a TableLink does not have");
            }
            return link;
        }

        private static void ReadArea(XmlElement e, ReportModel model)
        {
            Check(e, "name kind");
            Area area = new Area();
            model.ReportDefinition.Areas.Add(area);
            foreach (XmlElement c in Children(e))
            {
                if (c.Name != "Section") throw Bad(c, "an element that an Area does not have");
                ReadSection(c, area, model);
            }
        }

        private static void ReadSection(XmlElement e, Area area, ReportModel model)
        {
            Check(e, "name kind");
            Section section = new Section { Name = Required(e, "name") };
            area.Sections.Add(section);
            foreach (XmlElement c in Children(e))
            {
                if (c.Name == "ConditionFormula")
                {
                    Check(c, "type");
                    section.Format.ConditionFormulas[Enum<CrSectionAreaFormatConditionFormulaTypeEnum>(c, "type", default(CrSectionAreaFormatConditionFormulaTypeEnum), true)].Text = c.InnerText;
                    continue;
                }
                ReportObject o = ReadObject(c, model);
                if (model.FindObject(o.Name) != null) throw Bad(c, "a second report object named " + o.Name);
                o.SectionName = section.Name;
                section.ReportObjects.Add(o);
            }
        }

        private static ReportObject ReadObject(XmlElement e, ReportModel model)
        {
            ReportObject o;
            switch (e.Name)
            {
                case "Field":
                    Check(e, ObjectAttributes + "source");
                    o = new FieldObject { DataSourceName = Attr(e, "source") };
                    break;
                case "Text":
                    Check(e, ObjectAttributes);
                    TextObject text = new TextObject();
                    foreach (XmlElement p in Children(e))
                        if (p.Name == "Paragraph") text.Paragraphs.Add(ReadParagraph(p));
                    o = text;
                    break;
                case "Chart":
                    Check(e, ObjectAttributes + "title subtitle footnote groupTitle dataTitle seriesTitle");
                    ChartObject chart = new ChartObject();
                    ChartTextOptions t = chart.ChartStyle.TextOptions;
                    t.Title = Attr(e, "title"); t.Subtitle = Attr(e, "subtitle"); t.Footnote = Attr(e, "footnote");
                    t.GroupTitle = Attr(e, "groupTitle"); t.DataTitle = Attr(e, "dataTitle"); t.SeriesTitle = Attr(e, "seriesTitle");
                    o = chart;
                    break;
                case "Subreport":
                    Check(e, ObjectAttributes);
                    ReportModel sub = new ReportModel { Name = Required(e, "name") };
                    if (model.Subreports.Exists(s => s.Name == sub.Name)) throw Bad(e, "a second subreport named " + sub.Name);
                    ReadParts(e, sub, true);
                    model.Subreports.Add(sub);
                    o = new SubreportObject();
                    break;
                default:
                    throw Bad(e, "an element that a Section does not have");
            }
            o.Name = Required(e, "name");
            o.Left = Int(e, "left"); o.Top = Int(e, "top"); o.Width = Int(e, "width"); o.Height = Int(e, "height");
            ObjectFormat f = o.Format;
            f.HorizontalAlignment = Enum<CrAlignmentEnum>(e, "align", CrAlignmentEnum.crAlignmentDefault);
            f.CssClass = Attr(e, "css");
            f.EnableSuppress = Bool(e, "suppress");
            f.EnableKeepTogether = Bool(e, "keepTogether");
            f.EnableCloseAtPageBreak = Bool(e, "closeAtPageBreak");
            f.EnableCanGrow = Bool(e, "canGrow");
            if (e.HasAttribute("color")) o.Color = Parse(e, "color", v => ColorTranslator.FromHtml(v));
            if (e.HasAttribute("font")) o.Font = Parse(e, "font", ParseFont);
            foreach (XmlElement c in Children(e))
            {
                if (c.Name == "ConditionFormula")
                {
                    Check(c, "type");
                    int slot = Parse(c, "type", v => int.Parse(v, CultureInfo.InvariantCulture));
                    if (slot < 0 || slot > 11) throw Bad(c, "a formula slot outside 0 to 11");
                    f.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)slot].Text = c.InnerText;
                }
                else if (e.Name == "Text" && c.Name == "Paragraph" || e.Name == "Subreport") { }
                else throw Bad(c, "an element that a " + e.Name + " does not have");
            }
            return o;
        }

        private static Paragraph ReadParagraph(XmlElement e)
        {
            Check(e, "");
            Paragraph p = new Paragraph();
            foreach (XmlElement c in Children(e))
            {
                if (c.Name == "TextElement") { Check(c, ""); p.ParagraphElements.Add(new ParagraphTextElement { Text = c.InnerText }); }
                else if (c.Name == "FieldElement") { Check(c, "source"); p.ParagraphElements.Add(new ParagraphFieldElement { DataSource = Required(c, "source") }); }
                else throw Bad(c, "an element that a Paragraph does not have");
            }
            return p;
        }

        private static Font ParseFont(string value)
        {
            string[] parts = value.Split(new[] { ',' }, 3);
            FontStyle style = parts.Length > 2 ? (FontStyle)System.Enum.Parse(typeof(FontStyle), parts[2]) : FontStyle.Regular;
            return new Font(parts[0].Trim(), float.Parse(parts[1], CultureInfo.InvariantCulture), style);
        }

        // Helpers: element children, attribute checks and parsing, each failing with a FormatException.

        private static List<XmlElement> Children(XmlElement e)
        {
            List<XmlElement> list = new List<XmlElement>();
            foreach (XmlNode n in e.ChildNodes)
            {
                if (n is XmlElement) list.Add((XmlElement)n);
                else if (n.NodeType == XmlNodeType.Text && n.Value.Trim().Length > 0 && !TakesText(e.Name))
                    throw Bad(e, "text where the format has none");
            }
            return list;
        }

        private static bool TakesText(string element)
        {
            return element == "FormulaField" || element == "ConditionFormula" || element == "TextElement" || element == "SourceField" || element == "TargetField";
        }

        private static void Check(XmlElement e, string allowed)
        {
            foreach (XmlAttribute a in e.Attributes)
                if (Array.IndexOf(allowed.Split(' '), a.Name) < 0) throw Bad(e, "the attribute " + a.Name + ", which it does not have");
        }

        private static string Attr(XmlElement e, string name) { return e.HasAttribute(name) ? e.GetAttribute(name) : null; }

        private static string Required(XmlElement e, string name)
        {
            if (!e.HasAttribute(name) || e.GetAttribute(name).Length == 0) throw Bad(e, "no " + name);
            return e.GetAttribute(name);
        }

        private static int Int(XmlElement e, string name) { return e.HasAttribute(name) ? Parse(e, name, v => int.Parse(v, CultureInfo.InvariantCulture)) : 0; }

        private static bool Bool(XmlElement e, string name) { return e.HasAttribute(name) && Parse(e, name, bool.Parse); }

        private static T Enum<T>(XmlElement e, string name, T fallback, bool required = false)
        {
            if (!e.HasAttribute(name))
            {
                if (required) throw Bad(e, "no " + name);
                return fallback;
            }
            return Parse(e, name, v =>
            {
                if (!System.Enum.IsDefined(typeof(T), v)) throw new FormatException(v + " is not a " + typeof(T).Name + " name");
                return (T)System.Enum.Parse(typeof(T), v);
            });
        }

        private static T Parse<T>(XmlElement e, string name, Func<string, T> parse)
        {
            try
            {
                return parse(e.GetAttribute(name));
            }
            catch (Exception x)
            {
                throw Bad(e, "an attribute " + name + " that does not parse (" + x.Message + ")");
            }
        }

        private static FormatException Bad(XmlElement e, string what)
        {
            return new FormatException("Report file: <" + e.Name + "> has " + what);
        }
    }
}
