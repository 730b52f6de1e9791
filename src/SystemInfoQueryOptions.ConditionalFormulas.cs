/*
 * Rewrites the conditional format formulas of a Crystal Reports RAS report object in place,
 * passing those that mention system information, query options or translated text through
 * UpdateSystemInfoText. SetupConditionalFormulas visits the twelve condition formula slots 0
 * through 11 of the object's Format.ConditionFormulas, each exactly once, and skips slots whose
 * text is null or empty. A slot is rewritten only when its text contains "SystemInformation",
 * "QueryOptions" or "TranslatedText". Nothing is returned; the change lives in the report object
 * passed in. The method is private, so only other code in SystemInfoQueryOptions decides which
 * report objects reach it.
 */
namespace ZENVIVIK {
    using System;
    using System.Windows.Forms;
    using CrystalDecisions.ReportAppServer.ReportDefModel;
    using CrystalDecisions.Shared;
    using System.Xml.Serialization;

    /// <summary>
    /// This class is used to process the Condition Formulas for the System Information Elements. If a format
    /// needs to be modified, this class is a good place to start
    /// </summary>
    public partial class SystemInfoQueryOptions {
        /// <summary>
        /// Updates the condition formulas of a report object that refer to the tagged System Information section.
        /// </summary>
        /// <param name="_rasReportObject">The Report Object that will have its format updated</param>
        private void SetupConditionalFormulas(ReportObject _rasReportObject) {
	        // The twelve slot checks below share one try block, so a failure in any slot stops the
	        // remaining ones from being visited.
	        try {
	            // Slot 8 is checked first. The null-or-empty guard keeps Contains from being
	            // called on a null Text, which would throw, and leaves blank formulas unchanged.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text)) {
	                // string.Contains here is ordinal and case-sensitive, and any one of the three
	                // substrings is enough. For example, "{SystemInformation.Title} = \"\""
	                // matches, while the same text written "systeminformation" does not and stays
	                // unchanged.
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text.Contains("TranslatedText")) {
	                    // The whole formula text is replaced by what UpdateSystemInfoText returns
	                    // for it, and the new value is written straight back into the report
	                    // object's format. Formulas that fail the match above are never passed to
	                    // it.
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)8].Text);
	                }
	            }
	            // Slot 11 repeats the same test. The slots are not visited in numeric order, but
	            // each check reads and writes only its own slot, so within this method the order
	            // does not change which slots are rewritten.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text)) {
	                // Text is read again from the report object for every Contains call rather
	                // than held in a local, so each test sees the slot's current value.
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)11].Text);
	                }
	            }
	            // Slot 10 uses the same empty guard; an empty formula here is left as is and the
	            // method moves on to the next slot.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)10].Text);
	                }
	            }
	            // Slot 9 goes through the same guard and substring test as the slots above.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)9].Text);
	                }
	            }
	            // Slot 4 is handled the same way; a formula that mentions none of the three
	            // substrings is skipped even if it is long or complex.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)4].Text);
	                }
	            }
	            // Slot 2, same null-or-empty guard before any substring test.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)2].Text);
	                }
	            }
	            // Slot 1, same pattern: guard, three-way substring match, then rewrite.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)1].Text);
	                }
	            }
	            // Slot 0 is reached only after eight other slots have been processed, so an
	            // exception there leaves those earlier eight already updated.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)0].Text);
	                }
	            }
	            // Slot 3 follows the same rules as the slots above.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)3].Text);
	                }
	            }
	            // Slot 7, same rules.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)7].Text);
	                }
	            }
	            // Slot 6, same rules.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)6].Text);
	                }
	            }
	            // Slot 5 is the last of the twelve slots. With the blocks above, every index from
	            // 0 through 11 is checked exactly once.
	            if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text)) {
	                if (_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text.Contains("SystemInformation") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text.Contains("QueryOptions") || _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text.Contains("TranslatedText")) {
	                    _rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.Formula[(CrObjectFormatConditionFormulaTypeEnum)5].Text);
	                }
	            }
	        } catch (Exception ex) {
	            // Any exception from reading a slot or from UpdateSystemInfoText is passed on to
	            // the caller. Slots already rewritten earlier in this call keep their new text,
	            // because nothing is rolled back.
	            throw ex;
	        }
	}
	    }
}
