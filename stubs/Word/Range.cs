// Stands in for Microsoft Word: a range of a story's text, which follows the
// story's edits as Word's ranges do, and the objects it hands out.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    public class Range
    {
        internal Story Story;
        private Find find;

        internal Range(Story story, int start, int end)
        {
            Story = story;
            Start = start;
            End = end;
            story.Ranges.Add(this);
        }

        internal Range()
        {
        }

        public int Start { get; set; }
        public int End { get; set; }

        public string Text
        {
            get => Story.Text.Substring(Start, End - Start);
            set
            {
                // Setting a cell's whole range keeps its end-of-cell mark
                int start = Start;
                int end = Text.EndsWith("\r\a") && !(value ?? "").EndsWith("\r\a") ? End - 2 : End;
                End = start + Story.Replace(start, end, value);
                Start = start;
            }
        }

        public Find Find => find ?? (find = new Find(this));
        public Font Font => new Font(this);
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);
        public Shading Shading => new Shading(this);
        public ListFormat ListFormat => new ListFormat(this);
        public InlineShapes InlineShapes => new InlineShapes(this);
        public Hyperlinks Hyperlinks => new Hyperlinks();
        public Paragraphs Paragraphs => new Paragraphs(this);
        public Bookmarks Bookmarks => new Bookmarks(this);
        public FormFields FormFields => new FormFields(this);
        public Tables Tables => new Tables(this);
        public Rows Rows => Tables[1].Rows;
        public Cells Cells => new Cells(this);
        public Range Duplicate => new Range(Story, Start, End);
        /// <summary>
        /// Each read makes a new object that nothing consults, so setting IncludeHiddenText changes
        /// no Text here, unlike Word.
        /// </summary>
        public TextRetrievalMode TextRetrievalMode => new TextRetrievalMode();

        public WdUnderline Underline
        {
            set => Format("Underline", value);
        }

        public void InsertBefore(string Text) => Insert(Start, Text);

        public void InsertAfter(string Text) => Insert(End, Text);

        public void InsertParagraphAfter() => Insert(End, "\r");

        /// <summary>Puts the file's text over the range; an HTML file's tags are dropped.</summary>
        public void InsertFile(string FileName)
        {
            string text = File.ReadAllText(FileName);
            bool html = Regex.IsMatch(FileName, @"\.html?$", RegexOptions.IgnoreCase);
            this.Text = html ? WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim() : text;
        }

        public void Collapse(WdCollapseDirection Direction = WdCollapseDirection.wdCollapseStart)
        {
            if (Direction == WdCollapseDirection.wdCollapseStart) End = Start;
            else Start = End;
        }

        public void SetRange(int Start, int End)
        {
            this.Start = Start;
            this.End = End;
        }

        /// <summary>
        /// Unit is ignored and End moves by Count with no limit; Word stops at the story's end and
        /// returns the units actually moved.
        /// </summary>
        public int MoveEnd(WdUnits Unit, int Count)
        {
            End += Count;
            return Count;
        }

        public void Select()
        {
            Selection selection = Story.Document.Application.Selection;
            selection.Story = Story;
            selection.SetRange(Start, End);
        }

        internal void Format(string name, object value) => Story.Format(Start, End, name, value);

        // The story's spans of the kind that lie inside the range
        internal IEnumerable<Span> Inside(string kind) =>
            Story.Spans.Where(span => span.Kind == kind && span.Start >= Start && span.End <= End);

        // The range grows over what is inserted at either of its ends
        private void Insert(int at, string text)
        {
            int start = Start, end = End;
            End = end + Story.Replace(at, at, text);
            Start = start;
        }
    }

    public class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        public string Text { get; set; }

        public void ClearFormatting()
        {
        }

        /// <summary>Moves the range onto the first match inside it.</summary>
        public bool Execute()
        {
            // Matching is ordinal and case-sensitive; Word's Find ignores case unless MatchCase is
            // set.
            int found = range.Story.Text.IndexOf(Text, range.Start, range.End - range.Start, System.StringComparison.Ordinal);
            if (found < 0) return false;
            range.SetRange(found, found + Text.Length);
            return true;
        }
    }

    public class Font
    {
        private readonly Range range;

        internal Font(Range range)
        {
            this.range = range;
        }

        public string Name { set => range?.Format("Name", value); }
        public float Size { set => range?.Format("Size", value); }
        public WdColor Color { set => range?.Format("Color", (int)value); }
        public int Bold { set => range?.Format("Bold", value); }
        public int Italic { set => range?.Format("Italic", value); }
        public int Hidden { set => range?.Format("Hidden", value); }
    }

    public class ParagraphFormat
    {
        private readonly Range range;

        internal ParagraphFormat(Range range)
        {
            this.range = range;
        }

        public WdParagraphAlignment Alignment { set => range.Format("Alignment", value); }
        public float SpaceBefore { set => range.Format("SpaceBefore", value); }
        public float SpaceAfter { set => range.Format("SpaceAfter", value); }

        /// <summary>
        /// Empty here; in Word it sets single line spacing.
        /// </summary>
        public void Space1()
        {
        }
    }

    public class Shading
    {
        private readonly Range range;

        internal Shading(Range range)
        {
            this.range = range;
        }

        public WdColor BackgroundPatternColor { set => range.Format("Shading", (int)value); }
    }

    public class ListFormat
    {
        private readonly Range range;

        internal ListFormat(Range range)
        {
            this.range = range;
        }

        public void ApplyListTemplateWithLevel(ListTemplate ListTemplate, object ContinuePreviousList, object ApplyTo, object DefaultListBehavior, object ApplyLevel)
        {
            // Only level 1's style and format are recorded; the other four arguments, which steer
            // Word's numbering, are ignored.
            ListLevel level = ListTemplate.ListLevels[1];
            range.Format("List", level.NumberStyle + " " + level.NumberFormat);
        }
    }

    public class TextRetrievalMode
    {
        public bool IncludeHiddenText { get; set; }
    }

    public class InlineShapes
    {
        private readonly Range range;

        internal InlineShapes(Range range)
        {
            this.range = range;
        }

        /// <summary>Puts one character over the range, with the picture's pixel size.</summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null)
        {
            string size;
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(FileName))
            {
                size = image.Width + "x" + image.Height;
            }
            range.Text = "\u0001";
            range.Story.Spans.Add(new Span { Kind = "Picture", Value = size, Start = range.Start, End = range.End });
            return new InlineShape { Range = range.Duplicate };
        }
    }

    public class InlineShape
    {
        public Range Range { get; internal set; }
    }

    /// <summary>
    /// Neither member records a hyperlink: the index and the anchor are ignored, whereas Word adds
    /// a link over the anchor and indexes its links.
    /// </summary>
    public class Hyperlinks
    {
        public Hyperlink this[int Index] => new Hyperlink();

        public Hyperlink Add(object Anchor, object Address = null) => new Hyperlink();
    }

    public class Hyperlink
    {
        /// <summary>
        /// Does nothing; Word removes the hyperlink and keeps its text.
        /// </summary>
        public void Delete()
        {
        }
    }

    public class Paragraphs : IEnumerable<Paragraph>
    {
        private readonly Range owner;

        internal Paragraphs(Range owner)
        {
            this.owner = owner;
        }

        public Paragraph this[int Index] => this.ElementAt(Index - 1);

        /// <summary>Puts a paragraph mark at the range's end; returns the paragraph it ends.</summary>
        public Paragraph Add()
        {
            int at = owner.End;
            owner.Story.Replace(at, at, "\r");
            return new Paragraphs(new Range(owner.Story, at, at)).First();
        }

        public IEnumerator<Paragraph> GetEnumerator() => owner.Story.Paragraphs()
            .Where(p => p[0] < owner.End && p[1] > owner.Start || p[0] <= owner.Start && owner.Start < p[1])
            .Select(p => new Paragraph { Range = new Range(owner.Story, p[0], p[1]) })
            .ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Paragraph
    {
        public Range Range { get; internal set; }

        public object Style { set => Range.Format("Style", ((Style)value).NameLocal); }
    }
}
