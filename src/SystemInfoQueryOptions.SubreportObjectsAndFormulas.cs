/*
 * Turns references to system information, query options and translated text in Crystal Reports
 * subreport objects and formula fields into literal values. Changes to the report definition go
 * through the ReportAppServer controllers reached via RCD. The engine-side _ReportDocument is
 * looked up by the same object name to read font, color and alignment, and to apply them again
 * after each change. Values come from the SystemInformation, QueryOptions and TranslatedText
 * dictionaries, keyed by the text after the last "." of a reference whose root is XmlRootNode.
 * Text translation goes through GetTranslateText, which relies on the shared hasUserDefined and
 * _strGetUserDefined fields.
 */
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using System;
using System.Collections.Generic;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Replaces a subreport field object bound to a SystemInformation value with a text object
        /// of the same name, position, size and section. The text object holds the looked-up value
        /// as plain text. Font and color are read from the engine object before the field is
        /// removed and applied to the new engine object after it is added.
        /// </summary>
        private void SetupSubReportFieldObject(ReportObject _rasReportObject, string subRptName, ReportObjectController rasObjectController)
        {
            try
            {
                String[] FormulaName = null;
                string transText;
                ParagraphTextElement rasParagraphTextElement = null;
                TextObject rasTextObject = new TextObjectClass();
                Paragraph rasParagraph = null;
                CrystalDecisions.CrystalReports.Engine.TextObject crTextObject = null;
                System.Drawing.Font crSubRptFont = null;
                System.Drawing.Color crSubRptColor;

                // The cast throws InvalidCastException for any report object that is not a field,
                // and the catch below rethrows it.
                FieldObject rasFieldObject = (FieldObject)_rasReportObject;
                // A data source containing "{@" is a formula field reference, and such fields are
                // left untouched.
                if (rasFieldObject.DataSourceName.Contains("{@"))
                { return; }

                // Any other data source without "SystemInformation" falls through, and the method
                // does nothing.
                if (rasFieldObject.DataSourceName.Contains("SystemInformation"))
                {
                    // Strips the first and last character of the data source name and splits on
                    // '.', so a name shaped like "{Root/SystemInformation.UserName}" yields
                    // "UserName" as FormulaName[1]. A name without a '.' makes FormulaName[1] throw.
                    FormulaName = rasFieldObject.DataSourceName.Substring(1, rasFieldObject.DataSourceName.Length - 2).Split('.');

                    // The engine-side object is found by the RAS object's name, so both models
                    // must use the same name for this object.
                    CrystalDecisions.CrystalReports.Engine.FieldObject currentSubRptFieldObj = (CrystalDecisions.CrystalReports.Engine.FieldObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[rasFieldObject.Name];
                    crSubRptFont = currentSubRptFieldObj.Font;
                    crSubRptColor = currentSubRptFieldObj.Color;
                    //Remove the object
                    rasObjectController.Remove(rasFieldObject);

                    //Create replacement
                    rasTextObject.Paragraphs.RemoveAll();
                    rasParagraphTextElement = new ParagraphTextElementClass();
                    // If the key is missing, TryGetValue sets transText to null, and the new text
                    // element gets a null Text.
                    SystemInformation.TryGetValue(FormulaName[1], out transText);
                    rasParagraphTextElement.Text = transText;

                    rasParagraph = new ParagraphClass();
                    rasParagraph.ParagraphElements.Add(rasParagraphTextElement);

                    rasTextObject.Paragraphs.Add(rasParagraph);
                    // The removed field's name is reused, so the engine lookup by
                    // rasTextObject.Name further down finds the new text object.
                    rasTextObject.Name = rasFieldObject.Name;

                    rasTextObject.Left = rasFieldObject.Left;
                    rasTextObject.Width = rasFieldObject.Width;
                    rasTextObject.Format = rasFieldObject.Format;
                    rasTextObject.Height = rasFieldObject.Height;
                    rasTextObject.Top = rasFieldObject.Top;

                    // The RAS format is set to centered here, and the engine-side alignment is
                    // then set by the switch on the field's format.
                    rasTextObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;

                    // The section is found by name in the subreport's own definition, so the
                    // replacement lands in the section the field came from, at index 0.
                    Section rasSubSection = RCD.SubreportController.GetSubreport(subRptName).ReportDefController.ReportDefinition.FindSectionByName(rasFieldObject.SectionName);
                    rasObjectController.Add(rasTextObject, rasSubSection, 0);
                    crTextObject = (CrystalDecisions.CrystalReports.Engine.TextObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[rasTextObject.Name];

                    // Maps each RAS alignment value to the matching engine Alignment, and any
                    // other value leaves the engine alignment as it is.
                    switch (rasFieldObject.Format.HorizontalAlignment)
                    {
                        case CrAlignmentEnum.crAlignmentDecimal:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                            break;
                        case CrAlignmentEnum.crAlignmentDefault:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentHorizontalCenter:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentJustified:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                            break;
                        case CrAlignmentEnum.crAlignmentLeft:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentRight:
                            crTextObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                            break;
                    }
                    crTextObject.ApplyFont(crSubRptFont);
                    crTextObject.Color = crSubRptColor;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Rebuilds a subreport text object element by element. Literal text is translated through
        /// GetTranslateText, SystemInformation and QueryOptions fields are inlined as text, and
        /// other field elements are kept. The result replaces the original through
        /// rasObjectController.Modify, after which the engine object's font, color and format
        /// settings are set again.
        /// </summary>
        private void SetupSubReportTextObject(ReportObject _rasReportObject, string subRptName, ReportObjectController rasObjectController)
        {
            try
            {
                string fieldValue = "";
                string textValue = "";

                // The engine object is looked up by the RAS object's name, and its font, color and
                // ObjectFormat are read before Modify so they can be applied again afterwards.
                CrystalDecisions.CrystalReports.Engine.TextObject crSubRptTextObject = (CrystalDecisions.CrystalReports.Engine.TextObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[_rasReportObject.Name];
                string systemValue = "";
                bool spaceAtBack = false;
                bool spaceAtFront = false;
                bool paraElemAdded = false;
                System.Drawing.Font crSubRptFont = null;
                System.Drawing.Color crSubRptColor;

                string[] FormulaName = null;
                string[] FormulaName2 = null;

                TextObject rasTextObject = null;
                TextObject boTextObject = null;
                Paragraph rasParagraph = null;
                ParagraphTextElement rasParaElem = null;
                ParagraphFieldElement rasParaElmFld = null;

                TextObject boSubRptTextObject = (TextObject)_rasReportObject;

                crSubRptFont = crSubRptTextObject.Font;
                crSubRptColor = crSubRptTextObject.Color;

                boTextObject = boSubRptTextObject;
                CrystalDecisions.CrystalReports.Engine.ObjectFormat crOrgReportObject = crSubRptTextObject.ObjectFormat;

                // Cloning keeps the object's other properties, and the paragraphs are cleared so
                // that only rebuilt ones remain.
                rasTextObject = (TextObject)boTextObject.Clone(true);
                rasTextObject.Paragraphs.RemoveAll();

                // For each source paragraph X, every element Y yields at most one text element and
                // one field element in a new paragraph.
                for (int X = 0; X < boTextObject.Paragraphs.Count; X++)
                {
                    for (int Y = 0; Y < boTextObject.Paragraphs[X].ParagraphElements.Count; Y++)
                    {
                        if (boTextObject.Paragraphs[X].ParagraphElements[Y].Kind == CrParagraphElementKindEnum.crParagraphElementKindText)
                        {
                            ParagraphTextElement paraTextObj = null;

                            paraTextObj = (ParagraphTextElement)boTextObject.Paragraphs[X].ParagraphElements[Y];
                            if (paraTextObj.Text != null)
                            {
                                // A trailing space is kept around translation, e.g. "Total "
                                // translates "Total" and appends one space.
                                if (paraTextObj.Text.EndsWith(" "))
                                {
                                    spaceAtBack = true;
                                }
                                if (paraTextObj.Text.StartsWith(" "))
                                {
                                    spaceAtFront = true;
                                }
                                // A lone space is kept as it is rather than being translated.
                                if (paraTextObj.Text == " ")
                                {
                                    textValue += paraTextObj.Text;
                                }
                                else
                                {
                                    if (spaceAtBack)
                                    {
                                        textValue += GetTranslateText(paraTextObj.Text.TrimEnd(), _rasReportObject.Name) + " ";
                                    }
                                    else
                                    {
                                        textValue += GetTranslateText(paraTextObj.Text, _rasReportObject.Name);
                                    }
                                    // textValue holds only this element's output at this point, so
                                    // a leading space goes before it: " Total" becomes " " plus
                                    // the translation of "Total".
                                    if (spaceAtFront)
                                    {
                                        textValue = " " + textValue;
                                    }
                                }
                            }
                        }
                        if (boTextObject.Paragraphs[X].ParagraphElements[Y].Kind == CrParagraphElementKindEnum.crParagraphElementKindField)
                        {
                            rasParaElmFld = null;
                            rasParaElmFld = (ParagraphFieldElement)boTextObject.Paragraphs[X].ParagraphElements[Y];
                            if (rasParaElmFld.DataSource != null)
                            {
                                // A field such as "{Root/SystemInformation.UserName}" becomes
                                // plain text: FormulaName[1] is "UserName", and its dictionary
                                // value is appended to textValue.
                                if (rasParaElmFld.DataSource.ToString().Contains("SystemInformation"))
                                {
                                    FormulaName = rasParaElmFld.DataSource.Substring(1, rasParaElmFld.DataSource.Length - 2).Split('.');
                                    SystemInformation.TryGetValue(FormulaName[1], out systemValue);
                                    textValue += systemValue;
                                }
                                else if (rasParaElmFld.DataSource.ToString().Contains("QueryOptions"))
                                {
                                    FormulaName2 = rasParaElmFld.DataSource.Substring(1, rasParaElmFld.DataSource.Length - 2).Split('.');
                                    QueryOptions.TryGetValue(FormulaName2[1], out systemValue);
                                    textValue += systemValue;
                                }
                                else
                                {
                                    // Any other field keeps its data source in fieldValue, so the
                                    // original field element is carried into the new paragraph
                                    // below.
                                    fieldValue = rasParaElmFld.DataSource.ToString();
                                }
                            }
                        }

                        rasParaElem = new ParagraphTextElementClass();
                        rasParaElem.Text = textValue;

                        ParagraphFieldElement rasParaElmFldOrgParagraphElement = new ParagraphFieldElementClass();
                        rasParaElmFldOrgParagraphElement.DataSource = fieldValue;

                        if (rasParagraph == null)
                        {
                            rasParagraph = new ParagraphClass();
                        }
                        // An empty textValue adds no text element. For example, a
                        // SystemInformation field whose key is missing yields a null systemValue,
                        // "" += null stays "", and so the element is dropped.
                        if (textValue != "")
                        {
                            rasParagraph.ParagraphElements.Add(rasParaElem);
                            paraElemAdded = true;
                        }
                        if (fieldValue != "")
                        {
                            // The original field element object from the source paragraph is
                            // added, not the newly built one.
                            rasParagraph.ParagraphElements.Add(rasParaElmFld);
                            paraElemAdded = true;
                        }
                        // Resetting here keeps one element's text, field and space flags from
                        // leaking into the next element.
                        textValue = String.Empty;
                        fieldValue = String.Empty;
                        spaceAtBack = false;
                        spaceAtFront = false;
                    }
                    rasTextObject.TextObjectFormat = boTextObject.TextObjectFormat;
                    // A paragraph whose elements all produced nothing is left out of the rebuilt
                    // object.
                    if (paraElemAdded)
                    {
                        rasTextObject.Paragraphs.Add(rasParagraph);
                    }

                    paraElemAdded = false;
                    rasParagraph = null;
                }
                rasTextObject.Format.HorizontalAlignment = boTextObject.Format.HorizontalAlignment;

                ObjectFormat boOriginalTextObject = boSubRptTextObject.Format;

                // Modify swaps the original RAS text object for the rebuilt clone in the subreport
                // definition.
                rasObjectController.Modify(boTextObject, rasTextObject);
                textValue = String.Empty;
                fieldValue = String.Empty;

                // Sets the engine object's alignment from the original RAS format, using the same
                // mapping as in SetupSubReportFieldObject.
                switch (boOriginalTextObject.HorizontalAlignment)
                {
                    case CrAlignmentEnum.crAlignmentDecimal:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                        break;
                    case CrAlignmentEnum.crAlignmentDefault:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentHorizontalCenter:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentJustified:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                        break;
                    case CrAlignmentEnum.crAlignmentLeft:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentRight:
                        crSubRptTextObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                        break;
                }
                try
                {
                    // Any exception from Refresh is swallowed, so the font, color and format
                    // assignments below still run.
                    _ReportDocument.Refresh();
                }
                catch (Exception) { }
                crSubRptTextObject.ObjectFormat.Dispose();

                // Applies the font and color read before Modify, and then the format flags from
                // the ObjectFormat obtained at the start.
                crSubRptTextObject.ApplyFont(crSubRptFont);
                crSubRptTextObject.Color = crSubRptColor;
                crSubRptTextObject.ObjectFormat.HorizontalAlignment = crOrgReportObject.HorizontalAlignment;
                crSubRptTextObject.ObjectFormat.EnableSuppress = crOrgReportObject.EnableSuppress;
                crSubRptTextObject.ObjectFormat.EnableKeepTogether = crOrgReportObject.EnableKeepTogether;
                crSubRptTextObject.ObjectFormat.EnableCloseAtPageBreak = crOrgReportObject.EnableCloseAtPageBreak;
                crSubRptTextObject.ObjectFormat.EnableCanGrow = crOrgReportObject.EnableCanGrow;
                crSubRptTextObject.ObjectFormat.CssClass = crOrgReportObject.CssClass;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Replaces each "{Root/SystemInformation.Key}", "{Root/QueryOptions.Key}" and
        /// "{Root/TranslatedText.Key}" in formula text with the value in double quotes, where Root
        /// is XmlRootNode. For example, with XmlRootNode "Root", the prefix
        /// "{Root/SystemInformation." is 24 characters long. In
        /// "{Root/SystemInformation.UserName}", Index is therefore 24 and Length is 8, and the
        /// whole token becomes "\"value\"".
        /// </summary>
        private string UpdateSystemInfoText(string CurrentFormulaText)
        {
            try
            {
                string systemValue = string.Empty;
                int Index = 0;
                int Length = 0;
                // Each pass removes every copy of one token, and the loop ends once no token of
                // this exact shape is left. A section name elsewhere in the text stays as written.
                while (CurrentFormulaText.Contains("{" + XmlRootNode + "/SystemInformation."))
                {
                    systemValue = "{" + XmlRootNode + "/SystemInformation.";
                    Index = CurrentFormulaText.IndexOf(systemValue) + systemValue.Length;
                    // If no "}" follows the prefix, IndexOf returns -1, Length turns negative, and
                    // Substring throws.
                    Length = CurrentFormulaText.IndexOf("}", Index) - Index;
                    // A missing key leaves systemValue null, and concatenating null gives "\"\"",
                    // so the token is still removed and the loop advances.
                    SystemInformation.TryGetValue(CurrentFormulaText.Substring(Index, Length), out systemValue);

                    CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/SystemInformation." + CurrentFormulaText.Substring(Index, Length) + "}", "\"" + systemValue + "\"");
                }
                while (CurrentFormulaText.Contains("{" + XmlRootNode + "/QueryOptions."))
                {
                    systemValue = "{" + XmlRootNode + "/QueryOptions.";
                    Index = CurrentFormulaText.IndexOf(systemValue) + systemValue.Length;
                    Length = CurrentFormulaText.IndexOf("}", Index) - Index;
                    QueryOptions.TryGetValue(CurrentFormulaText.Substring(Index, Length), out systemValue);

                    CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/QueryOptions." + CurrentFormulaText.Substring(Index, Length) + "}", "\"" + systemValue + "\"");
                }
                // With an empty TranslatedText dictionary, TranslatedText tokens stay in the
                // formula unchanged.
                if (TranslatedText.Count > 0)
                {
                    while (CurrentFormulaText.Contains("{" + XmlRootNode + "/TranslatedText."))
                    {
                        systemValue = "{" + XmlRootNode + "/TranslatedText.";
                        Index = CurrentFormulaText.IndexOf(systemValue) + systemValue.Length;
                        Length = CurrentFormulaText.IndexOf("}", Index) - Index;
                        TranslatedText.TryGetValue(CurrentFormulaText.Substring(Index, Length), out systemValue);

                        CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/TranslatedText." + CurrentFormulaText.Substring(Index, Length) + "}", "\"" + systemValue + "\"");
                    }
                }
                return CurrentFormulaText;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        //SetupFormulaFields
        private void SetupFormulaFields()
        {
            try
            {
                FormulaField newFormulaFld = null;

                // Every formula field is cloned, but only those whose text mentions one of the
                // three sources are rewritten and written back.
                foreach (FormulaField formulaFields in RCD.DataDefController.DataDefinition.FormulaFields)
                {
                    newFormulaFld = (FormulaField)formulaFields.Clone(true);
                    if (formulaFields.Text != null)
                    {
                        if (formulaFields.Text.Contains("SystemInformation") || formulaFields.Text.Contains("QueryOptions") || formulaFields.Text.Contains("TranslatedText"))
                        {
                            newFormulaFld.Text = UpdateSystemInfoText(newFormulaFld.Text);
                            // Modify replaces the original formula field with the clone that now
                            // carries the literal values.
                            RCD.DataDefController.FormulaFieldController.Modify(formulaFields, newFormulaFld);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Replaces exact "{Root/SystemInformation.Key}" tokens with the value in double quotes,
        /// and "{Root/QueryOptions.Key}" tokens with the value in single quotes, by walking each
        /// dictionary's keys.
        /// </summary>
        private string ReplaceXpathQueries(string CurrentFormulaText)
        {
            try
            {
                foreach (KeyValuePair<string, string> kvp in SystemInformation)
                {
                    // Once the text has no "{" or no "}", no token can remain, so the scan stops
                    // early.
                    if (!CurrentFormulaText.Contains("{") || !CurrentFormulaText.Contains("}"))
                    {
                        break;
                    }
                    // ToLower applies only to the "}" literal, so a key matches only with exactly
                    // the same case.
                    if (CurrentFormulaText.Contains("{" + XmlRootNode + "/SystemInformation." + kvp.Key + "}".ToLower()))
                    {
                        CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/SystemInformation." + kvp.Key + "}", "\"" + kvp.Value + "\"");
                    }
                }
                // The QueryOptions pass runs only when the text still mentions "QueryOptions".
                if (CurrentFormulaText.Contains("QueryOptions"))
                {
                    foreach (KeyValuePair<string, string> kvp in QueryOptions)
                    {
                        if (!CurrentFormulaText.Contains("{") || !CurrentFormulaText.Contains("}"))
                        {
                            break;
                        }
                        if (CurrentFormulaText.Contains("{" + XmlRootNode + "/QueryOptions." + kvp.Key + "}".ToLower()))
                        {
                            // QueryOptions values are put in single quotes, whereas
                            // SystemInformation values get double quotes.
                            CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/QueryOptions." + kvp.Key + "}", "'" + kvp.Value + "'");
                        }
                    }
                }
                return CurrentFormulaText;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Returns the translation of trimmed text for the named object. A non-empty user-defined
        /// value from GetUserDefined takes priority, and otherwise getTranslation is used, with
        /// line-break handling when the text holds both "\r" and "\n".
        /// </summary>
        private string GetTranslateText(string transText, string textName)
        {
            try
            {
                transText = transText.TrimEnd().TrimStart();

                // The shared flag is cleared before each GetUserDefined call, so a true result
                // left from an earlier call cannot make this text return an old value.
                hasUserDefined = false;
                _strGetUserDefined = GetUserDefined(transText, textName);

                if (hasUserDefined && _strGetUserDefined != "")
                {
                    transText = _strGetUserDefined;
                    return transText;
                }

                int strLen = transText.Length;

                // Empty or all-whitespace input returns "" without calling getTranslation.
                if (strLen == 0)
                { return transText; }

                if (transText.Contains("\n") && transText.Contains("\r"))
                {
                    // Line breaks are first turned into the "&r" and "&n" markers, so a "\r\n"
                    // pair can be found as "&r&n".
                    string strTranslate = transText.Replace("\n", "&n");
                    strTranslate = strTranslate.Replace("\r", "&r");

                    int chrIndex = strTranslate.IndexOf("&r&n");

                    if (chrIndex == 0)
                    {
                        strTranslate = strTranslate.Replace("&r&n", "");
                        strTranslate = getTranslation(strTranslate, false);
                        return ("\r\n" + strTranslate);
                    }
                    else if (chrIndex == strLen - 2)
                    {
                        strTranslate = strTranslate.Replace("&r&n", "");
                        strTranslate = getTranslation(strTranslate, false);
                        return (strTranslate + "\r\n");
                    }
                    else
                    {
                        // Inner line breaks become one space before translation: "Net\r\nTotal" is
                        // translated as "Net Total". If "\r" and "\n" occur but never as a pair,
                        // chrIndex is -1 and the text keeps its markers.
                        strTranslate = strTranslate.Replace("&r&n", " ");
                        return getTranslation(strTranslate, false);
                    }
                }
                else
                {
                    // Text without both break characters is translated as a single line.
                    transText = getTranslation(transText, false);
                    return transText;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
    }


}
