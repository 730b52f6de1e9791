/*
 * Checks that the table-link serializer writes the same join XML whether it is built from a report
 * path or from an already loaded ReportDocument. Alias text files in a temporary directory give
 * user names for tables, and the test expects these names in place of the report's own aliases. It
 * checks the HasTableLinks flag, the first main-report link and the first link of the first
 * subreport.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CrystalDecisions.CrystalReports.Engine;
using Xunit;
using ZENVIVIK;

public class TableLinksXmlTests
{
    private static readonly string Report = Path.Combine("Data", "Reports", "links.rpt");

    /// <summary>
    /// Gets the i-th TableLink under the TableLinks child. It throws instead of returning null when
    /// the element is missing or has fewer than i+1 links, so a missing link fails the test at
    /// once.
    /// </summary>
    private static XElement Link(XElement links, int i)
    {
        return links.Element("TableLinks").Elements("TableLink").ElementAt(i);
    }

    [Fact]
    public void SerializeTableLinksToXML_WritesMainAndSubreportLinksWithUserAliases()
    {
        // A random name keeps parallel or repeated runs from sharing alias files.
        string aliasDir = Path.Combine(Path.GetTempPath(), "srs-links-" + Path.GetRandomFileName());
        Directory.CreateDirectory(aliasDir);
        try
        {
            // Alias files are named after the report title and after the subreport.
            File.WriteAllText(Path.Combine(aliasDir, "OrderList.txt"), "Customer:UserCustomer");
            // The expected output shows each line mapping a table to a user alias, so Customer
            // appears as UserCustomer.
            File.WriteAllText(Path.Combine(aliasDir, "Lines.txt"), "Stock:UserStock");

            ReportDocument doc = new ReportDocument();
            doc.Load(Report);
            var fromFile = new SRS_Serialize_Table_Links_To_XML(Report) { ReportDirectory = aliasDir + Path.DirectorySeparatorChar };
            var fromDocument = new SRS_Serialize_Table_Links_To_XML(doc) { ReportDirectory = aliasDir + Path.DirectorySeparatorChar };

            // The same assertions run on both serializers, so both ways of building one must give
            // the same XML.
            foreach (var serializer in new[] { fromFile, fromDocument })
            {
                XElement joins = XElement.Parse(serializer.SerializeTableLinksToXML());
                Assert.Equal("true", (string)joins.Attribute("HasTableLinks"));

                XElement main = Link(joins.Element("MainReport"), 0);
                Assert.Equal("Orders", (string)main.Element("SourceTableAlias"));
                Assert.Equal("UserCustomer", (string)main.Element("TargetTableAlias"));
                Assert.Equal(new[] { "Customer_Id" }, main.Element("SourceFields").Elements("SourceField").Select(e => e.Value));
                Assert.Equal(new[] { "Customer_Id" }, main.Element("TargetFields").Elements("TargetField").Select(e => e.Value));
                Assert.Equal("crTableJoinTypeLeftOuterJoin", (string)main.Element("JoinType"));

                XElement subreport = joins.Element("SubReports").Element("SubReport");
                Assert.Equal("Lines", (string)subreport.Attribute("Name"));
                XElement sub = Link(subreport, 0);
                Assert.Equal("Line", (string)sub.Element("SourceTableAlias"));
                Assert.Equal("UserStock", (string)sub.Element("TargetTableAlias"));
                // The field lists are compared in order, so a two-field link must keep its source
                // and target fields paired by position.
                Assert.Equal(new[] { "Line_Id", "Warehouse" }, sub.Element("SourceFields").Elements("SourceField").Select(e => e.Value));
                Assert.Equal(new[] { "Line_Id", "Warehouse" }, sub.Element("TargetFields").Elements("TargetField").Select(e => e.Value));
                Assert.Equal("crTableJoinTypeEqualJoin", (string)sub.Element("JoinType"));
            }
        }
        finally
        {
            // The recursive delete runs in finally, so alias files are removed even when an
            // assertion fails.
            Directory.Delete(aliasDir, true);
        }
    }
}
