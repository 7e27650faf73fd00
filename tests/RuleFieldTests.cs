/*
 * Checks that ReportGenerator turns rule regions into bookmarks and then keeps or cuts them by
 * their data values, nested regions included. Prepare builds the bookmarked template prepared.dotx
 * with a generator holding empty data. It then opens that template with a second generator holding
 * the test's data. Each case processes rules, calls CloseDocument and only then reads the target.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalneRo.Tests
{
    public class RuleFieldTests
    {
        private readonly string folder = Doc.NewFolder();

        // A template with rule 1 holding rule 2, prepared by MakeRemovalBookmarks
        private ReportGenerator Prepare(string body, JObject data, string target)
        {
            string prepared = Path.Combine(folder, "prepared.dotx");
            new ReportGenerator("{}", Doc.Write(folder, Doc.Story(body)), prepared).MakeRemovalBookmarks(new[] { "1", "2" }.ToList());
            ReportGenerator generator = new ReportGenerator(data.ToString(), prepared, target);
            generator.OpenDocument();
            return generator;
        }

        [Fact]
        public async Task ProcessRuleFieldWithBookmarks_KeepsRetainedRegionsAndRemovesTheOthers()
        {
            const string body = "Intro\rRR_ID=1\rPool RR_ID=2spa/RR_ID=2 area\rFence\r/RR_ID=1\rEnd\r";
            string target = Path.Combine(folder, "report.docx");
            ReportGenerator kept = Prepare(body, new JObject { ["1"] = "Retained", ["2"] = "Removed" }, target);

            Assert.True(await kept.ProcessRuleFieldWithBookmarks("2"));
            Assert.True(await kept.ProcessRuleFieldWithBookmarks("1"));
            kept.CloseDocument();
            // Rule 1's marker lines vanish with their paragraph marks, and "RR_ID=2spa/RR_ID=2" is
            // cut inline, leaving the two spaces in "Pool  area".
            Assert.Equal("Intro\rPool  area\rFence\rEnd\r", (string)Doc.Read(target)["Body"]["Text"]);

            ReportGenerator removed = Prepare(body, new JObject { ["2"] = "Retained" }, target);
            Assert.True(await removed.ProcessRuleFieldWithBookmarks("1"));
            // With no value for rule 1, its region goes with rule 2 inside it, and the later call
            // for rule 2 returns false.
            Assert.False(await removed.ProcessRuleFieldWithBookmarks("2"));
            removed.CloseDocument();
            Assert.Equal("Intro\rEnd\r", (string)Doc.Read(target)["Body"]["Text"]);
        }
    }
}
