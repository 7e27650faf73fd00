/*
 * Fills a Word document, opened from a template over COM automation, using values from one JSON
 * object. Text goes into bookmarks or same-named form fields, and footers are searched when the
 * body lacks the bookmark. Base64 HTML is written to a file and imported at a bookmark, and images
 * are resized and placed at bookmarks or in table cells. Tables are grown from template rows and
 * filled, rule sections between paired bookmarks are kept or cut, and valuation sections are put
 * in rank order. The constructor starts Word and parses the JSON into map, which every step reads.
 * OpenDocument must run before any method that touches document, and CloseDocument saves to
 * targetPath; MakeRemovalBookmarks is a separate pass that opens and saves on its own, turning
 * text markers into the bookmark pairs that ProcessRuleHierarchicalBookmarks looks up.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Word = Microsoft.Office.Interop.Word;
using SDImage = System.Drawing.Image;

namespace GalneRo
{
    public partial class ReportGenerator
    {
        /// <summary>
        /// Word colour for the text of inserted HTML and for the bullet glyphs ApplyList sets.
        /// </summary>
        private const Word.WdColor RensatoBlue = (Word.WdColor)15380224;
        /// <summary>
        /// One Word instance per generator, started in the constructor and quit by the finalizer.
        /// </summary>
        private Word.Application application;
        /// <summary>
        /// Set by OpenDocument, so every method that reads it needs OpenDocument (or
        /// MakeRemovalBookmarks, which calls it) to have run first.
        /// </summary>
        private Word.Document document;
        /// <summary>
        /// The parsed JSON, keyed by bookmark names, rule ids and "AuthorName", and also handed
        /// whole to ValuationMethodOrder.Get.
        /// </summary>
        private JObject map;

        /// <summary>
        /// Read by OpenDocument.
        /// </summary>
        private string templatePath;
        /// <summary>
        /// Where CloseDocument and MakeRemovalBookmarks save; MakeRemovalBookmarks also derives its
        /// log path from it.
        /// </summary>
        private string targetPath;

        /// <summary>
        /// The JSON root must be an object, since it is deserialized straight to JObject.
        /// </summary>
        public ReportGenerator(string jsonData, string templatePath, string targetPath = null)
        {
            application = new Word.Application();
            map = JsonConvert.DeserializeObject<JObject>(jsonData);
            this.templatePath = templatePath;
            this.targetPath = targetPath;
        }

        /// <summary>
        /// Quits Word without saving, whenever the garbage collector finalizes the generator.
        /// </summary>
        ~ReportGenerator()
        {
            application.Quit(Word.WdSaveOptions.wdDoNotSaveChanges, Word.WdOriginalFormat.wdOriginalDocumentFormat, false);
        }

        public void OpenDocument()
        {
            // Opens the template with wdOpenFormatXMLTemplate as the format argument and false as
            // the Visible argument, leaving every other argument at its default.
            document = application.Documents.Open(templatePath,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Word.WdOpenFormat.wdOpenFormatXMLTemplate, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// Reads the bookmark's value from map, fills the bookmark in the main text if it is there,
        /// and otherwise looks in each footer.
        /// </summary>
        public async Task<bool> ProcessBookmark(string bookmarkName)
        {
            return await Task.Run(() =>
            {
                // Casting the JToken to string gives null when map has no such key.
                string value = (string)map[bookmarkName];
                // Only when the body has no such bookmark are footers searched, so a name present
                // in both is filled in the body alone.
                if (document.Bookmarks.Exists(bookmarkName))
                {
                    return ProcessBookmarkInRange(document, bookmarkName, value);
                }
                else
                {
                    return ProcessBookmarkInFooters(bookmarkName, value);
                }
            });
        }

        /// <summary>
        /// rangeContainer is dynamic so the same code serves the Document and a footer's Range,
        /// both of which expose Bookmarks and FormFields by name.
        /// </summary>
        private bool ProcessBookmarkInRange(dynamic rangeContainer, string bookmarkName, string value)
        {
            if (!rangeContainer.Bookmarks.Exists(bookmarkName))
            {
                return false;
            }

            Word.Bookmark bookmark = rangeContainer.Bookmarks[bookmarkName];
            // Selecting the bookmark points application.Selection at it, which the TypeText branch
            // below writes into.
            bookmark.Select();
            Word.FormField field = null;
            try
            {
                // Indexing FormFields with a name it lacks throws; the empty catch leaves field
                // null so the bookmark is filled as plain text.
                field = rangeContainer.FormFields[bookmarkName];
            }
            catch (Exception)
            {
            }
            // A form field named like the bookmark gets the value as its result; values of 256
            // characters or more, and bookmarks without a field, go through TypeText instead.
            if (field != null && value.Length < 256)
            {
                field.Result = value;
            }
            else
            {
                application.Selection.TypeText(value);
            }

            return true;
        }

        /// <summary>
        /// Visits the footers of each section in turn and stops at the first one holding the
        /// bookmark; headers are not searched.
        /// </summary>
        private bool ProcessBookmarkInFooters(string bookmarkName, string value)
        {
            foreach (Word.Section section in document.Sections)
            {
                foreach (Word.HeaderFooter footer in section.Footers)
                {
                    // The footer's Range becomes rangeContainer, so its own Bookmarks and
                    // FormFields collections are searched.
                    if (ProcessBookmarkInRange(footer.Range, bookmarkName, value))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void CloseDocument(bool saveAsDoc = false)
        {
            // saveAsDoc picks the older binary format; the default is the XML document format.
            Word.WdSaveFormat format = saveAsDoc ? Word.WdSaveFormat.wdFormatDocument : Word.WdSaveFormat.wdFormatXMLDocument;
            // The active window is switched to print layout before the save.
            application.ActiveWindow.View.Type = Word.WdViewType.wdPrintView;
            // A missing AuthorName gives null here, which SetAuthor ignores.
            SetAuthor(map["AuthorName"]?.ToString());
            document.SaveAs2(targetPath, format);
            // SaveAs2 has already written the file, so closing discards nothing further.
            document.Close(Word.WdSaveOptions.wdDoNotSaveChanges, Word.WdOriginalFormat.wdWordDocument, false);
        }

        /// <summary>
        /// Sets the built-in Author property through late binding; blank names are skipped and
        /// failures are only logged, so saving goes on either way.
        /// </summary>
        private void SetAuthor(string author)
        {
            if (string.IsNullOrWhiteSpace(author)) return;

            try
            {
                dynamic builtinProps = document.BuiltInDocumentProperties;
                builtinProps["Author"].Value = author;
                Console.WriteLine("Document author set to " + author);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error setting document author: " + ex.Message);
            }
        }

        public void InsertHiddenFormField(string fieldName)
        {
            // A collapsed range at position 0, the very start of the main text.
            Word.Range hiddenFieldRange = document.Range(0, 0);
            Word.FormField hiddenField = document.FormFields.Add(hiddenFieldRange, Word.WdFieldType.wdFieldFormTextInput);
            hiddenField.Name = fieldName;
            hiddenField.TextInput.Default = "";
            // Marks the range used for the field as hidden.
            hiddenFieldRange.Font.Hidden = 1;
        }

        /// <summary>
        /// Decodes the base64 value stored under the bookmark name as UTF-8 and writes it to
        /// htmlFilePath; this method does not touch the document beyond checking that the bookmark
        /// exists, and the file is imported later by InsertHtmlFileAtBookmark.
        /// </summary>
        public async Task<bool> ProcessBase64Bookmark(string htmlFilePath, string bookmarkName)
        {
            return await Task.Run(async () =>
            {
                string base64EncodedHtml = (string)map[bookmarkName];
                if (!document.Bookmarks.Exists(bookmarkName))
                {
                    return false;
                }

                // Input that is not valid base64 throws here and reaches the awaiting caller.
                byte[] data = Convert.FromBase64String(base64EncodedHtml);
                string decodedHtml = Encoding.UTF8.GetString(data);
                return await WriteToHtmlFile(htmlFilePath, decodedHtml);
            });
        }

        /// <summary>
        /// Writes the text to htmlFilePath, creating its folder if needed, and replaces any
        /// existing file; any exception becomes false.
        /// </summary>
        public async Task<bool> WriteToHtmlFile(string htmlFilePath, string decodedBase64String)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    string directory = Path.GetDirectoryName(htmlFilePath);
                    // A bare file name gives an empty directory, in which case nothing is created.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // FileMode.Create truncates an existing file, and FileShare.None keeps others
                    // from opening it during the write.
                    using (FileStream fs = new FileStream(htmlFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] htmlString = new UTF8Encoding(true).GetBytes(decodedBase64String);
                        await fs.WriteAsync(htmlString, 0, htmlString.Length);
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Imports the HTML file into the bookmark's range, adds a hyperlink to the file over that
        /// range, deletes the range's first hyperlink, then colours and underlines the range.
        /// </summary>
        public async Task<bool> InsertHtmlFileAtBookmark(string htmlFilePath, string bookmarkName)
        {
            return await Task.Run(() =>
            {
                // No Exists check here, so the bookmark must be present.
                Word.Range htmlRange = document.Bookmarks[bookmarkName].Range;
                htmlRange.InsertFile(htmlFilePath);
                htmlRange.Hyperlinks.Add(Anchor: htmlRange, Address: htmlFilePath);
                htmlRange.Hyperlinks[1].Delete();

                htmlRange.Font.Color = RensatoBlue;
                htmlRange.Underline = Word.WdUnderline.wdUnderlineSingle;

                return true;
            });
        }

        /// <summary>
        /// Returns true whether or not the file existed.
        /// </summary>
        public async Task<bool> DeleteHtmlFile(string htmlFilePath)
        {
            return await Task.Run(() =>
            {
                if (File.Exists(htmlFilePath))
                {
                    File.Delete(htmlFilePath);
                }

                return true;
            });
        }

        /// <summary>
        /// Runs the rule's keep-or-cut step on a pool thread.
        /// </summary>
        public async Task<bool> ProcessRuleFieldWithBookmarks(string ruleId)
        {
            return await Task.Run(() =>
            {
                return ProcessRuleHierarchicalBookmarks(ruleId);
            });
        }

        /// <summary>
        /// Uses the pair of bookmarks MakeRemovalBookmarks names for the rule, e.g. rule "12" gives
        /// RR_ID_12 and RR_ID_12_e; without both, nothing changes and false is returned.
        /// </summary>
        private bool ProcessRuleHierarchicalBookmarks(string ruleId)
        {
            string bookmarkStr = "RR_ID_" + ruleId;
            string bookmarkEndStr = "RR_ID_" + ruleId + "_e";
            if (!document.Bookmarks.Exists(bookmarkStr) || !document.Bookmarks.Exists(bookmarkEndStr))
            {
                return false;
            }

            // Each marker is widened to its whole paragraph when it fills that paragraph, so no
            // empty paragraph is left behind.
            Word.Range startMarkerRange = MarkerWithParagraph(document.Bookmarks[bookmarkStr].Range);
            Word.Range endMarkerRange = MarkerWithParagraph(document.Bookmarks[bookmarkEndStr].Range);
            // A rule id absent from map gives null, which is not "Retained", so its whole section
            // is cut.
            if (map[ruleId]?.ToString() == "Retained")
            {
                // Keep the text between the markers, only the markers go
                endMarkerRange.Text = "";
                // The end marker went first; being later in the document, its removal leaves the
                // start marker's positions unchanged.
                startMarkerRange.Text = "";
            }
            else
            {
                // Everything from the start marker through the end marker goes,
                // rules nested inside with it
                document.Range(startMarkerRange.Start, endMarkerRange.End).Text = "";
            }

            return true;
        }

        // A marker that stands alone in its paragraph goes with its paragraph mark
        private static Word.Range MarkerWithParagraph(Word.Range marker)
        {
            // The marker's first paragraph includes its paragraph mark, so a marker that fills the
            // paragraph ends exactly one character before the paragraph does.
            Word.Range paragraph = marker.Paragraphs[1].Range;
            // Example: a marker at 100..107 in a paragraph at 100..108 is alone, so the paragraph
            // range is returned; at 100..120 the marker alone is returned.
            return paragraph.Start == marker.Start && paragraph.End == marker.End + 1 ? paragraph : marker;
        }

        /// <summary>
        /// Runs Reorder with hidden text shown and hidden bookmarks included in the Bookmarks
        /// collection, then restores both settings in finally even if Reorder throws; returns the
        /// ranked names joined by commas, or "" when none apply.
        /// </summary>
        public async Task<string> ReorderValuationMethods()
        {
            return await Task.Run(() =>
            {
                // Previous settings are saved so the finally block can put them back.
                bool previous = application.ActiveWindow.View.ShowHiddenText;
                application.ActiveWindow.View.ShowHiddenText = true;
                // With ShowHidden on, the enumeration in Reorder also records and re-adds hidden
                // bookmarks.
                bool previousBookmarks = document.Bookmarks.ShowHidden;
                document.Bookmarks.ShowHidden = true;
                try
                {
                    return Reorder();
                }
                finally
                {
                    document.Bookmarks.ShowHidden = previousBookmarks;
                    application.ActiveWindow.View.ShowHiddenText = previous;
                }
            });
        }

        /// <summary>
        /// Rearranges the sections through the clipboard: copies in rank order go after the last
        /// section, each copy is pasted over one place, the copies are removed, and the bookmarks
        /// Word dropped are added again at their offsets.
        /// </summary>
        private string Reorder()
        {
            // The retained approaches in rank order, each with its section as it stands now
            List<ValuationMethod> order = ValuationMethodOrder.Get(map)
                .Where(method => document.Bookmarks.Exists(method.SectionBookmark))
                .ToList();
            // With no ranked section bookmark present, the document is left as it is.
            if (order.Count == 0)
            {
                return "";
            }

            // Ranges are captured before any edit; places holds the same Range objects, ordered by
            // where they start.
            Dictionary<ValuationMethod, Word.Range> sections = order.ToDictionary(method => method,
                method => document.Bookmarks[method.SectionBookmark].Range);
            // The places those sections take, in document order; the k-th takes the k-th in rank
            List<Word.Range> places = order.Select(method => sections[method]).OrderBy(range => range.Start).ToList();

            // Finds the section holding a position: starts use Start <= p < End and ends use Start
            // < p <= End, so with a section at 100..200 a bookmark ending at 200 is in it while
            // one starting at 200 is not; null when no section holds it.
            ValuationMethod Holding(int position, bool isEnd) => order.FirstOrDefault(method => isEnd
                ? sections[method].Start < position && position <= sections[method].End
                : sections[method].Start <= position && position < sections[method].End);

            // Word drops the bookmarks of the text it deletes: keep every bookmark
            // in the sections to add it again at the same place in its section
            List<SectionBookmark> sectionBookmarks = new List<SectionBookmark>();
            // Every bookmark is checked, the section bookmarks themselves included; those have
            // offsets 0 and their section's length, so they are re-added over their moved
            // sections.
            foreach (Word.Bookmark bookmark in document.Bookmarks)
            {
                Word.Range range = bookmark.Range;
                ValuationMethod startMethod = Holding(range.Start, false);
                // A collapsed bookmark uses the start rule for both ends, so one sitting at a
                // section's start stays with that section.
                ValuationMethod endMethod = range.Start == range.End ? startMethod : Holding(range.End, true);
                // Only bookmarks with both ends inside sections are recorded; each end is kept as
                // an offset from its own section's start, so one may span two sections.
                if (startMethod != null && endMethod != null)
                {
                    sectionBookmarks.Add(new SectionBookmark(bookmark.Name, startMethod, range.Start - sections[startMethod].Start,
                        endMethod, range.End - sections[endMethod].Start));
                }
            }

            // Copy the sections in rank order after the last of them, then each
            // copy over the place it takes, last place first, and drop the copies
            List<Word.Range> copies = new List<Word.Range>();
            // Copies go right after the last place in document order, which is past every section.
            int copyStart = places.Last().End;
            foreach (ValuationMethod method in order)
            {
                // Copy and Paste go through the system clipboard, so its earlier content is
                // replaced.
                sections[method].Select();
                application.Selection.Copy();
                document.Range(copyStart, copyStart).Select();
                application.Selection.Paste();
                // copies[k] holds the copy of the k-th ranked section; copyStart then moves to the
                // end of that paste.
                copies.Add(document.Range(copyStart, application.Selection.End));
                copyStart = application.Selection.End;
            }

            // Pasting from the last place back means each paste lies after every place still to be
            // filled, so their Start positions stay right; e.g. document order A, B with rank B, A
            // pastes A's copy over B's place, then B's copy over A's.
            for (int place = places.Count - 1; place >= 0; place--)
            {
                copies[place].Select();
                application.Selection.Copy();
                places[place].Select();
                application.Selection.Paste();
            }
            // All copies sit together after the places, so one span from the first copy to the
            // last removes them.
            document.Range(copies.First().Start, copies.Last().End).Text = "";

            // The k-th place now holds the k-th ranked method, so a method's new start is
            // places[order.IndexOf(method)].Start; e.g. offsets 30 and 40 in a section now
            // starting at 500 give 530..540.
            foreach (SectionBookmark sectionBookmark in sectionBookmarks)
            {
                Word.Range start = places[order.IndexOf(sectionBookmark.StartMethod)];
                Word.Range end = places[order.IndexOf(sectionBookmark.EndMethod)];
                document.Bookmarks.Add(sectionBookmark.Name, document.Range(start.Start + sectionBookmark.StartOffset,
                    end.Start + sectionBookmark.EndOffset));
            }

            // Names come out in rank order.
            return string.Join(", ", order.Select(method => method.Name));
        }

        /// <summary>
        /// Opens the template, finds each rule's start and end text markers, bookmarks them as a
        /// pair, saves to targetPath in template format, and optionally writes a log of failures
        /// and successes next to it.
        /// </summary>
        public void MakeRemovalBookmarks(List<string> ruleIds, bool saveLogs = false)
        {
            OpenDocument();
            List<string> failedIds = new List<string>();
            List<string> successfulIds = new List<string>();
            foreach (string ruleId in ruleIds)
            {
                string markerStr = "RR_ID=" + ruleId;
                string markerEndStr = "/RR_ID=" + ruleId;
                string bookmarkStr = "RR_ID_" + ruleId;
                string bookmarkEndStr = "RR_ID_" + ruleId + "_e";
                // Content yields a fresh range for each search, so the start and end searches do
                // not narrow each other.
                Word.Range startMarkerRange = document.Content;
                startMarkerRange.Find.ClearFormatting();
                startMarkerRange.Find.Text = markerStr;
                // A successful Execute moves the range onto the first match in the document.
                bool foundStart = startMarkerRange.Find.Execute();

                Word.Range endMarkerRange = document.Content;
                endMarkerRange.Find.ClearFormatting();
                endMarkerRange.Find.Text = markerEndStr;
                bool foundEnd = endMarkerRange.Find.Execute();

                string error = "";
                // Errors are checked in this order, so a rule lacking both markers reports only
                // that; an end marker beginning before the start marker ends counts as inverted.
                if (!foundStart && !foundEnd) error = "Both markers not found";
                else if (!foundStart) error = "Start marker not found";
                else if (!foundEnd) error = "End marker not found";
                else if (endMarkerRange.Start < startMarkerRange.End) error = "Start and end markers inverted";
                if (error.Length > 0)
                {
                    Console.WriteLine(error + " for " + ruleId + ".");
                    // PadRight(20) lines up the error column, e.g. "A1" plus 18 spaces, then ":
                    // Start marker not found".
                    failedIds.Add(ruleId.PadRight(20) + ": " + error);
                    continue;
                }
                // Bookmark names follow the RR_ID_<id> and RR_ID_<id>_e form that
                // ProcessRuleHierarchicalBookmarks looks up.
                document.Bookmarks.Add(bookmarkStr, startMarkerRange);
                document.Bookmarks.Add(bookmarkEndStr, endMarkerRange);
                Console.WriteLine("Bookmark pair created for " + ruleId + ".");
                successfulIds.Add(ruleId);
            }
            // Saved in the same XML template format OpenDocument opens with.
            document.SaveAs2(targetPath, Word.WdSaveFormat.wdFormatXMLTemplate);
            document.Close(Word.WdSaveOptions.wdDoNotSaveChanges, Word.WdOriginalFormat.wdWordDocument, false);
            if (saveLogs)
            {
                // ChangeExtension turns e.g. "out/report.dotx" into "out/report.txt".
                string logPath = Path.ChangeExtension(targetPath, "txt");
                using (StreamWriter stream = new StreamWriter(logPath))
                {
                    if (failedIds.Count > 0)
                    {
                        stream.WriteLine("Failed IDs:");
                        foreach (string failedId in failedIds) stream.WriteLine(failedId);
                    }

                    // The two blank lines separate the lists only when both have entries; a run
                    // with no ids at all leaves the log empty.
                    if (successfulIds.Count > 0 && failedIds.Count > 0)
                    {
                        stream.WriteLine();
                        stream.WriteLine();
                    }

                    if (successfulIds.Count > 0)
                    {
                        stream.WriteLine("Successful IDs:");
                        foreach (string successfulId in successfulIds) stream.WriteLine(successfulId);
                    }
                }
            }
        }

        /// <summary>
        /// images is a JSON array of base64 strings and properties a JSON object of options; with
        /// Annexures above zero the work goes to InsertAnnexures, otherwise the first image is
        /// resized and put at the bookmark with an optional label.
        /// </summary>
        public async Task<bool> InsertBase64ImageToBookmark(string bookmarkName, string base64ImagesSerialized, string propertiesSerialized)
        {
            return await Task.Run(async () =>
            {
                JArray images = new JArray();
                try
                {
                    // Invalid JSON, or a root that is not an array, fails the cast or the parse
                    // and returns false.
                    images = (JArray)JsonConvert.DeserializeObject(base64ImagesSerialized);
                }
                catch (Exception) { return false; }

                JObject properties = new JObject();
                try
                {
                    // Invalid properties JSON keeps the empty object, so every option takes its
                    // default.
                    properties = (JObject)JsonConvert.DeserializeObject(propertiesSerialized);
                }
                catch (Exception) { /* Ignore errors, properties will be empty */ }

                if (!document.Bookmarks.Exists(bookmarkName))
                {
                    return false;
                }

                Word.Bookmark bookmark = document.Bookmarks[bookmarkName];
                Word.Range range = bookmark.Range;

                // Handle annexure mode
                int annexureFlag = properties["Annexures"]?.Value<int>() ?? 0;
                // Annexure mode ignores the images argument and uses each annexure's own images.
                if (annexureFlag > 0)
                {
                    JArray annexureList = (JArray)properties["AnnexureList"];
                    if (annexureList == null || annexureList.Count == 0)
                    {
                        return false;
                    }

                    // Without Width and Height the sizes default to 4320 by 3600, which reach
                    // ResizeImage as pixel dimensions.
                    return await InsertAnnexures(bookmarkName, annexureList, properties["Width"]?.Value<int>() ?? 6 * 720,
                        properties["Height"]?.Value<int>() ?? 5 * 720);
                }

                // Normal image insertion mode
                if (images.Count == 0)
                {
                    return false;
                }

                // Get dimensions and label from properties
                int x = properties["x"]?.Value<int>() ?? -1;
                // -1 marks an unset side: ResizeImage then scales it from the other side, or keeps
                // the original size if both are unset.
                int y = properties["y"]?.Value<int>() ?? -1;

                // Get font properties
                int fontSize = properties["FontSize"]?.Value<int>() ?? 10;
                // Font options shape only the label; FontSize defaults to 10 and bold and italic
                // to off.
                bool bold = properties["Bold"]?.Value<bool>() ?? false;
                bool italic = properties["Italic"]?.Value<bool>() ?? false;

                // Only the first image is used in this mode; any others are ignored.
                string base64 = images[0].ToString();
                byte[] data = Convert.FromBase64String(base64);
                using (MemoryStream ms = new MemoryStream(data))
                {
                    // GDI+ needs its source stream open while the image is in use, which holds
                    // here because both the image and the save stay inside the using block.
                    SDImage originalImage = SDImage.FromStream(ms);
                    SDImage resizedImage = ResizeImage(originalImage, x, y);

                    // GetTempFileName creates an empty temporary file; the PNG is written into it
                    // and the finally block deletes it.
                    string tempFile = Path.GetTempFileName();
                    resizedImage.Save(tempFile, ImageFormat.Png);

                    try
                    {
                        // Insert the new image
                        Word.InlineShape inlineShape = range.InlineShapes.AddPicture(tempFile);
                        inlineShape.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;

                        string label = properties["Label"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            // InsertAfter grows range to take in the new text, so range.End is now
                            // the end of the label.
                            range.InsertAfter("\n" + label);
                            // The label span starts label.Length + 1 back to take in the leading
                            // newline, e.g. "Fig 1" with range ending at 260 gives 254..260.
                            int labelStart = range.End - (label.Length + 1);
                            Word.Range labelRange = document.Range(labelStart, range.End);
                            labelRange.Font.Size = fontSize;
                            labelRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                            labelRange.Font.Bold = bold ? 1 : 0;
                            labelRange.Font.Italic = italic ? 1 : 0;
                        }
                    }
                    catch (COMException e)
                    {
                        // A COM failure is logged and the method still returns true.
                        Console.WriteLine("COM Exception: " + e.Message);
                    }
                    finally
                    {
                        File.Delete(tempFile);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Returns a bitmap of the requested pixel size, with -1 as "unset" on either side: both
        /// unset returns the same image, one unset is scaled to keep the aspect ratio, both set may
        /// stretch it.
        /// </summary>
        private static SDImage ResizeImage(SDImage image, int width, int height)
        {
            if (width == -1 && height == -1)
            {
                return image;
            }
            // Example: 1200x800 with width 300 gives a scale of 800/1200, so height becomes 200;
            // the cast truncates any fraction.
            if (width != -1 && height == -1)
            {
                // Scale height proportionally based on width
                double scale = (double)image.Height / image.Width;
                height = (int)(width * scale);
            }
            else if (height != -1 && width == -1)
            {
                // Scale width proportionally based on height
                double scale = (double)image.Width / image.Height;
                width = (int)(height * scale);
            }
            // Both sides are known from here on, given or derived.
            Rectangle rect = new Rectangle(0, 0, width, height);
            Bitmap resizedImage = new Bitmap(width, height);
            // The source's DPI is kept so the new bitmap has the same physical size per pixel.
            resizedImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics graphics = Graphics.FromImage(resizedImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (ImageAttributes wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors the image past its borders while sampling, so edge pixels
                    // are not blended with empty pixels outside it.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return resizedImage;
        }

        /// <summary>
        /// Returns the first style whose local name matches, but only if it can apply to
        /// paragraphs; a matching character or table style ends the search with null.
        /// </summary>
        private Word.Style FindParagraphStyle(string styleName)
        {
            foreach (Word.Style style in document.Styles)
            {
                // Names are compared exactly, case included.
                if (style.NameLocal != styleName) continue;
                switch (style.Type)
                {
                    // ReSharper disable once RedundantCaseLabel
                    case Word.WdStyleType.wdStyleTypeParagraph:
                    case Word.WdStyleType.wdStyleTypeParagraphOnly:
                    case Word.WdStyleType.wdStyleTypeLinked:
                        return style;
                    default:
                        return null;
                }
            }

            return null;
        }

        private const string AnnexureHeadingStyleName = "Annexure Heading";

        /// <summary>
        /// For each annexure, adds an optional styled heading paragraph, then either puts one image
        /// into cell (1,2) of the table at the bookmark or builds a two-row table with one image
        /// per column, plus an optional description; the result turns false if an annexure has no
        /// images or any image insert fails, while later annexures are still processed.
        /// </summary>
        public async Task<bool> InsertAnnexures(string bookmarkName, JArray annexureList, int targetWidth, int targetHeight)
        {
            return await Task.Run(() =>
            {
                Word.Bookmark bookmark = document.Bookmarks[bookmarkName];
                Word.Range range = bookmark.Range;
                bool result = true;

                // Each list element must be a JSON object for this cast to succeed.
                foreach (JObject annexure in annexureList)
                {
                    // Get labels and images
                    string imageLabel = annexure["imageLabel"]?.ToString() ?? "";
                    // An annexure without images is skipped and marks the whole result false.
                    JArray images = (JArray)annexure["images"];
                    if (images == null || images.Count == 0)
                    {
                        result = false;
                        continue;
                    }

                    // Create a paragraph for the labels if needed
                    if (!string.IsNullOrWhiteSpace(imageLabel))
                    {
                        // The heading paragraph is added with range collapsed to its start.
                        range.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                        Word.Paragraph headerPara = range.Paragraphs.Add();

                        headerPara.Range.Text = imageLabel;

                        // Apply the annexure heading style
                        if (!string.IsNullOrWhiteSpace(AnnexureHeadingStyleName))
                        {
                            Word.Style style = FindParagraphStyle(AnnexureHeadingStyleName);
                            if (style != null)
                            {
                                headerPara.Style = style;
                            }
                            else
                            {
                                // Without the named style, the heading gets 14 pt bold blue text
                                // instead.
                                Console.WriteLine($"Style \"{AnnexureHeadingStyleName}\" not found in document");
                                headerPara.Range.Font.Size = 14;
                                headerPara.Range.Font.Bold = 1;
                                headerPara.Range.Font.Color = Word.WdColor.wdColorBlue;
                            }
                        }

                        // Update range to start after label
                        range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        // range is moved to just after the heading, so the images follow it.
                        range.SetRange(headerPara.Range.End, headerPara.Range.End);
                    }

                    // Process images based on count
                    if (images.Count == 1)
                    {
                        // Single image - insert into the template table
                        string base64 = images[0].ToString();
                        // A single image goes into row 1, column 2 of the first table in range, so
                        // the template must have a table there.
                        Word.Cell container = range.Tables[1].Cell(1, 2);

                        // Properties for the target size
                        JObject targetProperties = new JObject { ["Width"] = targetWidth, ["Height"] = targetHeight };

                        // Result blocks this pool thread until the image task ends; &= keeps any
                        // earlier failure.
                        result &= InsertImageToContainer(container, base64, "", targetProperties).Result;
                        range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    }
                    else
                    {
                        // Multiple images - create/modify table structure
                        range.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                        // An extra paragraph is inserted and range moved past it before the new
                        // table is added.
                        range.InsertParagraphAfter();
                        range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);

                        JArray imageProps = (JArray)annexure["imageProps"];
                        // Two rows and one column per image; images go into the first row.
                        Word.Range tableRange = range.Tables.Add(range, 2, images.Count,
                            Type.Missing, Type.Missing).Range;

                        // Insert each image into table
                        for (int i = 0; i < images.Count; i++)
                        {
                            Word.Cell container = tableRange.Tables[1].Cell(1, i + 1);
                            // Properties for each image come from imageProps by index; when
                            // imageProps is missing or shorter, the lifted comparison is false and
                            // the image gets an empty object, so original size and default label
                            // font.
                            string base64 = images[i].ToString();

                            // Get this image's properties
                            JObject imageProperties = (i < imageProps?.Count) ?
                                (JObject)imageProps[i] : new JObject();

                            // Every image in the annexure gets the same annexure "label" text.
                            result &= InsertImageToContainer(container, base64,
                                annexure["label"]?.ToString(), imageProperties).Result;
                        }

                        // Add description if provided
                        string desc = annexure["description"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(desc))
                        {
                            // The description goes right after the table, preceded by a newline.
                            tableRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            tableRange.InsertBefore("\n" + desc);
                        }

                        // Add spacing after table
                        range.InsertParagraphAfter();
                        range.InsertAfter("\n");
                    }

                    // Move to end for next item
                    range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                }

                // Add spacing after all annexures
                range.InsertParagraphAfter();
                // Trailing paragraphs and newlines put space after the last annexure.
                range.InsertAfter("\n");
                range.InsertParagraphAfter();
                range.InsertAfter("\n");

                // Process fields
                document.Fields.Update();
                // Fields are updated after all inserts; single line spacing then goes to whatever
                // paragraphs the application selection covers, not to range.
                application.Selection.ParagraphFormat.Space1();

                return result;
            });
        }

        /// <summary>
        /// Replaces the cell's contents with the resized image and an optional label; COM failures
        /// and any other error (bad base64, unreadable image) give false.
        /// </summary>
        public async Task<bool> InsertImageToContainer(Word.Cell container, string base64, string label, JObject properties)
        {
            return await Task.Run(() =>
            {
                bool failed = false;
                try
                {
                    // Get properties with defaults
                    int width = properties["Width"]?.Value<int>() ?? properties["x"]?.Value<int>() ?? -1;
                    // Width and Height win over x and y, and -1 means unset for ResizeImage; e.g.
                    // {"x":200} gives width 200 and a height scaled to match.
                    int height = properties["Height"]?.Value<int>() ?? properties["y"]?.Value<int>() ?? -1;
                    int fontSize = properties["FontSize"]?.Value<int>() ?? 10;
                    bool bold = properties["Bold"]?.Value<bool>() ?? false;
                    bool italic = properties["Italic"]?.Value<bool>() ?? false;

                    byte[] data = Convert.FromBase64String(base64);
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        SDImage originalImage = SDImage.FromStream(ms);
                        SDImage resizedImage = ResizeImage(originalImage, width, height);

                        string tempFile = Path.GetTempFileName() + ".png";
                        resizedImage.Save(tempFile, ImageFormat.Png);

                        try
                        {
                            Word.Range containerRange = container.Range;
                            // Clearing the cell text first means the picture replaces the old
                            // contents rather than joining them.
                            containerRange.Text = "";
                            Word.InlineShape inlineShape = containerRange.InlineShapes.AddPicture(tempFile, Type.Missing, Type.Missing, Type.Missing);
                            inlineShape.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;

                            if (!string.IsNullOrWhiteSpace(label))
                            {
                                // Same label arithmetic as in InsertBase64ImageToBookmark:
                                // InsertAfter grows containerRange, and the label span starts
                                // label.Length + 1 back to include the newline.
                                containerRange.InsertAfter("\n" + label);
                                int labelStart = containerRange.End - (label.Length + 1);
                                Word.Range labelRange = document.Range(labelStart, containerRange.End);
                                labelRange.Font.Size = fontSize;
                                labelRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                                labelRange.Font.Bold = bold ? 1 : 0;
                                labelRange.Font.Italic = italic ? 1 : 0;
                            }
                        }
                        catch (COMException e)
                        {
                            failed = true;
                            Console.WriteLine("COM Exception: " + e.Message);
                        }
                        finally
                        {
                            File.Delete(tempFile);
                        }
                    }
                    return !failed;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error inserting image: " + e.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Fills the bookmarked table from the first TableData and a copy of it, made below the
        /// tables already filled, for each further TableData; template rows are duplicated for
        /// extra data rows, cells get text and formatting, marked runs are merged, and with
        /// listColumns set, list text in those columns becomes Word lists.
        /// </summary>
        public async Task<bool> PopulateTable(string tableName, string tableData, string listColumns = null)
        {
            return await Task.Run(async () =>
            {
                TableHash tableHash;
                try
                {
                    tableHash = JsonConvert.DeserializeObject<TableHash>(tableData);
                }
                catch (Exception)
                {
                    return false;
                }
                // With listColumns given but not valid JSON, fixLists stays true with no columns,
                // so no cell is touched and list fixing reports success.
                int[] columns = new int[0];
                bool fixLists = false;
                try
                {
                    if (listColumns != null)
                    {
                        fixLists = true;
                        columns = JsonConvert.DeserializeObject<int[]>(listColumns);
                    }
                }
                catch (Exception) { }

                // A missing bookmark, or one without a table, returns false before any change.
                if (!document.Bookmarks.Exists(tableName))
                {
                    return false;
                }

                Word.Bookmark bookmark = document.Bookmarks[tableName];
                Word.Range range = bookmark.Range;

                if (range.Tables.Count == 0)
                {
                    return false;
                }

                Word.Table table = range.Tables[1];

                // A null or empty Tables list changes nothing and returns true.
                List<TableData> tables = tableHash.Tables ?? new List<TableData>();
                List<Word.Table> filledTables = new List<Word.Table>();
                for (int tableCounter = 0; tableCounter < tables.Count; tableCounter++)
                {
                    // Each further table is cloned below the last one placed, with the previous
                    // data passed so the clone loses the rows that data added.
                    Word.Table selectedTable = tableCounter == 0 ? table :
                        await CloneTableTemplateBelow(table, tables[tableCounter - 1]);
                    filledTables.Add(selectedTable);

                    TableData selectedTableProps = tables[tableCounter];
                    // Rows sharing a RowTemplate must be next to each other, since the grouping
                    // below takes only consecutive matches.
                    List<RowData> rows = selectedTableProps.RowsByTemplate();

                    // For later reference
                    int rowCount = rows.Count;
                    // Rows copied from a template row so far, for the further data rows of its group
                    int copies = 0;
                    for (int k = 0; k < rowCount; k++)
                    {
                        // The data row's table row (less one): its template's, below the copies made so far
                        int i = rows[k].RowTemplate + copies;
                        // Check if we need to add more rows to the table
                        Word.Range cloneRange =
                            selectedTable.Range.Rows[i < 0 ? 1 : i + 1].Range;
                        // The row below the data row's table row, or that same row when it is the
                        // table's last, which the loop below detects.
                        Word.Range nextRowRange =
                            selectedTable.Range.Rows[i + 2 <= selectedTable.Range.Rows.Count ? i + 2 : i + 1].Range;

                        // Add missing rows one at a time
                        while (nextRowRange.Start == cloneRange.Start)
                        {
                            // Rows.Add with no argument appends a row at the end, so the table
                            // grows until a row exists below.
                            nextRowRange = selectedTable.Range.Rows.Add().Range;
                        }

                        // This data row and the rest of its template's group
                        List<RowData> rowGroup = rows.Skip(k).TakeWhile(r => r.RowTemplate == rows[k].RowTemplate).ToList();
                        // Copy if new row is needed
                        if (rowGroup.Count != 1)
                        {
                            // A group of more than one row copies the current row onto the row
                            // below and counts a copy, moving later data rows down one; e.g. three
                            // rows of template t fill rows t+1, t+2 and t+3, and only the last
                            // makes no copy.
                            copies++;
                            // Copy the current first row if new row is needed
                            cloneRange.Select();
                            // Copy and paste
                            selectedTable.Application.Selection.Copy();
                            nextRowRange.Select();
                            selectedTable.Application.Selection.Paste();
                            SetRangeProperties(nextRowRange, backgroundColor: Word.WdColor.wdColorWhite);
                        }
                        // We're allowed to just change the text of the template row
                        string rowType = i < 0 ? "_header" : rowGroup[0].Type;

                        // Header data (RowTemplate below 0) always writes to table row 1.
                        Word.Row row = selectedTable.Rows[i < 0 ? 1 : i + 1];
                        // Cells come from the first row of the remaining group not marked Remove.
                        List<CellData> cells = rowGroup.Where(r => !r.Remove).First().Cells;
                        // Data rows need as many cells as their highest ColumnIndex plus one; the
                        // header keeps its existing count.
                        int columnCount = cells.Where(r => r.ColumnIndex >= 0).Select(r => r.ColumnIndex).Max() + 1;
                        if (i < 0) columnCount = row.Range.Cells.Count;
                        TemplateData template = null;
                        // The first pass only captures the last cell's text as a TemplateData;
                        // later passes add a cell and fill it through template.Apply.
                        while (row.Range.Cells.Count < columnCount)
                        {
                            Word.Range cellRange = row.Range.Cells[row.Range.Cells.Count].Range;
                            if (template == null)
                            {
                                template = new TemplateData(cellRange.Text);
                            }
                            else
                            {
                                row.Range.Cells.Add(cellRange);
                                cellRange.Text = template.Apply(cellRange.Text,
                                    false);

                            }
                        }

                        // First column of the current run of MergeHorizontal cells, or -1 when no
                        // run is open.
                        int mergeStartingColumn = -1;
                        List<(string, int, int, int)> mergeCells = new List<(string, int, int, int)>();
                        foreach (CellData cellData in cells)
                        {
                            if (cellData.ColumnIndex < 0)
                            {
                                // Skip over cells that are in the header row
                                // but the header from the data
                                continue;
                            }
                            // Get cell
                            Word.Cell cell = row.Range.Cells[cellData.ColumnIndex + 1];
                            // Missing background, unknown alignment and unknown underline leave
                            // those settings alone, while bold and italic default to off and are
                            // always set.
                            SetRangeProperties(cell.Range,
                                backgroundColor: cellData.Background == null
                                    ? (Word.WdColor?)null
                                    : (Word.WdColor)MakeColor(cellData.Background),
                                font: cellData.Font,
                                size: cellData.Size,
                                align: MakeAlignment(cellData.Align),
                                bold: cellData.Bold ?? false,
                                italic: cellData.Italic ?? false,
                                underline: cellData.Underline == "none"
                                    ? Word.WdUnderline.wdUnderlineNone
                                    : cellData.Underline == "double"
                                        ? Word.WdUnderline.wdUnderlineDouble
                                        : cellData.Underline == "single"
                                            ? Word.WdUnderline.wdUnderlineSingle
                                            : (Word.WdUnderline?)null);

                            // Each marked cell records its column and the start of the run before
                            // it, so a run's first cell records -1.
                            if (cellData.MergeHorizontal)
                            {
                                mergeCells.Add((rowType, cellData.ColumnIndex,
                                    mergeStartingColumn, cellData.TemplateOrder));
                            }

                            // The run starts at the first marked cell and ends at the first
                            // unmarked one.
                            mergeStartingColumn = cellData.MergeHorizontal
                                ? mergeStartingColumn == -1 ? cellData.ColumnIndex : mergeStartingColumn
                                : -1;

                            // Applied only when this row needed added cells; the flag is true for
                            // cells in row 1.
                            template?.Apply(cell.Range, cell.RowIndex == 1);

                            // Story having issues regarding repeated
                            // manoeuvres like setting colour and row
                            // merging, so we give a second chance
                            for (int attempt = 0; attempt < 2; attempt++)
                            {
                                try
                                {
                                    // Duplicate, so shrinking cRange leaves cell.Range untouched.
                                    Word.Range cRange = cell.Range.Duplicate;
                                    if (i >= 0)
                                    {
                                        // Data rows count hidden text, so the two characters
                                        // removed below are the cell's end marks.
                                        cRange.TextRetrievalMode.IncludeHiddenText = true;
                                    }
                                    // Remove \r and \a
                                    cRange.MoveEnd(Word.WdUnits.wdCharacter, -2);
                                    // The cell's text is replaced, keeping the end-of-cell marks.
                                    cRange.Text = cellData.Data;
                                    break;
                                }
                                catch (Exception)
                                {
                                    // Have one final down-to-seconds attempt before giving up
                                    if (attempt == 1)
                                    {
                                        // Only the second failure is logged; the cell then keeps
                                        // its earlier text.
                                        Console.WriteLine($"Word having issues setting the" +
                                            $" text \"{cellData.Data}\" in {tableName} for " +
                                            $"column {cell.ColumnIndex} row {cell.RowIndex}.");
                                    }
                                    Thread.Sleep(100);
                                }
                            }
                        }

                        // A closing entry with no marked cell, carrying the run still open at the
                        // row's end.
                        mergeCells.Add((rowType, -1, mergeStartingColumn, -1));
                        // From the right, so that a merge moves no cell still to be merged: each entry is a
                        // marked cell and the first column of its run, the run's last cell merging the whole run
                        mergeCells.Sort((a, b) =>
                            b.Item2 - a.Item2);
                        // Entries arrive sorted by marked column from right to left, so each run's
                        // rightmost cell comes first.
                        int mergedStartingColumn = -1;
                        foreach ((string mergeRowType, int endingColumn, int startingColumn, int templateOrder) in
                            mergeCells)
                        {
                            // Later entries of a run already merged share its start column and are
                            // skipped.
                            if (startingColumn == mergedStartingColumn) continue;
                            // Example: columns 1, 2 and 3 marked gives entries (3,1), (2,1) and
                            // (1,-1); (3,1) merges columns 1 to 3, (2,1) is skipped, and (1,-1)
                            // merges nothing.
                            if (startingColumn >= 0 && endingColumn >= startingColumn + 1)
                            {
                                Word.Cell startingCell =
                                    row.Range.Cells[startingColumn + 1];
                                for (int j = startingColumn + 1; j <= endingColumn; j++)
                                {
                                    // After each merge the next cell shifts left into
                                    // startingColumn + 2 (one-based), so the same index is merged
                                    // again each time.
                                    Word.Cell secondCell =
                                        row.Range.Cells[startingColumn + 2];
                                    startingCell.Merge(secondCell);
                                }
                            }

                            mergedStartingColumn = startingColumn;
                        }
                    }
                }

                // Lists are fixed after all tables are filled, in the same listed columns of each.
                if (fixLists)
                {
                    // The call comes before the && so every table is formatted even after one
                    // fails.
                    return filledTables.Aggregate(true, (listsFixed, filledTable) =>
                        FormatListsInColumns(filledTable, tableName, columns) && listsFixed);
                }

                return true;
            });
        }

        /// <summary>
        /// Copies the last table in the chain below the template after one new empty paragraph,
        /// removes the rows the previous data added by duplication, and empties every cell.
        /// </summary>
        private async Task<Word.Table> CloneTableTemplateBelow(Word.Table table, TableData previousTableData)
        {
            return await Task.Run(() =>
            {
                // The last table placed is the last of those below the template
                // that each follow the one before after an empty paragraph
                Word.Table last = table;
                // The chain continues while a table ends with exactly a paragraph mark followed by
                // another table, which is the layout this method creates.
                while (document.Range(last.Range.End, last.Range.End + 1).Text == "\r"
                    && document.Range(last.Range.End + 1, last.Range.End + 1).Tables.Count > 0)
                {
                    last = document.Range(last.Range.End + 1, last.Range.End + 1).Tables[1];
                }

                int end = last.Range.End;
                // The empty paragraph after the last table keeps the copy a separate table and
                // extends the chain the loop above follows.
                document.Range(end, end).InsertParagraphAfter();
                last.Range.Select();
                application.Selection.Copy();
                document.Range(end + 1, end + 1).Select();
                application.Selection.Paste();

                // A copy of it, less the rows that its data rows took below their template's row
                Word.Table copy = document.Range(end + 1, end + 1).Tables[1];
                // In row order, so earlier groups' extra rows go before later groups' extras are
                // found at their template position.
                List<RowData> rows = previousTableData.RowsByTemplate();
                // A row with the same RowTemplate as the row before it marks a row that a copy
                // added.
                foreach (RowData row in rows.Where((r, k) => k > 0 && r.RowTemplate == rows[k - 1].RowTemplate))
                {
                    // Rows are one-based, so RowTemplate + 2 is the row right under the template's
                    // row; deleting there once per repeat strips that group's extra rows.
                    copy.Rows[row.RowTemplate + 2].Delete();
                }
                // The copy keeps the layout and formatting but no text.
                foreach (Word.Cell cell in copy.Range.Cells)
                {
                    cell.Range.Text = "";
                }

                return copy;
            });
        }

        /// <summary>
        /// Each null argument leaves that setting as it is.
        /// </summary>
        private static void SetRangeProperties(Word.Range range, Word.WdColor? backgroundColor = null, string font = null,
            float? size = null, Word.WdParagraphAlignment? align = null, bool? bold = null, bool? italic = null,
            Word.WdUnderline? underline = null)
        {
            if (backgroundColor != null) range.Shading.BackgroundPatternColor = backgroundColor.Value;
            if (font != null) range.Font.Name = font;
            if (size != null) range.Font.Size = size.Value;
            if (align != null) range.ParagraphFormat.Alignment = align.Value;
            if (bold != null) range.Font.Bold = bold.Value ? 1 : 0;
            if (italic != null) range.Font.Italic = italic.Value ? 1 : 0;
            if (underline != null) range.Underline = underline.Value;
        }

        // "#RRGGBB" to Word's colour number
        private static int MakeColor(string color)
        {
            Color parsed = ColorTranslator.FromHtml(color);
            // Word takes red in the low byte and blue in the high, e.g. "#FF8000" gives 255 +
            // 128*256 + 0 = 33023.
            return parsed.R + parsed.G * 256 + parsed.B * 65536;
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other value, null included, gives null so
        /// alignment is left alone.
        /// </summary>
        private static Word.WdParagraphAlignment? MakeAlignment(string align)
        {
            switch (align)
            {
                case "left": return Word.WdParagraphAlignment.wdAlignParagraphLeft;
                case "center": return Word.WdParagraphAlignment.wdAlignParagraphCenter;
                case "right": return Word.WdParagraphAlignment.wdAlignParagraphRight;
                case "justify": return Word.WdParagraphAlignment.wdAlignParagraphJustify;
                default: return null;
            }
        }

        /// <summary>
        /// For each cell in the listed columns, finds runs of list-like paragraphs, turns each run
        /// into a Word list and strips the typed markers; returns false if Word refused any run.
        /// </summary>
        private bool FormatListsInColumns(Word.Table table, string tableName, int[] columns)
        {
            bool result = true;
            foreach (Word.Cell cell in table.Range.Cells)
            {
                // ColumnIndex is Word's one-based column number, so listColumns must use that
                // numbering.
                if (!columns.Contains(cell.ColumnIndex)) continue;

                List<Word.Paragraph> paragraphs = cell.Range.Paragraphs.Cast<Word.Paragraph>().ToList();
                // Hidden text counts, and the paragraph mark and end-of-cell mark are trimmed off
                // before the runs are found.
                List<string> paragraphTexts = paragraphs.Select(p => TextWithHiddenText(p.Range).TrimEnd('\r', '\a')).ToList();
                List<ListRun> runs = TableColumnLists.FindRuns(paragraphTexts);
                // Runs are handled last first, so removing marker text leaves earlier paragraphs
                // where they were.
                for (int runIndex = runs.Count - 1; runIndex >= 0; runIndex--)
                {
                    ListRun run = runs[runIndex];
                    // The range stops one character short, before the last paragraph's mark.
                    Word.Range range = document.Range(paragraphs[run.First].Range.Start, paragraphs[run.Last].Range.End - 1);
                    try
                    {
                        // A run Word refuses is logged, and its markers are left in place.
                        ApplyList(range, run);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Word wouldn't apply the list starting \"{paragraphTexts[run.First]}\" in column {cell.ColumnIndex} of {tableName}: {e.Message}");
                        result = false;
                        continue;
                    }
                    // Paragraphs in a run are also handled last first, for the same reason.
                    for (int paragraphIndex = run.Last; paragraphIndex >= run.First; paragraphIndex--)
                    {
                        Word.Range paragraphRange = paragraphs[paragraphIndex].Range;
                        // The marker is the prefix of the original text whose length FindRuns gave
                        // for this paragraph.
                        string marker = paragraphTexts[paragraphIndex].Substring(0, run.MarkerLengths[paragraphIndex - run.First]);
                        string paragraphText = TextWithHiddenText(paragraphRange);
                        // If the current text no longer starts with that marker, only leading
                        // spaces and tabs are removed.
                        int markerLength = paragraphText.StartsWith(marker, StringComparison.Ordinal) ? marker.Length : paragraphText.Length - paragraphText.TrimStart(' ', '\t').Length;

                        // Having fixed the list, remove leading bullet points etc
                        if (markerLength > 0) document.Range(paragraphRange.Start, paragraphRange.Start + markerLength).Text = "";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the range's text including hidden text, read through a duplicate so the caller's
        /// range is not changed; null text becomes "".
        /// </summary>
        private static string TextWithHiddenText(Word.Range range)
        {
            Word.Range duplicate = range.Duplicate;
            duplicate.TextRetrievalMode.IncludeHiddenText = true;
            return duplicate.Text ?? "";
        }

        private void ApplyList(Word.Range range, ListRun run)
        {
            // A fresh list template for each run, so runs do not continue one another's numbering.
            Word.ListTemplate listTemplate = document.ListTemplates.Add(false);
            Word.ListLevel level = listTemplate.ListLevels[1];
            // Bullet runs get a fixed glyph and font in RensatoBlue, while numbered runs take
            // their format and counter from the run.
            if (run.Kind == ListKind.Bulleted)
            {
                level.NumberFormat = "\uF09F";
                level.NumberStyle = Word.WdListNumberStyle.wdListNumberStyleBullet;
                level.Font.Name = "Wingdings";
                level.Font.Color = RensatoBlue;
            }
            else
            {
                // Counters other than the two letter kinds fall back to Arabic numerals.
                level.NumberFormat = run.NumberFormat;
                level.NumberStyle = run.Counter == ListCounter.LowercaseLetter
                    ? Word.WdListNumberStyle.wdListNumberStyleLowercaseLetter
                    : run.Counter == ListCounter.UppercaseLetter
                        ? Word.WdListNumberStyle.wdListNumberStyleUppercaseLetter
                        : Word.WdListNumberStyle.wdListNumberStyleArabic;
                // Numbering restarts at 1 for each run.
                level.StartAt = 1;
            }
            level.LinkedStyle = "";
            level.Alignment = Word.WdListLevelAlignment.wdListLevelAlignLeft;
            level.TrailingCharacter = Word.WdTrailingCharacter.wdTrailingTab;
            // The number sits at the margin, and text and tab stop are 14.2 points in.
            level.NumberPosition = 0f;
            level.TextPosition = 14.2f;
            level.TabPosition = 14.2f;
            // Applied to the whole range as one list at level 1.
            range.ListFormat.ApplyListTemplateWithLevel(listTemplate, false,
                Word.WdListApplyTo.wdListApplyToWholeList,
                Word.WdDefaultListBehavior.wdWord10ListBehavior, 1);
            // Each list paragraph gets no space before and 6 points after.
            range.ParagraphFormat.SpaceBefore = 0f;
            range.ParagraphFormat.SpaceAfter = 6f;
        }

        /// <summary>
        /// A bookmark's name with each end kept as a section and an offset from that section's
        /// start, so Reorder can put it back wherever the section moves.
        /// </summary>
        private class SectionBookmark
        {
            public SectionBookmark(string name, ValuationMethod startMethod, int startOffset, ValuationMethod endMethod, int endOffset)
            {
                Name = name;
                StartMethod = startMethod;
                StartOffset = startOffset;
                EndMethod = endMethod;
                EndOffset = endOffset;
            }

            public string Name { get; }
            public ValuationMethod StartMethod { get; }
            public int StartOffset { get; }
            public ValuationMethod EndMethod { get; }
            public int EndOffset { get; }
        }
    }
}
