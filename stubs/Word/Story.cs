// Stands in for Microsoft Word: one story (the body or a footer) as Word's
// Range.Text shows it, its named spans, and the edits that move them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// A bookmark, form field, table, picture or format (Kind) over [Start, End)
    /// of its story's text.
    /// </summary>
    public class Span
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int Start { get; set; }
        public int End { get; set; }

        internal Span Shifted(int by) => new Span { Kind = Kind, Name = Name, Value = Value, Start = Start + by, End = End + by };
    }

    /// <summary>
    /// '\r' ends a paragraph, "\r\a" a table cell and one more '\a' a table row;
    /// positions are indexes into Text.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Story
    {
        [JsonProperty] public string Text { get; set; } = "";
        [JsonProperty] public List<Span> Spans { get; set; } = new List<Span>();
        internal Document Document;
        internal readonly List<Range> Ranges = new List<Range>();

        /// <summary>
        /// Replaces [start, end) with text, a '\n' becoming '\r' as in Word, and
        /// moves the spans and ranges after or around it; the spans wholly inside
        /// the deleted text go with it, and those in cover come to cover the new
        /// text. Returns the length of the text put in.
        /// </summary>
        internal int Replace(int start, int end, string text, params Span[] cover)
        {
            text = (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
            int deleted = end - start, added = text.Length;
            Text = Text.Remove(start, deleted).Insert(start, text);
            Spans.RemoveAll(span => deleted > 0 && !cover.Contains(span) && span.Start >= start && span.End <= end
                && !(span.Start == span.End && (span.Start == start || span.Start == end)));

            // Text put at a span's start goes inside it, at its end outside it; a
            // collapsed range at that place moves after it
            int Move(int position, bool isStart, bool movesAfter)
            {
                if (position > end || (position == end && deleted > 0)) return position + added - deleted;
                if (position > start) return isStart ? start + added : start;
                return movesAfter && deleted == 0 ? position + added : position;
            }

            foreach (Span span in Spans.Except(cover))
            {
                span.Start = Move(span.Start, true, false);
                span.End = Math.Max(span.Start, Move(span.End, false, false));
            }
            foreach (Range range in Ranges)
            {
                bool collapsed = range.Start == range.End;
                range.Start = Move(range.Start, true, collapsed);
                range.End = Move(range.End, false, collapsed);
                if (range.End < range.Start) range.Start = range.End;
            }
            foreach (Span span in cover)
            {
                span.Start = start;
                span.End = start + added;
            }
            return added;
        }

        internal void Format(int start, int end, string name, object value)
        {
            Spans.Add(new Span { Kind = "Format", Name = name, Value = value.ToString(), Start = start, End = end });
        }

        /// <summary>
        /// [start, end) with the formats over it and the tables and pictures in it;
        /// bookmarks stay with the original.
        /// </summary>
        internal Story Copy(int start, int end)
        {
            return new Story
            {
                Text = Text.Substring(start, end - start),
                Spans = Spans.Where(span => span.Kind == "Format" ? span.Start < end && span.End > start
                        : span.Kind != "Bookmark" && span.Start >= start && span.End <= end)
                    .Select(span => new Span { Kind = span.Kind, Name = span.Name, Value = span.Value,
                        Start = Math.Max(span.Start, start) - start, End = Math.Min(span.End, end) - start })
                    .ToList()
            };
        }

        internal int Paste(int start, int end, Story clip)
        {
            int added = Replace(start, end, clip.Text);
            Spans.AddRange(clip.Spans.Select(span => span.Shifted(start)));
            return added;
        }

        /// <summary>
        /// Each paragraph's [start, end): through its '\r' and the end-of-cell and
        /// end-of-row marks after it.
        /// </summary>
        internal List<int[]> Paragraphs()
        {
            var paragraphs = new List<int[]>();
            for (int start = 0, i = 0; i < Text.Length; i++)
            {
                // Text after the last '\r' forms no paragraph here; a Word story always ends with
                // a paragraph mark.
                if (Text[i] != '\r') continue;
                while (i + 1 < Text.Length && Text[i + 1] == '\a') i++;
                paragraphs.Add(new[] { start, i + 1 });
                start = i + 1;
            }
            return paragraphs;
        }
    }
}
