using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GalneRo.Tests
{
    /// <summary>
    /// Writes templates in the Word stand-in's format and reads back what it saves.
    /// </summary>
    internal static class Doc
    {
        /// <summary>
        /// A fresh folder per call under the temp path; nothing here deletes it.
        /// </summary>
        public static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A story: its text, with a (kind, name, start, end) span for each spans entry.</summary>
        public static JObject Story(string text, params object[][] spans) => new JObject
        {
            ["Text"] = text,
            ["Spans"] = new JArray(spans.Select(span => new JObject
                { ["Kind"] = (string)span[0], ["Name"] = (string)span[1], ["Start"] = (int)span[2], ["End"] = (int)span[3] })),
        };

        /// <summary>A span of the kind and name over the first place that text stands in the story's text.</summary>
        public static object[] Over(string story, string kind, string name, string text) =>
            new object[] { kind, name, story.IndexOf(text, StringComparison.Ordinal), story.IndexOf(text, StringComparison.Ordinal) + text.Length };

        public static string Write(string folder, JObject body, params JObject[] footers)
        {
            // The name is fixed, so a folder holds one template; the content is JSON whatever the
            // extension, as the Word stub reads it.
            string path = Path.Combine(folder, "template.dotx");
            File.WriteAllText(path, new JObject
            {
                ["Body"] = body,
                ["Footers"] = new JArray(footers),
                ["Styles"] = new JArray(new JObject { ["NameLocal"] = "Annexure Heading", ["Type"] = "wdStyleTypeParagraph" }),
            }.ToString());
            return path;
        }

        public static JObject Read(string path) => JObject.Parse(File.ReadAllText(path));

        /// <summary>The text under each span of the kind and name in the story.</summary>
        public static string[] Under(JToken story, string kind, string name = null) => story["Spans"]
            .Where(span => (string)span["Kind"] == kind && (name == null || (string)span["Name"] == name))
            .Select(span => ((string)story["Text"]).Substring((int)span["Start"], (int)span["End"] - (int)span["Start"]))
            .ToArray();

        /// <summary>
        /// A blank PNG of that size as base64; width and height must be positive, as Bitmap throws
        /// otherwise.
        /// </summary>
        public static string Png(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
