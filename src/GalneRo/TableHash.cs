/*
 * Holds the data for filling tables: a TableHash carries its tables, two flags and a template,
 * each table holds rows, and each row holds cells with their text and optional formatting.
 * RowsByTemplate picks the rows to fill with, and TemplateData carries one cell's text, which
 * Apply writes into a non-header cell's range.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace GalneRo
{
    internal class TableHash
    {
        public List<TableData> Tables { get; set; }
        public bool OverrideDefaultResize { get; set; } = false;
        public bool RemoveTable { get; set; } = false;
        public TemplateData TemplateTable { get; set; }
    }

    internal class TableData
    {
        public List<RowData> Rows { get; set; }

        // The rows that fill the table, in the order of their template rows
        public List<RowData> RowsByTemplate() => Rows.Where(r => !r.Remove && r.RowTemplate >= 0).OrderBy(r => r.RowTemplate).ToList();
    }

    internal class RowData
    {
        public bool Remove { get; set; } = false;
        public string Type { get; set; }
        public List<CellData> Cells { get; set; }
        /// <summary>
        /// Left at -1, a row is dropped by RowsByTemplate, which keeps only rows that are not
        /// removed and have an index of zero or more.
        /// </summary>
        public int RowTemplate { get; set; } = -1;
    }

    internal class CellData
    {
        public int ColumnIndex { get; set; }
        public string Data { get; set; }
        public string Type { get; set; } = "text";
        public JObject Scale { get; set; } = null;
        public string Background { get; set; }
        public string Font { get; set; }
        public float? Size { get; set; }
        public string Align { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public string Underline { get; set; }
        public bool MergeHorizontal { get; set; }
        public int TemplateOrder { get; set; }
    }
    internal class TemplateData
    {
        private readonly string text;

        public TemplateData()
        {
        }

        // A cell's text, without its end-of-cell mark, for the cells made after it
        public TemplateData(string cellText)
        {
            // Trailing carriage returns and bell characters are stripped in any order, so
            // "Total\r\a" is stored as "Total".
            text = cellText.TrimEnd('\r', '\a');
        }

        public int NoOfTemplateHeaderRows { get; set; }
        public int NoOfTemplateDataRows { get; set; }
        public int NoOfTemplateFooterRows { get; set; }

        // The text a cell takes: the template's, but in the header row a cell keeps its own
        public string Apply(string cellText, bool header)
        {
            return header ? cellText : text;
        }

        public void Apply(Word.Range range, bool header)
        {
            // The range's current text is read, passed through Apply and written back, so a header
            // range is set back to its own text.
            range.Text = Apply(range.Text, header);
        }
    }
}
