/*
 * Exercises ReportGenerator.PopulateTable, which fills the table under a bookmark from JSON that
 * lists tables of rows of cells, and TableColumnLists.FindRuns, which finds marked list runs in a
 * column's cells. Open writes and opens a fresh document for each case, which populates it, calls
 * CloseDocument and reads the saved body through Doc.Read. In every expected text each cell ends
 * in "\r\a" and each row adds one more "\a".
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalneRo.Tests
{
    public class TableTests
    {
        private readonly string folder = Doc.NewFolder();
        private string Target => Path.Combine(folder, "report.docx");

        // A one-row, two-column table at the bookmark "Costs"
        private ReportGenerator Open()
        {
            const string body = "Costs\rItem\r\aQty\r\a\aEnd\r";
            ReportGenerator generator = new ReportGenerator("{}", Doc.Write(folder, Doc.Story(body,
                Doc.Over(body, "Table", null, "Item\r\aQty\r\a\a"), Doc.Over(body, "Bookmark", "Costs", "Item\r\aQty\r\a\a"))), Target);
            generator.OpenDocument();
            return generator;
        }

        /// <summary>
        /// RowTemplate picks the template row that a data row copies; Type is always "data" here.
        /// </summary>
        private static JObject Row(int template, params JObject[] cells) =>
            new JObject { ["RowTemplate"] = template, ["Type"] = "data", ["Cells"] = new JArray(cells) };

        private static JObject Cell(int column, string data) => new JObject { ["ColumnIndex"] = column, ["Data"] = data };

        [Fact]
        public async Task PopulateTable_FillsEachTableOfTheDataWithItsFormatting()
        {
            JObject item = Cell(0, "Item");
            item["Background"] = "#FF0000";
            item["Align"] = "center";
            item["Bold"] = true;
            JObject tables = new JObject
            {
                ["Tables"] = new JArray(
                    new JObject { ["Rows"] = new JArray(Row(0, item, Cell(1, "Qty")), Row(1, Cell(0, "Apples"), Cell(1, "3"), Cell(2, "kg"))) },
                    new JObject { ["Rows"] = new JArray(Row(0, Cell(0, "Pears"), Cell(1, "4")), Row(1, Cell(0, "Plums"), Cell(1, "5"))) }),
            };
            ReportGenerator generator = Open();

            // Text that does not parse as JSON makes PopulateTable return false, and the same open
            // generator then takes the real call.
            Assert.False(await generator.PopulateTable("Costs", "not json"));
            Assert.True(await generator.PopulateTable("Costs", tables.ToString()));
            generator.CloseDocument();

            JToken saved = Doc.Read(Target)["Body"];
            // Row by row this reads Item|Qty, Apples|3|kg and an empty two-cell row. A paragraph
            // mark follows, then the second table: Pears|4, Plums|5|empty, an empty two-cell row,
            // then End.
            Assert.Equal("Costs\rItem\r\aQty\r\a\aApples\r\a3\r\akg\r\a\a\r\a\r\a\a" +
                "\rPears\r\a4\r\a\aPlums\r\a5\r\a\r\a\a\r\a\r\a\aEnd\r", (string)saved["Text"]);
            JToken[] formats = saved["Spans"].Where(span => (string)span["Kind"] == "Format").ToArray();
            // Word stores a colour as red + 256·green + 65536·blue, so "#FF0000" gives 255 + 0 + 0
            // = 255.
            Assert.Equal("255", (string)formats.First(span => (string)span["Name"] == "Shading")["Value"]);
            Assert.Equal("wdAlignParagraphCenter", (string)formats.First(span => (string)span["Name"] == "Alignment")["Value"]);
            Assert.Equal("1", (string)formats.First(span => (string)span["Name"] == "Bold")["Value"]);
            // Bold covers the "Item" cell alone, its cell end included, and not "Qty" in the same
            // row.
            Assert.Equal("Item\r\a", Doc.Under(saved, "Format", "Bold")[0]);

            // Rows that share a template each get a copy of its row, which a further table leaves out;
            // a template no row uses keeps its row; a run of cells marked to merge becomes one cell
            JObject merged = Cell(1, "all");
            merged["MergeHorizontal"] = true;
            JObject total = Cell(0, "Total");
            total["MergeHorizontal"] = true;
            tables = new JObject
            {
                ["Tables"] = new JArray(
                    new JObject { ["Rows"] = new JArray(Row(0, Cell(0, "Apples"), Cell(1, "3")), Row(0, Cell(0, "Pears"), Cell(1, "4")),
                        Row(1, total, merged, Cell(2, "7"))) },
                    new JObject { ["Rows"] = new JArray(Row(1, Cell(0, "Plums"), Cell(1, "5"))) }),
            };
            generator = Open();
            Assert.True(await generator.PopulateTable("Costs", tables.ToString()));
            generator.CloseDocument();

            // The two cells marked MergeHorizontal, "Total" and "all", become one cell whose text
            // is "Total\rall", so that row holds two cells, that one and "7".
            Assert.Equal("Costs\rApples\r\a3\r\a\aPears\r\a4\r\a\aTotal\rall\r\a7\r\a\a\r\a\r\a\a" +
                "\r\r\a\r\a\aPlums\r\a5\r\a\a\r\a\r\a\aEnd\r", (string)Doc.Read(Target)["Body"]["Text"]);
        }

        [Fact]
        public async Task PopulateTable_TurnsMarkedRunsInTheListColumnsIntoLists()
        {
            JObject tables = new JObject
            {
                ["Tables"] = new JArray(new JObject { ["Rows"] = new JArray(
                    Row(0, Cell(0, "Notes"), Cell(1, "- Roof\n- Walls\n1. First\n2. Second"))) },
                    new JObject { ["Rows"] = new JArray(Row(0, Cell(0, "More"), Cell(1, "- Gate"))) }),
            };
            ReportGenerator generator = Open();

            Assert.True(await generator.PopulateTable("Costs", tables.ToString(), "[2]"));
            generator.CloseDocument();

            JToken saved = Doc.Read(Target)["Body"];
            // Markers are stripped and each line of a cell becomes its own paragraph, so "-
            // Roof\n- Walls\n1. First\n2. Second" saves as "Roof\rWalls\rFirst\rSecond".
            Assert.StartsWith("Costs\rNotes\r\aRoof\rWalls\rFirst\rSecond\r\a\a", (string)saved["Text"]);
            // The second table's column is converted too, and the single line "- Gate" still
            // becomes a list.
            Assert.Contains("\rMore\r\aGate\r\a\a", (string)saved["Text"]);
            Assert.Equal(new[] { "wdListNumberStyleArabic %1.", "wdListNumberStyleBullet \uF09F", "wdListNumberStyleBullet \uF09F" }, saved["Spans"]
                .Where(span => (string)span["Name"] == "List").Select(span => (string)span["Value"]));
            // The numbered span takes in the cell's "\r\a", while the bullet span "Roof\rWalls"
            // stops before "First", so each run gets its own list.
            Assert.Equal(new[] { "First\rSecond\r\a", "Roof\rWalls", "Gate\r\a" }, Doc.Under(saved, "Format", "List"));
        }

        /// <summary>
        /// Renders each run as its kind and the first and last index into the given texts, adding
        /// counter style and number format for numbered runs only.
        /// </summary>
        private static string Runs(params string[] texts) => string.Join("; ", TableColumnLists.FindRuns(texts)
            .Select(run => $"{run.Kind} {run.First}-{run.Last}" + (run.Kind == ListKind.Numbered ? $" {run.Counter} {run.NumberFormat}" : "")));

        /// <summary>
        /// In "1. a, 2. b, 4. c, 1. d" the count breaks at 4, so only indices 0-1 form a run and
        /// "1. d" yields none. "(c) z" begins at c rather than a, so it forms no run. The bullet
        /// marks "-" and "~" still share one run.
        /// </summary>
        [Fact]
        public void FindRuns_FollowsTheListRules()
        {
            // A numbered run starts at one, counts up by one and keeps its counter style and format
            Assert.Equal("Numbered 0-1 Number %1.", Runs("1. a", "2. b", "4. c", "1. d"));
            Assert.Equal("Numbered 0-1 LowercaseLetter %1.; Numbered 3-4 UppercaseLetter (%1)", Runs("a. x", "b. y", "(c) z", "(A) w", "(B) v"));
            Assert.Equal("", Runs("2. x", "3. y"));
            // A bulleted run of one cell is kept; a cell without a marker ends a run
            Assert.Equal("Bulleted 0-0; Bulleted 2-3", Runs("- a", "plain", "- b", "~ c"));
        }
    }
}
