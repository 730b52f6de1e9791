/*
 * Replaces placeholders in a Crystal Reports layout with fixed text taken from the
 * SystemInformation and QueryOptions dictionaries, keyed by the part of a data source name after
 * the dot. The work goes through two views of one report: the RAS controllers reached through RCD
 * remove, add and modify objects, and the engine model in _ReportDocument reads and writes font,
 * color and alignment by object name. SetupFieldObject swaps a bound field for a new text object
 * that reuses its name, place and format. SetupTextObject rebuilds a text object's paragraphs,
 * translating text and inlining looked-up values. SetupSubreportSystemInfo repeats this work for
 * each subreport's objects.
 */
using System;
using System.Collections.Generic;
using CrystalDecisions.Shared;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.ReportAppServer.Controllers;
using System.Drawing;
using CrystalDecisions.ReportAppServer.ClientDoc;


namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Handles one field object; formula fields are left alone, and SystemInformation or
        /// QueryOptions fields are removed and replaced by a text object showing the looked-up
        /// value.
        /// </summary>
        private void SetupFieldObject(ReportObject _rasReportObject) //Translation of each Field type object 
        {
            try
            {
                 // This controller does both the removal of the field and the insertion of its
                 // replacement in the main report's RAS model.
                 ReportObjectController _roc = (ReportObjectController)RCD.ReportDefController.ReportObjectController;

                string[] FormulaName = null;
                string UserInput1;
                ParagraphTextElement _rasParagraphTextElement = null;
                // One text object is created per call; each branch clears its paragraphs before
                // filling it, so a branch never sees paragraphs left by an earlier run.
                TextObject _rsTextObject = new TextObjectClass();
                Paragraph _rasParagraph = null;
                CrystalDecisions.CrystalReports.Engine.TextObject _TextObject = null;
                System.Drawing.Font fn = null; System.Drawing.Color c;

                FieldObject _rasFieldObject = (FieldObject)_rasReportObject;

                // Data sources starting with "{@" are formula fields, and returning here leaves
                // them untouched.
                if (( _rasFieldObject.DataSourceName.Contains("{@")))
                { return; }
                if (_rasFieldObject.DataSourceName.Contains("SystemInformation"))
                {
                    // Strips the first and last characters (the braces) and splits on dots, so
                    // "{SystemInformation.Key}" becomes ["SystemInformation", "Key"] and index 1
                    // is the dictionary key; a name without a dot leaves only index 0.
                    FormulaName = _rasFieldObject.DataSourceName.Substring(1, _rasFieldObject.DataSourceName.Length - 2).Split('.');

                    // Font and color come from the engine object while the field still exists,
                    // because the replacement reuses this name and later lookups by it return the
                    // new text object.
                    CrystalDecisions.CrystalReports.Engine.FieldObject _FieldObject =
                        (CrystalDecisions.CrystalReports.Engine.FieldObject)
                        _ReportDocument.ReportDefinition.ReportObjects[_rasFieldObject.Name];
                    fn = _FieldObject.Font;
                    c = _FieldObject.Color;
                    // The field is removed before the replacement is added, so the section never
                    // holds two objects with the same name.
                    _roc.Remove(_rasFieldObject);
                
                    _rsTextObject.Paragraphs.RemoveAll();

                    _rasParagraphTextElement = new ParagraphTextElementClass();
                    // If the key is missing, TryGetValue sets UserInput1 to null and the text
                    // element is given null text.
                    SystemInformation.TryGetValue(FormulaName[1], out UserInput1);
                    _rasParagraphTextElement.Text = UserInput1;
                    _rasParagraph = new ParagraphClass();
                    _rasParagraph.ParagraphElements.Add(_rasParagraphTextElement);
                    _rsTextObject.Paragraphs.Add(_rasParagraph);
                    // Name, position, size and format are copied so the text object takes the
                    // field's place; the name must match for the engine lookup below.
                    _rsTextObject.Name = _rasFieldObject.Name;
                    _rsTextObject.Left = _rasFieldObject.Left;
                    _rsTextObject.Width = _rasFieldObject.Width;
                    _rsTextObject.Format = _rasFieldObject.Format;
                    _rsTextObject.Height = _rasFieldObject.Height;
                    _rsTextObject.Top = _rasFieldObject.Top;
                    // The RAS alignment is set to centered here; the engine alignment is then set
                    // in the switch from the field's own RAS alignment.
                    _rsTextObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;
                    // Added at index 0 of the section found by the field's section name.
                    _roc.Add(_rsTextObject, RCD.ReportDefinition.FindSectionByName(_rasFieldObject.SectionName), 0);
                    _TextObject =
                        (CrystalDecisions.CrystalReports.Engine.TextObject)
                        _ReportDocument.ReportDefinition.ReportObjects[_rsTextObject.Name];

                    // Maps the RAS alignment value to the engine Alignment enum; a value outside
                    // these six cases leaves the engine alignment as it is.
                    switch (_rasFieldObject.Format.HorizontalAlignment)
                    {
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentRight:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.RightAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDefault:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.DefaultAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentHorizontalCenter:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.HorizontalCenterAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentJustified:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Justified;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentLeft:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.LeftAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDecimal:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Decimal;
                            break;
                    }
                    // Applies the font and color captured before the field was removed, so the
                    // replacement looks like the field.
                    _TextObject.ApplyFont(fn);
                    _TextObject.Color = c;
                }
                // Same replacement as above, but the value comes from QueryOptions; this is a
                // separate if, not an else, so both blocks are tested in turn.
                if (_rasFieldObject.DataSourceName.Contains("QueryOptions"))
                {
                    FormulaName = _rasFieldObject.DataSourceName.Substring(1, _rasFieldObject.DataSourceName.Length - 2).Split('.');

                    CrystalDecisions.CrystalReports.Engine.FieldObject _FieldObject =
                        (CrystalDecisions.CrystalReports.Engine.FieldObject)
                        _ReportDocument.ReportDefinition.ReportObjects[_rasFieldObject.Name];
                    fn = _FieldObject.Font;
                    c = _FieldObject.Color;
                    _roc.Remove(_rasFieldObject);
                    _rsTextObject.Paragraphs.RemoveAll();

                    _rasParagraphTextElement = new ParagraphTextElementClass();
                    QueryOptions.TryGetValue(FormulaName[1],out UserInput1);
                    _rasParagraphTextElement.Text = UserInput1;
                    _rasParagraph = new ParagraphClass();
                    _rasParagraph.ParagraphElements.Add(_rasParagraphTextElement);
                    _rsTextObject.Paragraphs.Add(_rasParagraph);
                    _rsTextObject.Name = _rasFieldObject.Name;
                    _rsTextObject.Left = _rasFieldObject.Left;
                    _rsTextObject.Width = _rasFieldObject.Width;
                    _rsTextObject.Format = _rasFieldObject.Format;
                    _rsTextObject.Height = _rasFieldObject.Height;
                    _rsTextObject.Top = _rasFieldObject.Top;
                    _rsTextObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;
                    _roc.Add(_rsTextObject, RCD.ReportDefinition.FindSectionByName(_rasFieldObject.SectionName), 0);
                    _TextObject =
                        (CrystalDecisions.CrystalReports.Engine.TextObject)
                        _ReportDocument.ReportDefinition.ReportObjects[_rsTextObject.Name];
                    switch (_rasFieldObject.Format.HorizontalAlignment)
                    {
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentRight:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.RightAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDefault:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.DefaultAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentHorizontalCenter:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.HorizontalCenterAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentJustified:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Justified;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentLeft:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.LeftAlign;
                            break;
                        case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDecimal:
                            _TextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Decimal;
                            break;
                    }
                    _TextObject.ApplyFont(fn);
                    _TextObject.Color = c;
                }
            }
            catch (Exception e)
            {
                // Any failure is passed on to the caller.
                throw e;
            }

        }

        /// <summary>
        /// Rebuilds one text object element by element: text runs go through GetTranslateText,
        /// SystemInformation and QueryOptions fields become text, and other fields are kept as
        /// field elements in their original order.
        /// </summary>
        private void SetupTextObject(ReportObject _rasReportObject) //Translation of each Text type object 
        {
            try
            {

                string _Field = "";
                string textElementWithFieldValue = "";
                // The engine copy of the same object, looked up by name, is used to capture and
                // later restore font, color and format flags.
                CrystalDecisions.CrystalReports.Engine.TextObject _rsTextObject = (CrystalDecisions.CrystalReports.Engine.TextObject)_ReportDocument.ReportDefinition.ReportObjects
                    [_rasReportObject.Name];
                string UserInput = "";
                bool addSpace = false;
                bool reverseSpace = false;
                bool Append = false;
                System.Drawing.Font fn = null; System.Drawing.Color c;
                string[] FormulaName = null; string[] FormulaName2 = null;
                TextObject _newTextObject = null; TextObject _TextObject = null;

                Paragraph _rasParagraph = null;
                ParagraphFieldElement _ParagraphFieldElement = null;
                ParagraphTextElement _ParagraphTextElement = null;
                TextObject _rasTextObject = (TextObject)_rasReportObject;

                // Captured before the RAS Modify call, which replaces the object, so the settings
                // can be applied again afterwards.
                fn = _rsTextObject.Font;
                c = _rsTextObject.Color;
                _TextObject = _rasTextObject;
                CrystalDecisions.CrystalReports.Engine.ObjectFormat _ObjectFormat = _rsTextObject.ObjectFormat; // Get all the current formatting in the original object

 
                // A deep clone keeps every other property of the original, and clearing its
                // paragraphs lets them be rebuilt from the original's paragraphs.
                _newTextObject = (TextObject)_TextObject.Clone(true);
                _newTextObject.Paragraphs.RemoveAll(); 
                for (int _Paragraph = 0; _Paragraph < _TextObject.Paragraphs.Count; _Paragraph++)
                {
                    for (int _ParagraphElement = 0; _ParagraphElement < _TextObject.Paragraphs[_Paragraph].ParagraphElements.Count; _ParagraphElement++) 
                    {
                        if (_TextObject.Paragraphs[_Paragraph].ParagraphElements[_ParagraphElement].Kind == CrParagraphElementKindEnum.crParagraphElementKindText)
                        {
                            ParagraphTextElement _rasParagraphTextElement = null;
                            _rasParagraphTextElement = (ParagraphTextElement)_TextObject.
                                Paragraphs[_Paragraph].ParagraphElements[_ParagraphElement];
                            if (_rasParagraphTextElement.Text != null)
                            {
                                // Leading and trailing spaces are flagged so they survive
                                // translation; for " Page " both flags are set, GetTranslateText
                                // receives " Page", a space is appended, and one more is put in
                                // front.
                                if (_rasParagraphTextElement.Text.EndsWith(" "))
                                {
                                    addSpace = true;
                                }
                                if (_rasParagraphTextElement.Text.StartsWith(" "))
                                {
                                    reverseSpace = true;
                                }
                                // A text run that is exactly one space is kept as it is and is not
                                // sent for translation.
                                if (_rasParagraphTextElement.Text == " ")
                                {
                                    textElementWithFieldValue += _rasParagraphTextElement.Text; //do not trim the " " because there is only 1 in string.
                                }
                                else
                                {
                                    if (addSpace)
                                    {
                                        // TrimEnd removes the trailing spaces before translation,
                                        // and one space is added back after it.
                                        textElementWithFieldValue += GetTranslateText(_rasParagraphTextElement.Text.TrimEnd(), _rasReportObject.Name) + " "; //trimm the end so you dont add 2 spaces
                                    }
                                    else
                                    {
                                        textElementWithFieldValue += GetTranslateText(_rasParagraphTextElement.Text, _rasReportObject.Name);
                                    }
                                    if (reverseSpace)
                                    {
                                        // Since the accumulated string is reset after every
                                        // element, the space goes in front of this element's text
                                        // only.
                                        textElementWithFieldValue = " " + textElementWithFieldValue;// add space to begining of word
                                    }
                                }
                            }
                        }
                        // Field elements are sorted by data source: the two known sources are
                        // inlined as text and any other source is kept as a field.
                        if (_TextObject.Paragraphs[_Paragraph].ParagraphElements[_ParagraphElement].Kind == CrParagraphElementKindEnum.crParagraphElementKindField)
                        {
                            _ParagraphFieldElement = null;
                            _ParagraphFieldElement = (ParagraphFieldElement)_TextObject.
                                Paragraphs[_Paragraph].ParagraphElements[_ParagraphElement];
                            if (_ParagraphFieldElement.DataSource != null)
                            {
                                if (_ParagraphFieldElement.DataSource.ToString().Contains("SystemInformation"))
                                {
                                    // Same brace-stripping split as in SetupFieldObject; index 1
                                    // is the dictionary key.
                                    FormulaName = _ParagraphFieldElement.DataSource.Substring(1, _ParagraphFieldElement.DataSource.Length - 2).Split('.');
                                    SystemInformation.TryGetValue(FormulaName[1], out UserInput);
                                    // A missing key gives a null value, and adding null to a
                                    // string adds nothing, so no text element is produced for that
                                    // field.
                                    textElementWithFieldValue += UserInput;
                                }
                                else
                                    if (_ParagraphFieldElement.DataSource.ToString().Contains("QueryOptions"))
                                    {
                                        FormulaName2 = _ParagraphFieldElement.DataSource.Substring(1, _ParagraphFieldElement.DataSource.Length - 2).Split('.');
                                        QueryOptions.TryGetValue(FormulaName2[1],out UserInput);
                                        textElementWithFieldValue += UserInput;
                                    }
                                    else
                                    {
                                        // The string is only used as a flag meaning the original
                                        // field element must be re-added.
                                        _Field = _ParagraphFieldElement.DataSource.ToString();
                                    } 
                            }
                        }
                        // A new text element is made for every element, but it is added below only
                        // when it has text.
                        _ParagraphTextElement = new ParagraphTextElementClass();

                        _ParagraphTextElement.Text = textElementWithFieldValue;

                        // Created lazily, so each paragraph gets a fresh paragraph for its
                        // elements.
                        if (_rasParagraph == null)
                        {
                            _rasParagraph = new ParagraphClass();
                        }
                        // A text element is added before the field element; since each source
                        // element is either text or a field, the original order is kept.
                        if (textElementWithFieldValue != "")
                        {
                            _rasParagraph.ParagraphElements.Add(_ParagraphTextElement);
                            Append = true;
                        }
                        if (_Field != "")
                        {
                            _rasParagraph.ParagraphElements.Add(_ParagraphFieldElement);
                            Append = true;
                        }
                        // These values are reset after each element so no text, field or space
                        // flag carries over into the next element.
                        textElementWithFieldValue = string.Empty;
                        _Field = string.Empty;
                        addSpace = false;
                        reverseSpace = false;
                    }
                    // The original's text-object format is copied onto the clone; this runs once
                    // per paragraph with the same value.
                    _newTextObject.TextObjectFormat = _TextObject.TextObjectFormat;
                    // A paragraph that produced no elements is dropped and not added as an empty
                    // paragraph.
                    if (Append)
                    {
                        _newTextObject.Paragraphs.Add(_rasParagraph);
                    }
                    Append = false;
                    _rasParagraph = null;
                }
            
                _newTextObject.Format.HorizontalAlignment = _TextObject.Format.HorizontalAlignment;
                ObjectFormat _rasObjectFormat = _rasTextObject.Format;
                // Swaps the original for the rebuilt clone in the RAS model; the engine object is
                // read again after this to restore formatting.
                RCD.ReportDefController.ReportObjectController.Modify(_TextObject, _newTextObject);

                // Sets the engine alignment from the original RAS alignment; values outside the
                // six cases are left alone.
                switch (_rasObjectFormat.HorizontalAlignment)
                {
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentRight:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.RightAlign;
                        break;
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDefault:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.DefaultAlign;
                        break;
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentHorizontalCenter:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.HorizontalCenterAlign;
                        break;
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentJustified:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Justified;
                        break;
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentLeft:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.LeftAlign;
                        break;
                    case CrystalDecisions.ReportAppServer.ReportDefModel.CrAlignmentEnum.crAlignmentDecimal:
                        _rsTextObject.ObjectFormat.HorizontalAlignment = CrystalDecisions.Shared.Alignment.Decimal;
                        break;
                }
                // Any error from refreshing the report is caught and ignored, so the formatting
                // steps below still run.
                try
                {
                    _ReportDocument.Refresh();
                }
                catch (Exception)
                {
                }
                // After this, font, color and the format flags read through _ObjectFormat at the
                // start are written back to the engine object.
                _rsTextObject.ObjectFormat.Dispose();

                _rsTextObject.ApplyFont(fn);
                _rsTextObject.Color = c;
                // This runs after the switch above, so the alignment read through _ObjectFormat is
                // the one the object keeps.
                _rsTextObject.ObjectFormat.HorizontalAlignment = _ObjectFormat.HorizontalAlignment;
                _rsTextObject.ObjectFormat.EnableSuppress = _ObjectFormat.EnableSuppress;
                _rsTextObject.ObjectFormat.EnableKeepTogether = _ObjectFormat.EnableKeepTogether;
                _rsTextObject.ObjectFormat.EnableCloseAtPageBreak = _ObjectFormat.EnableCloseAtPageBreak;
                _rsTextObject.ObjectFormat.EnableCanGrow = _ObjectFormat.EnableCanGrow;
                _rsTextObject.ObjectFormat.CssClass = _ObjectFormat.CssClass;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Walks every subreport in index order; for each object it first runs
        /// SetupConditionalFormulas, then passes field, text and chart objects to their subreport
        /// handlers, and other kinds get only the first step.
        /// </summary>
        private void SetupSubreportSystemInfo() //Setup the Subreports 
        {
            try
            {
                // With no subreports nothing runs.
                if (_ReportDocument.Subreports.Count > 0)
                {
                    ReportObjectController _roc = null;

                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {

                        // Gets the RAS object controller of the subreport with this index's name;
                        // it is passed to the handlers so they work on that subreport's model and
                        // not on the main report's.
                        _roc = (ReportObjectController)RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name)
                            .ReportDefController.ReportObjectController;
                        foreach (ReportObject _rasReportObject in _roc.GetAllReportObjects())
                        {
                            SetupConditionalFormulas(_rasReportObject);

                            switch (_rasReportObject.Kind)
                            {
                                case CrReportObjectKindEnum.crReportObjectKindFieldObject:
                                    SetupSubReportFieldObject(_rasReportObject, _ReportDocument.Subreports[i].Name,_roc);
                                    break;

                                case CrReportObjectKindEnum.crReportObjectKindTextObject:
                                    SetupSubReportTextObject(_rasReportObject, _ReportDocument.Subreports[i].Name,_roc);
                                    break;
                                case CrReportObjectKindEnum.crReportObjectKindChartObject:
                                    TranslateSubreportChartTitle(_rasReportObject,_roc);
                                    break;
                            }
                        }
                        // Cleared before the next subreport, which gets its own controller.
                        _roc = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from any subreport stop the loop and are passed to the caller.
                throw e;
            }
        }
    }
}
