using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalneRo.Tests
{
    public class ReportGeneratorTests
    {
        private readonly string folder = Doc.NewFolder();
        private string Target => Path.Combine(folder, "report.docx");

        private ReportGenerator Open(JObject data, string template)
        {
            ReportGenerator generator = new ReportGenerator(data.ToString(), template, Target);
            generator.OpenDocument();
            return generator;
        }

        [Fact]
        public async Task ProcessBookmark_FillsTheBodyAFormFieldAndAFooter()
        {
            // Client is a collapsed bookmark at 8, just after "Client: "; Ref is a form field over
            // the underscores with a bookmark of the same name, and its value replaces the
            // underscores.
            const string body = "Client: \rRef: _____\r";
            const string footer = "Site: \r";
            string template = Doc.Write(folder,
                Doc.Story(body, new object[] { "Bookmark", "Client", 8, 8 }, Doc.Over(body, "FormField", "Ref", "_____"), Doc.Over(body, "Bookmark", "Ref", "_____")),
                Doc.Story(footer, new object[] { "Bookmark", "Site", 6, 6 }));
            ReportGenerator generator = Open(new JObject { ["Client"] = "ACME", ["Ref"] = "R-1", ["Site"] = "Lot 4" }, template);

            Assert.True(await generator.ProcessBookmark("Client"));
            Assert.True(await generator.ProcessBookmark("Ref"));
            Assert.True(await generator.ProcessBookmark("Site"));
            // A name with no bookmark gives false rather than throwing.
            Assert.False(await generator.ProcessBookmark("Missing"));
            generator.CloseDocument();

            JObject saved = Doc.Read(Target);
            Assert.Equal("Client: ACME\rRef: R-1\r", (string)saved["Body"]["Text"]);
            Assert.Equal(new[] { "R-1" }, Doc.Under(saved["Body"], "FormField", "Ref"));
            // The footer's bookmark is filled as well, so lookups reach footers and not only the
            // body.
            Assert.Equal("Site: Lot 4\r", (string)saved["Footers"][0]["Text"]);
        }

        [Fact]
        public void CloseDocument_SetsTheAuthorAndSavesToTheTarget()
        {
            string template = Doc.Write(folder, Doc.Story("Report\r"));
            ReportGenerator generator = Open(new JObject { ["AuthorName"] = "Jane Valuer" }, template);

            // The Author property read back from the saved JSON must equal the AuthorName value of
            // the data.
            generator.CloseDocument(true);

            Assert.Equal("Jane Valuer", (string)Doc.Read(Target)["BuiltInDocumentProperties"]["Author"]["Value"]);
        }

        [Fact]
        public async Task InsertHiddenFormField_MakesAHiddenFieldThatProcessBookmarkFills()
        {
            string template = Doc.Write(folder, Doc.Story("Report\r"));
            ReportGenerator generator = Open(new JObject { ["ReportId"] = "42" }, template);

            generator.InsertHiddenFormField("ReportId");
            Assert.True(await generator.ProcessBookmark("ReportId"));
            generator.CloseDocument();

            JObject saved = Doc.Read(Target);
            // The field is put at the very start of the body, and its value, 42, ends up under
            // both the field and the Hidden format, so the format spreads over the result.
            Assert.Equal("42Report\r", (string)saved["Body"]["Text"]);
            Assert.Equal(new[] { "42" }, Doc.Under(saved["Body"], "FormField", "ReportId"));
            Assert.Equal(new[] { "42" }, Doc.Under(saved["Body"], "Format", "Hidden"));
        }

        [Fact]
        public async Task Base64Html_IsWrittenInsertedBlueAndUnderlinedThenDeleted()
        {
            const string body = "Notes: \r";
            string template = Doc.Write(folder, Doc.Story(body, new object[] { "Bookmark", "Notes", 7, 7 }));
            string html = Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>Roof &amp; gutters</p>"));
            ReportGenerator generator = Open(new JObject { ["Notes"] = html }, template);
            string htmlPath = Path.Combine(folder, "html", "notes.html");

            // Given a folder instead of a file path the call returns false; the html subfolder of
            // the second path is not made by the test.
            Assert.False(await generator.ProcessBase64Bookmark(folder, "Notes"));
            Assert.True(await generator.ProcessBase64Bookmark(htmlPath, "Notes"));
            Assert.True(await generator.InsertHtmlFileAtBookmark(htmlPath, "Notes"));
            Assert.True(await generator.DeleteHtmlFile(htmlPath));
            generator.CloseDocument();

            JObject saved = Doc.Read(Target);
            // The HTML arrives Base64 encoded; after insertion the tags are gone and &amp; reads
            // as &, and both the Color and the Underline formats cover exactly the inserted text.
            Assert.Equal("Notes: Roof & gutters\r", (string)saved["Body"]["Text"]);
            Assert.Equal(new[] { "Roof & gutters" }, Doc.Under(saved["Body"], "Format", "Color"));
            Assert.Equal(new[] { "Roof & gutters" }, Doc.Under(saved["Body"], "Format", "Underline"));
            Assert.False(File.Exists(htmlPath));
        }

        [Fact]
        public void MakeRemovalBookmarks_BookmarksTheMarkersAndLogsTheIds()
        {
            const string body = "RR_ID=7\rPool\r/RR_ID=7\r";
            string template = Doc.Write(folder, Doc.Story(body));
            string prepared = Path.Combine(folder, "prepared.dotx");

            new ReportGenerator("{}", template, prepared).MakeRemovalBookmarks(new[] { "7", "8" }.ToList(), true);

            JObject saved = Doc.Read(prepared);
            // For ID 7 the start marker RR_ID=7 gets the bookmark RR_ID_7 and the end marker
            // /RR_ID=7 gets RR_ID_7_e; ID 8 has neither marker.
            Assert.Equal(new[] { "RR_ID=7" }, Doc.Under(saved["Body"], "Bookmark", "RR_ID_7"));
            Assert.Equal(new[] { "/RR_ID=7" }, Doc.Under(saved["Body"], "Bookmark", "RR_ID_7_e"));
            // The log sits beside the prepared file with its extension changed to .txt, and ends
            // with the IDs that were found, one per line.
            string log = File.ReadAllText(Path.Combine(folder, "prepared.txt"));
            Assert.Contains("8                   : Both markers not found", log);
            Assert.EndsWith("Successful IDs:" + Environment.NewLine + "7" + Environment.NewLine, log);
        }

        [Fact]
        public async Task InsertBase64ImageToBookmark_PutsTheResizedImageAndItsLabel()
        {
            const string body = "Photo:\r\r";
            string template = Doc.Write(folder, Doc.Story(body, new object[] { "Bookmark", "Photo", 7, 7 }));
            ReportGenerator generator = Open(new JObject(), template);
            string images = new JArray(Doc.Png(40, 20)).ToString();

            Assert.False(await generator.InsertBase64ImageToBookmark("Photo", "not json", "{}"));
            Assert.True(await generator.InsertBase64ImageToBookmark("Photo", images,
                new JObject { ["x"] = 100, ["Label"] = "Front", ["FontSize"] = 12, ["Bold"] = true }.ToString()));
            generator.CloseDocument();

            JObject saved = Doc.Read(Target);
            // The picture goes into the empty paragraph at the bookmark, followed by a new
            // paragraph holding the label, and the 40×20 image scaled to an x of 100 keeps its
            // aspect: 20 × 100 / 40 = 50.
            Assert.Equal("Photo:\r\u0001\rFront\r", (string)saved["Body"]["Text"]);
            Assert.Equal("100x50", (string)saved["Body"]["Spans"].Single(span => (string)span["Kind"] == "Picture")["Value"]);
            // The Size format covers the label together with the paragraph mark before it.
            Assert.Equal(new[] { "\rFront" }, Doc.Under(saved["Body"], "Format", "Size"));
            Assert.Equal("1", (string)saved["Body"]["Spans"].Single(span => (string)span["Name"] == "Bold")["Value"]);
        }

        [Fact]
        public async Task Annexures_OneImageGoesIntoTheTemplateTableSeveralIntoANewTable()
        {
            // A one-row table of two empty cells over 0..5, then two plain paragraphs; Single is
            // collapsed at the table's start and Several just after it.
            const string body = "\r\a\r\a\a\rEnd\r";
            string template = Doc.Write(folder, Doc.Story(body,
                new object[] { "Table", null, 0, 5 }, new object[] { "Bookmark", "Single", 0, 0 }, new object[] { "Bookmark", "Several", 5, 5 }));
            ReportGenerator generator = Open(new JObject(), template);
            JObject one = new JObject { ["imageLabel"] = "Annexure A", ["images"] = new JArray(Doc.Png(8, 8)) };
            JObject several = new JObject
            {
                ["imageLabel"] = "Annexure B", ["images"] = new JArray(Doc.Png(8, 8), Doc.Png(8, 8)),
                ["label"] = "Site", ["description"] = "Both sides",
            };

            Assert.True(await generator.InsertBase64ImageToBookmark("Single", "[]",
                new JObject { ["Annexures"] = 1, ["AnnexureList"] = new JArray(one), ["Width"] = 40, ["Height"] = 30 }.ToString()));
            // The image argument is an empty array here; the pictures come from each annexure's
            // images list.
            Assert.True(await generator.InsertBase64ImageToBookmark("Several", "[]",
                new JObject { ["Annexures"] = 1, ["AnnexureList"] = new JArray(several) }.ToString()));
            generator.CloseDocument();

            JObject saved = Doc.Read(Target);
            string text = (string)saved["Body"]["Text"];
            Assert.StartsWith("Annexure A", text);
            // With one image the heading lands at the start and the picture fills the template
            // table's last cell, sized by Width and Height to 40x30.
            Assert.Contains("\r\a\u0001\r\a\a", text);
            // With two images a new table is built: a first row of two cells, each holding a
            // picture and its label Site, then an empty two-cell row, and the description Both
            // sides follows the table.
            Assert.Contains("Annexure B\r\u0001\rSite\r\a\u0001\rSite\r\a\a\r\a\r\a\a\rBoth sides", text);
            Assert.Equal(new[] { "Annexure A", "Annexure B" }, Doc.Under(saved["Body"], "Format", "Style"));
            Assert.Equal(new[] { "40x30", "8x8", "8x8" }, saved["Body"]["Spans"]
                .Where(span => (string)span["Kind"] == "Picture").Select(span => (string)span["Value"]));
        }
    }
}
