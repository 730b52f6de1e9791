/*
 * Prepares a Crystal report for output from an XML data file and an optional theme.
 * SetupSystemInformation reads the SystemInformation, QueryOptions and TranslatedText blocks of
 * the file into three name-to-value dictionaries. It then walks the report's objects, formula
 * fields and subreports so they can draw on those values. The constructor arguments fix the run's
 * choices: whether the S-Cover-sheet section stays, which theme colours apply, and which paper
 * size is set. The report and its client document are stored at the start of
 * SetupSystemInformation, and the removal, theme and chart helpers rely on them being set. The
 * chart-title methods translate through TranslatedText, so the XML must be read before any object
 * is visited.
 */
using System;
using System.Linq;
using System.Collections.Generic;
//-----------------------
using System.Xml;
using System.Windows.Forms;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.CrystalReports.Engine;
using sysproreportingservices;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using System.IO;
using ReportObject = CrystalDecisions.ReportAppServer.ReportDefModel.ReportObject;
using ChartObject = CrystalDecisions.ReportAppServer.ReportDefModel.ChartObject;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Filled from the children of the first SystemInformation block that yields entries. Each
        /// key is a child element name and each value is its text with every newline character
        /// removed.
        /// </summary>
        public Dictionary<string, string> SystemInformation;

        /// <summary>
        /// Filled from the children of the QueryOptions element. Values lose their leading
        /// whitespace, or are cut after the $delim$ marker as traced in SetupSystemInformation.
        /// </summary>
        public Dictionary<string, string> QueryOptions;

        /// <summary>
        /// Filled from the children of the first TranslatedText element found after QueryOptions.
        /// getTranslation looks up texts here, and GetUserDefined looks up object names.
        /// </summary>
        public Dictionary<string, string> TranslatedText;

        /// <summary>
        /// Name of the XML file's root element, recorded when the file is opened.
        /// </summary>
        string XmlRootNode = string.Empty;

        /// <summary>
        /// Engine-model view of the report, used by ShowThemeOnReport and the paper-size step. RCD
        /// is its client document, through which section removal and chart changes are made.
        /// </summary>
        ReportDocument _ReportDocument;
        ISCDReportClientDocument RCD;

        string _strGetUserDefined = string.Empty;
        /// <summary>
        /// Set to true by GetUserDefined when an object name has a TranslatedText entry; nothing
        /// shown here sets it back to false.
        /// </summary>
        bool hasUserDefined;

        sysproreportingservices.sysproreportingservices CCIObject;

        /// <summary>
        /// When false, SetupSystemInformation removes the S-Cover-sheet section before reading the
        /// XML.
        /// </summary>
        bool ShowCoverSheet;

        /// <summary>
        /// Optional theme document; when it is null, ShowThemeOnReport is not called.
        /// </summary>
        System.Xml.XmlDocument XmlThemeFile;

        /// <summary>
        /// A value of 1 selects Letter and 2 selects A4; any other value leaves the report's paper
        /// size as it is.
        /// </summary>
        int PaperSize;

        /// <summary>
        /// Only stores its arguments and creates the three empty dictionaries; no report is touched
        /// until SetupSystemInformation runs.
        /// </summary>
        public SystemInfoQueryOptions(sysproreportingservices.sysproreportingservices _CCIObject, bool _ShowCoverSheet, System.Xml.XmlDocument _XmlThemeFile, int _PaperSize)
        {
            SystemInformation = new Dictionary<string, string>();

            QueryOptions = new Dictionary<string, string>();

            TranslatedText = new Dictionary<string, string>();

            this.CCIObject = _CCIObject;

            this.ShowCoverSheet = _ShowCoverSheet;

            this.XmlThemeFile = _XmlThemeFile;

            this.PaperSize = _PaperSize;
        }

        /// <summary>
        /// Setup the System Information and the QueryOptions
        /// </summary>
        internal void SetupSystemInformation(string XMLFilename, ReportDocument _reportDocument)
        {
            try
            {
                this._ReportDocument = _reportDocument;
                // RCD must be set first, because RemoveReportSection and TranslateChartTitle
                // change the definition through it.
                this.RCD = _ReportDocument.ReportClientDocument;

                //Check to see if the cover sheet should be displayed.  If not, remove the 
                //S-Cover-sheet section
                try
                {
                    // If the removal throws, it is tried once more. A second failure is swallowed,
                    // so the report keeps the section and setup carries on.
                    if (!ShowCoverSheet)
                    {
                        RemoveReportSection();
                    }
                }
                catch (Exception)
                {
                    //Remove the section in the subreport
                    try
                    {
                        RemoveReportSection();
                    }
                    catch (Exception)
                    {
                    }
                }

                //Read the info in the XML File
                string currNodeName = string.Empty;

                // The reader makes a single forward pass, so the blocks are only found in this
                // order: SystemInformation, then QueryOptions, then TranslatedText. A block placed
                // before the one it should follow is missed.
                using (XmlReader reader = XmlReader.Create(XMLFilename))
                {
                    if (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
                    {
                        //Get the root node
                        this.XmlRootNode = reader.Name;
                    }

                    while (reader.Read())
                    {

                        //System Information
                        if (this.SystemInformation.Count == 0)
                        {
                            if (reader.Name == "SystemInformation")
                            {
                                while (reader.Read())
                                {
                                    // The loop ends on the block's closing tag. Nameless nodes
                                    // such as text are skipped. Each child's closing tag has a
                                    // name but is not a start element, so it falls through both
                                    // branches.
                                    if (reader.Name == "SystemInformation" && !reader.IsStartElement())
                                    {
                                        break;
                                    }
                                    if (!string.IsNullOrEmpty(reader.Name))
                                    {
                                        currNodeName = reader.Name;

                                        // A self-closing child such as <CompanyName/> is stored as
                                        // an empty string. This Add is not inside a try, so an
                                        // empty child whose name is already present throws out of
                                        // the whole method.
                                        if (reader.IsEmptyElement)
                                        {
                                            this.SystemInformation.Add(currNodeName, "");
                                        }
                                        else
                                        {
                                            if (reader.IsStartElement())
                                            {
                                                // Steps onto the child's text node, whose Value
                                                // holds the content. If the name is a duplicate, Add
                                                // throws and the empty catch swallows it, so the
                                                // first value is kept.
                                                reader.Read();

                                                try
                                                {
                                                    // For example, "Line one\nLine two" is stored as
                                                    // "Line oneLine two"; a carriage return is left in
                                                    // place.
                                                    if (reader.Value.Contains("\n"))
                                                    {
                                                        this.SystemInformation.Add(currNodeName, reader.Value.Replace("\n",""));
                                                    }
                                                    else
                                                    {
                                                        this.SystemInformation.Add(currNodeName, reader.Value);
                                                    }
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }

                        // Checked on every node, whether or not a SystemInformation block was
                        // found.
                        if (reader.Name == "QueryOptions")
                        {
                            while (reader.Read())
                            {
                                if (reader.Name == "QueryOptions" && !reader.IsStartElement())
                                {
                                    break;
                                }
                                if (!string.IsNullOrEmpty(reader.Name))
                                {
                                    currNodeName = reader.Name;

                                    if (reader.IsEmptyElement)
                                    {
                                        this.QueryOptions.Add(currNodeName, "");
                                    }
                                    else
                                    {
                                        if (reader.IsStartElement())
                                        {
                                            reader.Read();
                                            try
                                            {
                                                // "$delim$" is seven characters, but Substring(8)
                                                // drops eight, so the character right after the
                                                // marker goes too: "$delim$,A,B" becomes "A,B". A
                                                // value of exactly "$delim$" makes Substring throw,
                                                // the catch swallows it, and no entry is added.
                                                if (reader.Value.StartsWith("$delim$"))
                                                {
                                                    this.QueryOptions.Add(currNodeName, reader.Value.Substring(8));
                                                }
                                                else
                                                {
                                                    this.QueryOptions.Add(currNodeName, reader.Value.TrimStart());
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }

                            }
                            // Leaving the outer loop here stops the scan at the end of
                            // QueryOptions, ready for the TranslatedText search. Without a
                            // QueryOptions block, the loop instead runs to the end of the file.
                            break;
                        }
                    }

                    // Searches forward from the current position only. If no TranslatedText
                    // element follows, the reader ends up at the end of the file, the name check
                    // below fails, and TranslatedText stays empty.
                    reader.ReadToFollowing("TranslatedText");

                    if (reader.Name == "TranslatedText")
                    {
                        while (reader.Read())
                        {
                            if (reader.Name == "TranslatedText" && !reader.IsStartElement())
                            {
                                break;
                            }
                            if (!string.IsNullOrEmpty(reader.Name))
                            {
                                currNodeName = reader.Name;

                                if (reader.IsEmptyElement)
                                {
                                    this.TranslatedText.Add(currNodeName, "");
                                }
                                else
                                {
                                    if (reader.IsStartElement())
                                    {
                                        reader.Read();

                                        try
                                        {
                                            // Only leading whitespace is trimmed; trailing
                                            // whitespace stays. A duplicate name keeps the first
                                            // value.
                                            this.TranslatedText.Add(currNodeName, reader.Value.TrimStart());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }

                        }
                    }
                    reader.Close();
                }

                //Now go trough all the text
                foreach (CrystalDecisions.ReportAppServer.ReportDefModel.ReportObject rasReportObject in this.RCD.ReportDefController.ReportObjectController.GetAllReportObjects())
                {
                    SetupConditionalFormulas(rasReportObject);

                    switch (rasReportObject.Kind)
                    {
                        case CrReportObjectKindEnum.crReportObjectKindFieldObject:
                            SetupFieldObject(rasReportObject);
                            break;
                        case CrReportObjectKindEnum.crReportObjectKindTextObject:
                            SetupTextObject(rasReportObject);
                            break;
                        case CrReportObjectKindEnum.crReportObjectKindChart:
                            TranslateChartTitle(rasReportObject);
                            break;
                    }
                }

                SetupFormulaFields();

                //Setup subreports
                SetupSubreportSystemInfo();

                // Theme colours are applied only when a theme document was given to the
                // constructor.
                if (XmlThemeFile != null)
                {
                    ShowThemeOnReport();
                }

                ApplyTranslation(_ReportDocument);

                switch (this.PaperSize)
                {
                    case 1:
                        {
                            _ReportDocument.PrintOptions.PaperSize = CrystalDecisions.Shared.PaperSize.PaperLetter;
                            break;
                        }
                    case 2:
                        {
                            _ReportDocument.PrintOptions.PaperSize = CrystalDecisions.Shared.PaperSize.PaperA4;
                            break;
                        }
                    default:
                        break;
                }



            }
            catch (Exception ex)
            {
                throw ex;
            }
        }




        /// <summary>
        /// Removes the cover-sheet section, S-Cover-sheet, from the report definition.
        /// </summary>
        private void RemoveReportSection()
        {
            // Walks every area and section. Only the first section named S-Cover-sheet is removed,
            // and the return ends both loops straight after the change. With no such section,
            // nothing happens.
            foreach (CrystalDecisions.ReportAppServer.ReportDefModel.Area area in RCD.ReportDefinition.Areas)
            {
                foreach (CrystalDecisions.ReportAppServer.ReportDefModel.Section section in area.Sections)
                {
                    if (section.Name == "S-Cover-sheet")
                    {
                        RCD.ReportDefController.ReportSectionController.Remove(section);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Colours the report objects of the main report and its subreports after the theme
        /// document. The theme names CSS classes and their colours, one element a class:
        /// &lt;Theme&gt;&lt;Class Name="Heading" Color="#1F4E79" /&gt;&lt;/Theme&gt;. A text or
        /// field object whose CSS class is named takes that class's colour.
        /// </summary>
        private void ShowThemeOnReport()
        {
            // A repeated Name overwrites the earlier colour. A Class element missing its Name or
            // Color attribute throws here. FromHtml reads colour strings such as #1F4E79.
            Dictionary<string, System.Drawing.Color> ThemeColors = new Dictionary<string, System.Drawing.Color>();
            // Only Class elements directly under the root element are read.
            foreach (XmlNode ThemeClass in XmlThemeFile.DocumentElement.SelectNodes("Class"))
            {
                ThemeColors[ThemeClass.Attributes["Name"].Value] = System.Drawing.ColorTranslator.FromHtml(ThemeClass.Attributes["Color"].Value);
            }

            // The main report comes first, then each subreport in the engine's Subreports
            // collection, so one colour map is applied to all of them.
            List<ReportDocument> Documents = new List<ReportDocument>();
            Documents.Add(_ReportDocument);
            for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
            {
                Documents.Add(_ReportDocument.Subreports[i]);
            }

            System.Drawing.Color ThemeColor;
            foreach (ReportDocument Document in Documents)
            {
                foreach (CrystalDecisions.CrystalReports.Engine.ReportObject ReportObject in Document.ReportDefinition.ReportObjects)
                {
                    // Objects with no CSS class, or with a class the theme does not name, are left
                    // alone. The lookup is case-sensitive, so "heading" does not match "Heading".
                    if (ReportObject.ObjectFormat.CssClass == null || !ThemeColors.TryGetValue(ReportObject.ObjectFormat.CssClass, out ThemeColor))
                    {
                        continue;
                    }
                    // Only text and field objects are coloured; objects of other kinds with a
                    // matching class are passed over.
                    if (ReportObject is CrystalDecisions.CrystalReports.Engine.TextObject)
                    {
                        ((CrystalDecisions.CrystalReports.Engine.TextObject)ReportObject).Color = ThemeColor;
                    }
                    else if (ReportObject is CrystalDecisions.CrystalReports.Engine.FieldObject)
                    {
                        ((CrystalDecisions.CrystalReports.Engine.FieldObject)ReportObject).Color = ThemeColor;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the section condition formulas that name SystemInformation, QueryOptions or
        /// TranslatedText (SetupSectionFormulasSystemInfo). That pass works on the client document
        /// of the report being set up, which is the report given here.
        /// </summary>
        private void ApplyTranslation(ReportDocument reportDocument)
        {
            SetupSectionFormulasSystemInfo();
        }

        #region Translate
        /// <summary>
        /// Returns the TranslatedText entry named after the report object, and sets hasUserDefined
        /// when there is one. Without one it returns an empty string.
        /// </summary>
        private string GetUserDefined(string text, string objectName)
        {
            string UserDefined;
            // The lookup key is the object name. For example, an object named Text12 with the
            // TranslatedText child <Text12>Total</Text12> yields "Total".
            if (TranslatedText.TryGetValue(objectName, out UserDefined))
            {
                hasUserDefined = true;
                return UserDefined;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the TranslatedText entry for the text, or the text as it was when there is no
        /// entry or the entry is empty. Every caller passes false for the flag, which selects
        /// nothing.
        /// </summary>
        private string getTranslation(string text, bool flag)
        {
            string Translated;
            // With the entry <Sales>Ventes</Sales>, "Sales" gives "Ventes"; with <Sales/>, the
            // stored empty string makes it fall back to "Sales". Keys read from the file are
            // element names, so a text containing a space never matches one of them.
            if (TranslatedText.TryGetValue(text, out Translated) && !string.IsNullOrEmpty(Translated))
            {
                return Translated;
            }
            return text;
        }

        /// <summary>
        /// Translates each non-empty chart text (title, subtitle, group, data and series titles,
        /// footnote) through getTranslation, leaving empty ones empty. The result is written back
        /// through the main report's definition controller, and any failure is rethrown to
        /// SetupSystemInformation.
        /// </summary>
        private void TranslateChartTitle(ReportObject rasReportObject)
        {
            try
            {

                ChartObject originalChart = (ChartObject)rasReportObject;
                // The edits go on a deep copy so the untouched original can be passed alongside it
                // to ModifyChartObject, which takes both.
                ChartObject alteredChart = (ChartObject)originalChart.Clone(true);

                // Each check tests the clone but translates the original's value; both hold the
                // same text here, since the clone was just made.
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Title))
                {
                    alteredChart.ChartStyle.TextOptions.Title = getTranslation(originalChart.ChartStyle.TextOptions.Title, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.GroupTitle))
                {
                    alteredChart.ChartStyle.TextOptions.GroupTitle = getTranslation(originalChart.ChartStyle.TextOptions.GroupTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.DataTitle))
                {
                    alteredChart.ChartStyle.TextOptions.DataTitle = getTranslation(originalChart.ChartStyle.TextOptions.DataTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Footnote))
                {
                    alteredChart.ChartStyle.TextOptions.Footnote = getTranslation(originalChart.ChartStyle.TextOptions.Footnote, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.SeriesTitle))
                {
                    alteredChart.ChartStyle.TextOptions.SeriesTitle = getTranslation(originalChart.ChartStyle.TextOptions.SeriesTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Subtitle))
                {
                    alteredChart.ChartStyle.TextOptions.Subtitle = getTranslation(originalChart.ChartStyle.TextOptions.Subtitle, false);
                }

                this.RCD.ReportDefController.ModifyChartObject(originalChart, alteredChart);


            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Does the same translation as TranslateChartTitle, but writes the change through the
        /// ReportObjectController the caller passes in. The chart is therefore changed in the
        /// report that controller belongs to, not through RCD.
        /// </summary>
        private void TranslateSubreportChartTitle(ReportObject rasReportObject, ReportObjectController rasObjectController)
        {
            try
            {

                ChartObject originalChart = (ChartObject)rasReportObject;
                ChartObject alteredChart = (ChartObject)originalChart.Clone(true);

                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Title))
                {
                    alteredChart.ChartStyle.TextOptions.Title = getTranslation(originalChart.ChartStyle.TextOptions.Title, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.GroupTitle))
                {
                    alteredChart.ChartStyle.TextOptions.GroupTitle = getTranslation(originalChart.ChartStyle.TextOptions.GroupTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.DataTitle))
                {
                    alteredChart.ChartStyle.TextOptions.DataTitle = getTranslation(originalChart.ChartStyle.TextOptions.DataTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Footnote))
                {
                    alteredChart.ChartStyle.TextOptions.Footnote = getTranslation(originalChart.ChartStyle.TextOptions.Footnote, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.SeriesTitle))
                {
                    alteredChart.ChartStyle.TextOptions.SeriesTitle = getTranslation(originalChart.ChartStyle.TextOptions.SeriesTitle, false);
                }
                if (!string.IsNullOrEmpty(alteredChart.ChartStyle.TextOptions.Subtitle))
                {
                    alteredChart.ChartStyle.TextOptions.Subtitle = getTranslation(originalChart.ChartStyle.TextOptions.Subtitle, false);
                }

                //Modify the subreport chart
                rasObjectController.Modify(originalChart, alteredChart);

            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

    }
}
