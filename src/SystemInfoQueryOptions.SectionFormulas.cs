/*
 * Works over the section condition formulas of a Crystal Reports report definition. Selected
 * formula texts go through UpdateSystemInfoText, and the changed section is then swapped for a
 * deep clone of itself through the report section controller. Control walks every area, then every
 * section in it, then a fixed run of formula-type checks; each check has the same test, rewrite,
 * clone and swap steps. Two pieces of state carry across those steps. The local section and its
 * format are pointed at the clone after each swap, and a per-call counter gives each placeholder
 * section a distinct name. A placeholder is put into an area that holds one section before that
 * section is removed, and pulled out once the clone is back in, so the area is not left without a
 * section between the Remove and the Add.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Looks for section condition formulas that mention SystemInformation, QueryOptions or
        /// TranslatedText. Each match is passed through UpdateSystemInfoText, and the section is
        /// replaced in its area by a deep clone at the same index. Thirteen condition formula types
        /// are checked one after another, each with the same steps. Sections for which
        /// ContainsSubReport returns true are never rewritten or swapped. Any exception ends the
        /// whole pass and is passed on to the caller. Swaps already made stay in the report
        /// definition, and later sections are not visited.
        /// </summary>
        private void SetupSectionFormulasSystemInfo()
        {
            // A throw from any COM call, lookup or formula rewrite below abandons the rest of the
            // walk and is passed on to the caller.
            try
            {
                // Every area and every formula-type check in this call shares this counter, which
                // numbers the placeholder sections: the first one made is SRSDummy0, the next
                // SRSDummy1, and so on. It only ever goes up, once per placeholder, and is not
                // lowered when a placeholder is removed, so names within one call do not repeat.
                // Being a local, it starts again at 0 on the next call.
                int dummycount = 0;
                // Areas are visited in the order the report definition's Areas collection yields
                // them. Each area is finished, every section and every formula check, before the
                // next area begins. An area with no sections runs no checks.
                foreach (Area area in RCD.ReportDefinition.Areas)
                {
                    // C# makes the foreach variable read-only, so it cannot be pointed at a clone.
                    // The separate local declared below takes that role, while areaSection stays
                    // the object the enumerator handed out.
                    foreach (Section areaSection in area.Sections)
                    {
                        // After each swap these are set to the clone, so the blocks below test and
                        // rewrite the formulas of the section that stands in the area.
                        Section section = areaSection;
                        // The format is cached so the checks read condition formulas through one
                        // reference. Whenever section is pointed at a new clone after a swap, this
                        // must be read again from it, or later checks would test and rewrite the
                        // format of a section that is no longer in the area.
                        SectionFormat sectionFormat = section.Format;
                        // A section whose ConditionFormulas collection is empty skips all thirteen
                        // checks: no text is read, nothing is rewritten, no placeholder is made
                        // and no swap happens. A non-zero count only means at least one entry
                        // exists; each formula type is still looked up and tested for text on its
                        // own.
                        if (sectionFormat.ConditionFormulas.Count > 0)
                        {
                            // First check: the background-colour formula. IsNullOrEmpty guards the
                            // Contains calls below, which would throw on null text. A formula type
                            // with null or empty text is passed over, and the next check runs with
                            // section unchanged.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeBackgroundColor].Text))
                            {
                                // String.Contains(string) is an ordinal, case-sensitive search
                                // that matches anywhere in the text. "SystemInformation" inside a
                                // quoted string or a comment in the formula therefore counts,
                                // while "systeminformation" in lower case does not. The ||
                                // operator stops at the first match, so a formula naming two of
                                // the words is still rewritten only once for this type.
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeBackgroundColor]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeBackgroundColor]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeBackgroundColor].Text
                                        .Contains("TranslatedText"))
                                {
                                    // This test is made for each formula type on whatever section
                                    // holds at that moment. When it returns true, the formula text
                                    // is left exactly as it was and the next check runs; no
                                    // placeholder or clone is made.
                                    if (!ContainsSubReport(section))
                                    {
                                        // The rewritten text is stored on the section's format
                                        // before it is cloned. UpdateSystemInfoText always
                                        // receives non-empty text here, because of the check
                                        // above.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeBackgroundColor]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeBackgroundColor]
                                                    .Text);
                                        // This is a deep clone (argument true) of the rewritten
                                        // section. This object, not the original, is what goes
                                        // back into the area.
                                        Section clonedSection = section.Clone(true);

                                        // The index is read before any Add or Remove, so it is the
                                        // original's position, and both Adds below reuse it.
                                        // Example: a match at index 2 in a three-section area
                                        // makes no placeholder, the Remove leaves two sections,
                                        // and the clone is added back at index 2.
                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        // This is declared per check and left null unless the
                                        // one-section branch fills it, so the cleanup further down
                                        // can tell whether this swap made a placeholder it must
                                        // take out.
                                        Section dummySection = null;
                                        // The count is read before any change. With exactly one
                                        // section, removing it would leave the area with none
                                        // until the clone is added, so a placeholder goes in
                                        // first. Areas with two or more sections skip this branch
                                        // and swap directly.
                                        if (area.Sections.Count == 1)
                                        {
                                            // The placeholder is a new, empty SectionClass, not a
                                            // clone, so it does not copy the section being
                                            // replaced.
                                            dummySection = new SectionClass();
                                            // The name comes from the counter's current value. If
                                            // two placeholders were already made earlier in this
                                            // call, in any area or formula check, this one is
                                            // SRSDummy2.
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            // The counter is incremented right after the name is
                                            // built, so the next placeholder gets the next number.
                                            dummycount++;
                                            // The placeholder takes the area's kind so it can sit
                                            // in this area alongside the section it stands in for.
                                            dummySection.Kind = area.Kind;
                                            // The placeholder is inserted at the original's index
                                            // while the original is still there, taking the area
                                            // from one section to two. The Remove below then
                                            // leaves one section instead of none.
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        // The original is removed only after its clone has been
                                        // made and its index saved. In the one-section case the
                                        // placeholder is already in, so the area keeps a section
                                        // through this call.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        // Counts for a one-section area: 1 at the start, 2 after
                                        // the placeholder Add, 1 after the Remove, 2 after this
                                        // Add, and 1 again once the placeholder is removed below.
                                        // For a three-section area: 3, then 2 after the Remove,
                                        // then 3 after this Add, with no placeholder involved.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // Pointing section at the clone makes the later checks
                                        // test, rewrite and swap the clone that now stands in the
                                        // area. A section whose formulas match on k of the
                                        // thirteen types is swapped k times, and each swap clones
                                        // the previous clone. One that matches on background
                                        // colour and suppress is cloned twice.
                                        section = clonedSection;
                                        // The format is read again from the clone, because the
                                        // cached reference still points at the removed original's
                                        // format.
                                        sectionFormat = section.Format;
                                        // Two sections is what the one-section path leaves after
                                        // the swap: the clone and the placeholder. The count alone
                                        // cannot tell that case apart from a two-section area that
                                        // needed no placeholder, which also ends with two, hence
                                        // the null test next.
                                        if (area.Sections.Count == 2)
                                        {
                                            // Worked case for the null test: an area of two
                                            // sections with the match at index 1 makes no
                                            // placeholder. It goes 2, 1, 2 through the Remove and
                                            // Add and passes the count test, then stops here
                                            // because dummySection is null, so neither real
                                            // section is removed.
                                            if (dummySection != null)
                                            {
                                                // If taking the placeholder out throws, the
                                                // exception is dropped here and the walk goes on.
                                                // The placeholder, with its SRSDummy name, then
                                                // stays in the area beside the clone. That area
                                                // counts as two sections in later checks, so no new
                                                // placeholder is made for it.
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Second check: the page-orientation formula. If the first check
                            // swapped this section, sectionFormat is now the clone's format. This
                            // test therefore reads the copy that is in the area, with the
                            // rewritten background-colour text already in it.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypePageOrientation].Text))
                            {
                                // Only this formula type's own text decides whether it matches. A
                                // section already swapped for background colour is swapped again
                                // if its page-orientation formula also names one of the three
                                // words.
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypePageOrientation]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypePageOrientation]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypePageOrientation].Text
                                        .Contains("TranslatedText"))
                                {
                                    // ContainsSubReport is asked again for each formula type, so
                                    // it always sees the object held in section at that moment:
                                    // the loop's original or a clone from an earlier check.
                                    if (!ContainsSubReport(section))
                                    {
                                        // If this assignment came after the Clone call, the new
                                        // text would land on the section that is about to be
                                        // removed. The clone put into the area would then keep the
                                        // old page-orientation formula.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypePageOrientation]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypePageOrientation]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        // For a section already swapped by the first check,
                                        // section is that clone, so this returns the clone's
                                        // position in the area. The original has already been
                                        // removed.
                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        // The first check's placeholder was taken out when its
                                        // swap ended, so a one-section area is back to one section
                                        // here. A second placeholder, with the next counter
                                        // number, is made for this swap.
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        // After an earlier swap, this removes the previous clone;
                                        // the loop's own areaSection left the area at the first
                                        // swap.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        // Any throw from the Add or Remove calls above leaves this
                                        // check before this point. A placeholder made for this
                                        // swap then stays in the area.
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Third check: the hide-for-drilldown formula. For a section that
                            // matched neither earlier check, section is still the loop's original
                            // and nothing has been cloned yet, so a match here gives its first
                            // swap.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text))
                            {
                                // The three words carry equal weight: a formula that names only
                                // TranslatedText is rewritten and swapped exactly like one that
                                // names SystemInformation.
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableHideForDrillDown]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableHideForDrillDown]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // The argument is never null or empty, because of this
                                        // check's first test. Whatever UpdateSystemInfoText
                                        // returns becomes the formula text as it is, since the
                                        // return value is not tested before it is stored.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableHideForDrillDown]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableHideForDrillDown]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        // Placeholders are counted across the whole call. If
                                        // one-section areas earlier in the walk already needed
                                        // SRSDummy0 and SRSDummy1, a placeholder made here is
                                        // SRSDummy2.
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // Keeping section in step with the last Add means the
                                        // subreport test, the index lookup and the Remove in later
                                        // checks all act on the object that is in the area.
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Fourth check: the new-page-before formula. Its steps match every
                            // other check's, so a change to the test, rewrite or swap has to be
                            // made in all thirteen blocks. Otherwise sections will be treated
                            // differently depending on which formula type matched.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageBefore]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageBefore]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // UpdateSystemInfoText is called once per matching formula
                                        // type, with that type's text. A section whose
                                        // new-page-before and suppress formulas both match sees
                                        // two calls, one per text, and two swaps.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableNewPageBefore]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableNewPageBefore]
                                                    .Text);
                                        // The clone is taken from the section after this rewrite.
                                        // Rewrites from earlier checks are in it too, because
                                        // section is by now the clone those checks left.
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        // Remove receives the object in section, which after the
                                        // section's first swap is the latest clone rather than
                                        // areaSection.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    // The placeholder leaves only after the clone is in,
                                                    // so the area still holds the clone when its section
                                                    // count drops back to one.
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Fifth check: the print-at-bottom-of-page formula. The checks do not
                            // stop at the first match; this one runs whether or not any earlier
                            // check swapped the section.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text
                                        .Contains("TranslatedText"))
                                {
                                    // A true answer here skips only this formula type's rewrite.
                                    // Later checks ask again, and each decides for itself.
                                    if (!ContainsSubReport(section))
                                    {
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        // Only the count decides this branch, not the section's
                                        // kind or place: every one-section area takes it, and
                                        // every area of two or more sections does not.
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        // This test uses the count after the clone's Add, not the
                                        // count read earlier at the one-section test.
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Sixth check: the new-page-after formula. Both a null and an empty
                            // text make this test fail, so only formula types that hold some text
                            // reach the word search.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageAfter]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageAfter]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableNewPageAfter]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableNewPageAfter]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            // Each placeholder is a new object; one made by an
                                            // earlier check, even in this same area, is not
                                            // reused.
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        // Add receives the same area and index used for the
                                        // placeholder, so in the one-section case both new objects
                                        // are placed by the same insertIndex.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Seventh check: the suppress formula. Like each check, it reads the
                            // formula through sectionFormat, which the previous swap, if there was
                            // one, has already pointed at the current clone.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableSuppress].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppress]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppress]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppress].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableSuppress]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableSuppress]
                                                    .Text);
                                        // Clone(true) is called once per swap, so a section
                                        // swapped in several checks ends as a clone of a clone.
                                        // Each one carries every rewrite made so far.
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        // Between the Remove above and this Add, an area that
                                        // started with more than one section briefly holds one
                                        // fewer. No placeholder is needed there, because at least
                                        // one other section remains.
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Eighth check: the suppress-if-blank formula. Section and format here
                            // are whatever the suppress check left, so a swap there means this
                            // test reads the newer clone.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableSuppressIfBlank]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        // In a one-section area that already matched in the
                                        // seventh check, this makes the second placeholder for the
                                        // same area in a row, named with the next counter value.
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // Section is pointed at the clone before the cleanup
                                        // below, so even if removing the placeholder fails, later
                                        // checks act on the clone that was added.
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Ninth check: the keep-together formula. An empty or missing text
                            // here costs only the lookup; the word search, subreport test and swap
                            // are all skipped.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableKeepTogether].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableKeepTogether]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableKeepTogether]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableKeepTogether].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // The text given to UpdateSystemInfoText is read from the
                                        // same format object the result is written back to, so the
                                        // formula is replaced in place before any cloning.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableKeepTogether]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableKeepTogether]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        // For a three-section area this count is 3 after the swap,
                                        // so the cleanup is skipped. dummySection is null there
                                        // anyway, since no placeholder was made.
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Tenth check: the reset-page-number-after formula. It still runs for
                            // sections swapped by earlier checks, on the clone they left.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // From here until the next swap, section is the same
                                        // object the last Add put into the area, which the
                                        // following checks rely on when they look up its index and
                                        // remove it.
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Eleventh check: the underlay-section formula, tested and swapped
                            // with the same steps as the ten checks before it.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableUnderlaySection]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableUnderlaySection]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // This rewrite touches only the underlay-section formula;
                                        // the section's other formula texts are not changed by
                                        // this check.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableUnderlaySection]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableUnderlaySection]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Twelfth check: the CSS class formula. Its text goes through the same
                            // three-word test as the other formula types.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeCssClass].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeCssClass]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeCssClass]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeCssClass].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // The CSS class formula is rewritten by the same
                                        // UpdateSystemInfoText call as the others; nothing in this
                                        // method handles it differently.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeCssClass]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeCssClass]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // Section is pointed at the clone in this twelfth check
                                        // just as in the first, so the last check, clamp page
                                        // footer, reads the clone carrying the CSS class rewrite.
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Thirteenth and last check: the clamp-page-footer formula. After it,
                            // the inner loop moves on to the next section handed out by the area's
                            // enumerator, and the local section, whatever clone it holds, is
                            // dropped.
                            if (!String.IsNullOrEmpty(
                                    sectionFormat.ConditionFormulas[
                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                            .crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text))
                            {
                                if (
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableClampPageFooter]
                                        .Text.Contains("SystemInformation") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableClampPageFooter]
                                        .Text.Contains("QueryOptions") ||
                                    sectionFormat.ConditionFormulas[
                                            CrSectionAreaFormatConditionFormulaTypeEnum
                                                .crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text
                                        .Contains("TranslatedText"))
                                {
                                    if (!ContainsSubReport(section))
                                    {
                                        // This is the last rewrite of the walk for this section.
                                        // Once it is stored and the swap is made, the clone left
                                        // in the area holds every rewrite the thirteen checks
                                        // produced for it.
                                        sectionFormat.ConditionFormulas[
                                                CrSectionAreaFormatConditionFormulaTypeEnum
                                                    .crSectionAreaConditionFormulaTypeEnableClampPageFooter]
                                            .Text =
                                            UpdateSystemInfoText(
                                                sectionFormat.ConditionFormulas[
                                                        CrSectionAreaFormatConditionFormulaTypeEnum
                                                            .crSectionAreaConditionFormulaTypeEnableClampPageFooter]
                                                    .Text);
                                        Section clonedSection = section.Clone(true);

                                        int insertIndex =
                                            area.Sections.FindIndexOf(section);
                                        Section dummySection = null;
                                        if (area.Sections.Count == 1)
                                        {
                                            dummySection = new SectionClass();
                                            dummySection.Name = "SRSDummy" + dummycount.ToString();
                                            dummycount++;
                                            dummySection.Kind = area.Kind;
                                            _ReportDocument.ReportClientDocument.ReportDefController
                                                .ReportSectionController.Add(dummySection, area, insertIndex);
                                        }

                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Remove(section);
                                        _ReportDocument.ReportClientDocument.ReportDefController
                                            .ReportSectionController.Add(clonedSection, area, insertIndex);
                                        // Pointing section at the clone here affects no later
                                        // check for this section, since this is the last one. It
                                        // keeps section and sectionFormat matching the area for
                                        // the rest of this block.
                                        section = clonedSection;
                                        sectionFormat = section.Format;
                                        if (area.Sections.Count == 2)
                                        {
                                            if (dummySection != null)
                                            {
                                                try
                                                {
                                                    // For a one-section area this is the last
                                                    // placeholder removal for the section. A failure
                                                    // here is caught like the others, and the
                                                    // placeholder remains after the walk ends.
                                                    _ReportDocument.ReportClientDocument.ReportDefController
                                                        .ReportSectionController.Remove(dummySection);
                                                }
                                                catch (Exception ex)
                                                {
                                                    //By default, a report contains 7 sections 
                                                    //(3 header, 1 detail, and 3 footers). If you delete a section, do not delete all 7 sections, 
                                                    //leave at least one in place. Otherwise, when you refresh the report an exception is raised: 
                                                    //CrystalReportsEngine.LogonFailedException: Failed to load database information.
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw; rethrows the caught exception with its original stack trace,
                // unlike throw ex, so callers see where in the controller calls or formula
                // rewrites it began.
                throw;
            }
        }
    }
}
