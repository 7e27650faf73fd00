/*
 * Checks how retained valuation methods are ranked and how their report sections are moved into
 * that order. The first test runs a whole generator over a template with four bookmarked sections
 * and reads back the saved JSON; the second calls the ordering directly on a data map.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalneRo.Tests
{
    public class ReorderTests
    {
        [Fact]
        public async Task ReorderValuationMethods_PutsTheRetainedSectionsInRankOrder()
        {
            const string cap = "Capitalisation\rCap text\r", building = "Building\rValue 10\r", sum = "Summation\rSum text\r", land = "Land\rLand text\r";
            string body = "Intro\r" + cap + building + sum + land + "End\r";
            object[] Bookmark(string name, string text) => Doc.Over(body, "Bookmark", name, text);
            string folder = Doc.NewFolder();
            string template = Doc.Write(folder, Doc.Story(body,
                Bookmark("VAMethod_Capitalisation", cap), Bookmark("VAMethodTitle_Capitalisation", "Capitalisation"),
                Bookmark("VAMethod_DCBuilding", building), Bookmark("VAMethodTitle_DCBuilding", "Building"), Bookmark("_BuildingValue", "10"),
                Bookmark("VAMethod_Summation", sum), Bookmark("VAMethod_DCLand", land), Bookmark("VAMethodTitle_DCLand", "Land"),
                Doc.Over(body, "Format", "Bold", "Land")));
            // Land ranks Primary, Building Secondary and Capitalisation Tertiary, while Summation,
            // though ranked Primary, is removed and so takes no part in the order.
            JObject data = new JObject
            {
                ["VARemoval_Capitalisation"] = "Retained", ["CapApproachSeq"] = "Tertiary",
                ["VARemoval_DCBuilding"] = "Retained", ["BuildingApproachSeq"] = "Secondary",
                ["VARemoval_DCLand"] = "Retained", ["LandApproachSeq"] = "Primary",
                ["VARemoval_Summation"] = "Removed", ["SumApproachSeq"] = "Primary",
            };
            string target = Path.Combine(folder, "report.docx");
            ReportGenerator generator = new ReportGenerator(data.ToString(), template, target);
            generator.OpenDocument();

            // The returned names follow the ranks, and Summation is left out.
            Assert.Equal("Direct Comparison (Land) Method, Direct Comparison (Building) Method, Capitalisation Method",
                await generator.ReorderValuationMethods());
            generator.CloseDocument();

            JToken saved = Doc.Read(target)["Body"];
            // The retained sections fill the slots the retained ones held, in rank order: Land
            // takes Capitalisation's first slot, Building keeps the second, and Capitalisation
            // moves to Land's old last slot, while Summation stays where it was.
            Assert.Equal("Intro\r" + land + building + sum + cap + "End\r", (string)saved["Text"]);
            // Every bookmark, the nested titles and _BuildingValue included, still covers the same
            // text after the move, and the Bold format travels with the Land title.
            Assert.Equal(new[] { cap }, Doc.Under(saved, "Bookmark", "VAMethod_Capitalisation"));
            Assert.Equal(new[] { "Capitalisation" }, Doc.Under(saved, "Bookmark", "VAMethodTitle_Capitalisation"));
            Assert.Equal(new[] { building }, Doc.Under(saved, "Bookmark", "VAMethod_DCBuilding"));
            Assert.Equal(new[] { "Building" }, Doc.Under(saved, "Bookmark", "VAMethodTitle_DCBuilding"));
            Assert.Equal(new[] { "10" }, Doc.Under(saved, "Bookmark", "_BuildingValue"));
            Assert.Equal(new[] { sum }, Doc.Under(saved, "Bookmark", "VAMethod_Summation"));
            Assert.Equal(new[] { land }, Doc.Under(saved, "Bookmark", "VAMethod_DCLand"));
            Assert.Equal(new[] { "Land" }, Doc.Under(saved, "Bookmark", "VAMethodTitle_DCLand"));
            Assert.Equal(new[] { "Land" }, Doc.Under(saved, "Format", "Bold"));
        }

        [Fact]
        public void Get_OrdersTheRetainedApproachesByRank()
        {
            JObject map = new JObject
            {
                ["VARemoval_Capitalisation"] = "Retained", ["CapApproachSeq"] = "Secondary",
                ["VARemoval_DCBuilding"] = "Retained", ["BuildingApproachSeq"] = "Unranked",
                ["VARemoval_DCLand"] = "Retained", ["LandApproachSeq"] = "Primary",
                ["VARemoval_Summation"] = "Retained", ["SumApproachSeq"] = "Secondary",
                ["VARemoval_DCF"] = "Removed", ["CashflowApproachSeq"] = "Primary",
            };

            // Primary comes first; Capitalisation and Summation, both Secondary, keep that
            // relative order; the Unranked Building comes last; DCF is dropped though ranked
            // Primary, as it is removed.
            Assert.Equal(new[] { "VAMethod_DCLand", "VAMethod_Capitalisation", "VAMethod_Summation", "VAMethod_DCBuilding" },
                ValuationMethodOrder.Get(map).Select(method => method.SectionBookmark));
        }
    }
}
