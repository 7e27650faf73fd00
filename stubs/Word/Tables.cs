// Stands in for Microsoft Word: tables, rows and cells, read off a story's text
// inside a table span (each cell ends with "\r\a", each row with one more '\a').
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class Tables
    {
        private readonly Range owner;

        internal Tables(Range owner)
        {
            this.owner = owner;
        }

        private List<Table> List => owner.Story.Spans
            .Where(span => span.Kind == "Table" && owner.Start < span.End && (span.Start < owner.End || span.Start == owner.Start))
            .OrderBy(span => span.Start)
            .Select(span => new Table(owner.Story, span))
            .ToList();

        public int Count => List.Count;

        public Table this[int Index] => List[Index - 1];

        /// <summary>
        /// DefaultTableBehavior and AutoFitBehavior are ignored here, while Word applies them to
        /// the new table.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            string row = string.Concat(Enumerable.Repeat("\r\a", NumColumns)) + "\a";
            var span = new Span { Kind = "Table", Start = Range.Start };
            span.End = span.Start + Range.Story.Replace(Range.Start, Range.End, string.Concat(Enumerable.Repeat(row, NumRows)));
            Range.Story.Spans.Add(span);
            return new Table(Range.Story, span);
        }
    }

    public class Table
    {
        internal readonly Story Story;
        private readonly Span span;

        internal Table(Story story, Span span)
        {
            Story = story;
            this.span = span;
        }

        public Application Application => Story.Document.Application;
        public Range Range => new Range(Story, span.Start, span.End);
        public Rows Rows => new Rows(this);

        public Cell Cell(int Row, int Column) => new Cell(this, Row, Column);

        /// <summary>Each row's cells, each as [start, end).</summary>
        internal List<List<int[]>> Layout()
        {
            var rows = new List<List<int[]>>();
            var row = new List<int[]>();
            for (int i = span.Start, cellStart = i; i < span.End; i++)
            {
                if (Story.Text[i] != '\a') continue;
                if (Story.Text[i - 1] == '\r') row.Add(new[] { cellStart, i + 1 });
                else
                {
                    rows.Add(row);
                    row = new List<int[]>();
                }
                cellStart = i + 1;
            }
            return rows;
        }

        internal void Append(string text)
        {
            int at = span.End;
            span.End = at + Story.Replace(at, at, text);
        }
    }

    public class Rows
    {
        private readonly Table table;

        internal Rows(Table table)
        {
            this.table = table;
        }

        public int Count => table.Layout().Count;

        public Row this[int Index] => new Row(table, Index);

        /// <summary>Adds a row of as many empty cells as the last row has at the table's end.</summary>
        public Row Add(object BeforeRow = null)
        {
            // BeforeRow is ignored and the row always goes at the end, whereas Word inserts it
            // before the given row.
            table.Append(string.Concat(Enumerable.Repeat("\r\a", table.Layout().Last().Count)) + "\a");
            return new Row(table, Count);
        }
    }

    public class Row
    {
        private readonly Table table;
        private readonly int index;

        internal Row(Table table, int index)
        {
            this.table = table;
            this.index = index;
        }

        public Range Range
        {
            get
            {
                List<int[]> cells = table.Layout()[index - 1];
                return new Range(table.Story, cells[0][0], cells.Last()[1] + 1);
            }
        }

        public Cells Cells => Range.Cells;

        public void Delete()
        {
            Range range = Range;
            table.Story.Replace(range.Start, range.End, "");
        }
    }

    public class Cells : IEnumerable<Cell>
    {
        private readonly List<Cell> list;

        /// <summary>The cells of the range's table that lie inside the range.</summary>
        internal Cells(Range owner)
        {
            Table table = owner.Tables[1];
            list = table.Layout()
                .SelectMany((row, r) => row.Select((cell, c) => new { cell, r, c }))
                .Where(found => found.cell[0] >= owner.Start && found.cell[1] <= owner.End)
                .Select(found => new Cell(table, found.r + 1, found.c + 1))
                .ToList();
        }

        public int Count => list.Count;

        public Cell this[int Index] => list[Index - 1];

        /// <summary>Adds an empty cell after the last of these cells.</summary>
        public Cell Add(object BeforeCell = null)
        {
            // BeforeCell is ignored, whereas Word inserts the new cell before it.
            Cell last = list.Last();
            last.Range.InsertAfter("\r\a");
            return new Cell(last.Table, last.RowIndex, last.ColumnIndex + 1);
        }

        public IEnumerator<Cell> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Cell
    {
        internal readonly Table Table;

        internal Cell(Table table, int row, int column)
        {
            Table = table;
            RowIndex = row;
            ColumnIndex = column;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }

        public Range Range
        {
            get
            {
                int[] cell = Table.Layout()[RowIndex - 1][ColumnIndex - 1];
                return new Range(Table.Story, cell[0], cell[1]);
            }
        }

        /// <summary>Joins the next cell's paragraphs onto this cell's.</summary>
        public void Merge(Cell MergeTo)
        {
            // MergeTo is ignored, while Word merges this cell with the given one, which need not
            // be the next.
            Range range = Range;
            range.Story.Replace(range.End - 1, range.End, "");
        }
    }
}
