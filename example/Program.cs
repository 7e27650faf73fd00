/*
 * Drives one ReportGenerator through a fixed order of calls: OpenDocument first, then the two
 * bookmarks, the two rule fields, the valuation-method reordering and the Costs table, and
 * CloseDocument last. Only after that does it read the target back, parse it as JSON and print the
 * text found under Body.Text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalneRo.Example
{
    /// <summary>
    /// A caller's part: fills the example template from the example data and
    /// saves the report (to the path given, else beside the program).
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string target = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(folder, "report.docx");
            string jsonData = File.ReadAllText(Path.Combine(folder, "data.json"));
            ReportGenerator generator = new ReportGenerator(jsonData, Path.Combine(folder, "template.dotx"), target);

            generator.OpenDocument();
            foreach (string field in new[] { "ClientName", "PropertyAddress" })
            {
                await generator.ProcessBookmark(field);
            }
            foreach (string ruleId in new[] { "1", "2" })
            {
                await generator.ProcessRuleFieldWithBookmarks(ruleId);
            }
            Console.WriteLine("Approaches: " + await generator.ReorderValuationMethods());
            await generator.PopulateTable("Costs", JObject.Parse(jsonData)["Costs"].ToString());
            generator.CloseDocument();

            Console.WriteLine("Saved " + target + ":");
            // The longest mark is replaced first so that the "\r\a" inside "\r\a\a" is not split:
            // "A\r\aB\r\a\a" becomes "A\r\aB |" plus a newline, then "A | B |" plus a newline, and
            // any bare "\r" left over becomes a newline.
            Console.WriteLine(((string)JObject.Parse(File.ReadAllText(target))["Body"]["Text"])
                .Replace("\r\a\a", " |" + Environment.NewLine).Replace("\r\a", " | ").Replace("\r", Environment.NewLine));
        }
    }
}
