// Stands in for Microsoft Word, which can't run here: the application, its
// documents and their collections, with only the members the report generator
// calls. A document is one JSON file: its body and footers (each a Story: text
// and spans), its styles and its properties (Author).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        internal Story Clipboard;

        public Documents Documents => new Documents(this);
        public Selection Selection { get; } = new Selection();
        public Window ActiveWindow { get; } = new Window();

        /// <summary>
        /// Does nothing here, whereas Word's Quit closes the application and, depending on
        /// SaveChanges, may save or prompt for open documents.
        /// </summary>
        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
        }
    }

    public class Window
    {
        public View View { get; } = new View();
    }

    public class View
    {
        public WdViewType Type { get; set; }
        public bool ShowHiddenText { get; set; }
    }

    public class Selection : Range
    {
        public void TypeText(string Text)
        {
            base.Text = Text;
            Collapse(WdCollapseDirection.wdCollapseEnd);
        }

        public void Copy() => Story.Document.Application.Clipboard = Story.Copy(Start, End);

        /// <summary>Rows (not a whole table) pasted over rows of a table go in above them, as Word's Paste Rows.</summary>
        public void Paste()
        {
            Story clip = Story.Document.Application.Clipboard;
            if (clip.Text.EndsWith("\a\a") && clip.Spans.All(span => span.Kind != "Table")
                && Story.Spans.Any(span => span.Kind == "Table" && span.Start <= Start && End <= span.End)) End = Start;
            Start += Story.Paste(Start, End, clip);
            End = Start;
        }
    }

    public class Documents
    {
        private readonly Application application;

        internal Documents(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Reads the file as this stub's JSON and ignores every other argument, so ReadOnly, the
        /// passwords and Visible have no effect, unlike Word.
        /// </summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null,
            object OpenAndRepair = null, object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            Document document = JsonConvert.DeserializeObject<Document>(File.ReadAllText((string)FileName));
            document.Application = application;
            foreach (Story story in document.Footers.Prepend(document.Body)) story.Document = document;
            return document;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Document
    {
        internal Application Application;
        internal bool ShowHiddenBookmarks;

        [JsonProperty] public Story Body { get; set; } = new Story();
        [JsonProperty] public List<Story> Footers { get; set; } = new List<Story>();
        [JsonProperty] public List<Style> Styles { get; set; } = new List<Style>();

        [JsonProperty]
        public Dictionary<string, DocumentProperty> BuiltInDocumentProperties { get; set; } =
            new Dictionary<string, DocumentProperty> { ["Author"] = new DocumentProperty() };

        public Range Content => Range(0, Body.Text.Length);
        public Bookmarks Bookmarks => Content.Bookmarks;
        public FormFields FormFields => Content.FormFields;
        /// <summary>
        /// Always one section here, whereas Word gives one per section of the document.
        /// </summary>
        public IEnumerable<Section> Sections => new[] { new Section(this) };
        public Fields Fields => new Fields();
        public ListTemplates ListTemplates => new ListTemplates();

        public Range Range(int Start, int End) => new Range(Body, Start, End);

        /// <summary>
        /// Always writes this stub's JSON and ignores FileFormat, which in Word picks the saved
        /// format.
        /// </summary>
        public void SaveAs2(object FileName, object FileFormat = null)
        {
            File.WriteAllText((string)FileName, JsonConvert.SerializeObject(this, Formatting.Indented,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        /// <summary>
        /// Saves and closes nothing, whereas Word's Close saves first when SaveChanges asks for it.
        /// </summary>
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
        }
    }

    public class DocumentProperty
    {
        public object Value { get; set; }
    }

    public class Style
    {
        public string NameLocal { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public WdStyleType Type { get; set; }
    }

    public class Section
    {
        private readonly Document document;

        internal Section(Document document)
        {
            this.document = document;
        }

        public IEnumerable<HeaderFooter> Footers => document.Footers.Select(story => new HeaderFooter { Range = new Range(story, 0, story.Text.Length) });
    }

    public class HeaderFooter
    {
        public Range Range { get; internal set; }
    }

    public class Fields
    {
        /// <summary>
        /// Returns 0 without touching any field; Word's Update recalculates the fields and returns
        /// 0 only when none fails.
        /// </summary>
        public int Update() => 0;
    }

    public class ListTemplates
    {
        /// <summary>
        /// The template is not added to the document's ListTemplates, unlike Word's Add.
        /// </summary>
        public ListTemplate Add(object OutlineNumbered = null, object Name = null) => new ListTemplate();
    }

    public class ListTemplate
    {
        /// <summary>
        /// OutlineNumbered is ignored and only level 1 exists, so any other index throws here,
        /// whereas an outline-numbered template in Word has nine levels.
        /// </summary>
        public Dictionary<int, ListLevel> ListLevels { get; } = new Dictionary<int, ListLevel> { [1] = new ListLevel() };
    }

    public class ListLevel
    {
        public string NumberFormat { get; set; }
        public WdListNumberStyle NumberStyle { get; set; }
        public Font Font { get; } = new Font(null);
        public int StartAt { get; set; }
        public string LinkedStyle { get; set; }
        public WdListLevelAlignment Alignment { get; set; }
        public WdTrailingCharacter TrailingCharacter { get; set; }
        public float NumberPosition { get; set; }
        public float TextPosition { get; set; }
        public float TabPosition { get; set; }
    }

    public class Bookmarks : IEnumerable<Bookmark>
    {
        private readonly Range owner;

        internal Bookmarks(Range owner)
        {
            this.owner = owner;
        }

        private IEnumerable<Span> List => owner.Inside("Bookmark");

        public bool ShowHidden
        {
            get => owner.Story.Document.ShowHiddenBookmarks;
            set => owner.Story.Document.ShowHiddenBookmarks = value;
        }

        public bool Exists(string Name) => List.Any(span => span.Name == Name);

        public Bookmark this[object Index] => new Bookmark(owner.Story,
            List.FirstOrDefault(span => span.Name == (string)Index) ?? throw new COMException("The requested member of the collection does not exist."));

        /// <summary>Puts the bookmark over the range, moving it there if the name is taken.</summary>
        public Bookmark Add(string Name, Range Range)
        {
            Range.Story.Spans.RemoveAll(taken => taken.Kind == "Bookmark" && taken.Name == Name);
            var span = new Span { Kind = "Bookmark", Name = Name, Start = Range.Start, End = Range.End };
            Range.Story.Spans.Add(span);
            return new Bookmark(Range.Story, span);
        }

        public IEnumerator<Bookmark> GetEnumerator() => List.Select(span => new Bookmark(owner.Story, span)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Bookmark
    {
        private readonly Story story;
        private readonly Span span;

        internal Bookmark(Story story, Span span)
        {
            this.story = story;
            this.span = span;
        }

        public string Name => span.Name;
        public Range Range => new Range(story, span.Start, span.End);

        public void Select() => Range.Select();
    }

    public class FormFields
    {
        private readonly Range owner;

        internal FormFields(Range owner)
        {
            this.owner = owner;
        }

        public FormField this[object Index] => new FormField(owner.Story,
            owner.Inside("FormField").FirstOrDefault(span => span.Name == (string)Index) ?? throw new COMException("The requested member of the collection does not exist."));

        /// <summary>Puts an empty form field, with a bookmark of its name, over the range.</summary>
        public FormField Add(Range Range, WdFieldType Type)
        {
            var field = new Span { Kind = "FormField", Start = Range.Start, End = Range.End };
            Range.Story.Spans.Add(field);
            Range.Story.Spans.Add(new Span { Kind = "Bookmark", Start = Range.Start, End = Range.End });
            return new FormField(Range.Story, field);
        }
    }

    public class FormField
    {
        private readonly Story story;
        private readonly Span field;

        internal FormField(Story story, Span field)
        {
            this.story = story;
            this.field = field;
        }

        // The field, its bookmark and the formats set on it
        private List<Span> Own => story.Spans.Where(span => span.Start == field.Start && span.End == field.End
            && (span.Kind == "Format" || span.Name == field.Name)).ToList();

        public string Name
        {
            set => Own.Where(span => span.Kind != "Format").ToList().ForEach(span => span.Name = value);
        }

        public string Result
        {
            set => story.Replace(field.Start, field.End, value, Own.ToArray());
        }

        /// <summary>
        /// A new TextInput on each read, so a Default set through it is lost; in Word it stays with
        /// the field.
        /// </summary>
        public TextInput TextInput => new TextInput();
    }

    public class TextInput
    {
        public string Default { get; set; }
    }
}
