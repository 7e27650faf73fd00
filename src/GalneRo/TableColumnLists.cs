using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalneRo
{
    /// <summary>
    /// The kind of list a run of cells forms.
    /// </summary>
    public enum ListKind { Bulleted, Numbered }

    /// <summary>
    /// The counter style of a numbered list marker.
    /// </summary>
    public enum ListCounter { LowercaseLetter, UppercaseLetter, Number }

    /// <summary>
    /// One run of consecutive cells in a column whose texts lead with list
    /// markers of the same kind.
    /// </summary>
    public class ListRun
    {
        public ListRun(ListKind kind, int first, ListCounter counter = ListCounter.Number, string numberFormat = null)
        {
            Kind = kind;
            First = first;
            Counter = counter;
            NumberFormat = numberFormat;
        }

        public ListKind Kind { get; }

        /// <summary>The index of the cell the run begins at.</summary>
        public int First { get; }

        /// <summary>The index of the cell the run ends at.</summary>
        public int Last => First + MarkerLengths.Count - 1;

        /// <summary>The style of the run's list counter.</summary>
        public ListCounter Counter { get; }

        /// <summary><c>%1.</c> or <c>(%1)</c>, the shape of the number marker.</summary>
        public string NumberFormat { get; }

        /// <summary>Each cell's marker length, in cell order, for stripping.</summary>
        public List<int> MarkerLengths { get; } = new List<int>();
    }

    /// <summary>
    /// Finds the list runs in the cell texts of a table column.
    /// </summary>
    public static class TableColumnLists
    {
        // A bullet marker is a dash, tilde or bullet followed by whitespace and text.
        private static readonly Regex BulletMarker =
            new Regex(@"^\s*[-~\u2022]\s+(?=\S)");

        /// <summary>
        /// A counter is one ASCII letter or a run of digits, as "(b)" or "12."; whitespace and then
        /// text must follow, so a bare "1." is no marker.
        /// </summary>
        private static readonly Regex NumberMarker =
            new Regex(@"^\s*(?:\((?<counter>[a-zA-Z]|\d+)\)|(?<counter>[a-zA-Z]|\d+)\.)\s+(?=\S)");

        /// <summary>Reads one number marker's counter style and value off its tokens.</summary>
        private static void ReadNumber(Match number, out ListCounter counter, out string numberFormat, out int value)
        {
            var token = number.Groups["counter"].Value;
            // Leading whitespace is skipped first, so "  (a) x" still reads as "(%1)".
            numberFormat = number.Value.TrimStart().StartsWith("(") ? "(%1)" : "%1.";
            if (char.IsDigit(token[0]))
            {
                counter = ListCounter.Number;
                // Digits too large for an int give 0, which neither starts nor continues a run.
                value = int.TryParse(token, out var parsed) ? parsed : 0;
            }
            else if (char.IsLower(token[0]))
            {
                counter = ListCounter.LowercaseLetter;
                // 'a' gives 1 and 'c' gives 3, so letter runs count from one just as digits do.
                value = token[0] - 'a' + 1;
            }
            else
            {
                counter = ListCounter.UppercaseLetter;
                value = token[0] - 'A' + 1;
            }
        }

        /// <summary>
        /// Finds the runs of consecutive cells whose text leads with the same
        /// kind of marker. A numbered run starts at one and counts up one by
        /// one with the same counter style and format; a cell that breaks this
        /// ends its run. Bulleted runs are all kept, numbered runs only when
        /// they hold at least two cells.
        /// </summary>
        public static List<ListRun> FindRuns(IList<string> texts)
        {
            var runs = new List<ListRun>();
            ListRun run = null;
            for (var index = 0; index < texts.Count; index++)
            {
                // A null text reads as empty, matches no marker and so ends any run.
                var text = texts[index] ?? "";
                var bullet = BulletMarker.Match(text);
                var number = NumberMarker.Match(text);
                if (bullet.Success)
                {
                    if (run == null || run.Kind != ListKind.Bulleted)
                    {
                        run = new ListRun(ListKind.Bulleted, index);
                        runs.Add(run);
                    }
                    run.MarkerLengths.Add(bullet.Length);
                }
                else if (number.Success)
                {
                    ReadNumber(number, out var counter, out var format, out var value);
                    // The value must be one more than the cells so far: a run of two continues
                    // only at 3, "c" or "C".
                    var continues = run != null
                        && run.Kind == ListKind.Numbered
                        && run.Counter == counter
                        && run.NumberFormat == format
                        && value == run.MarkerLengths.Count + 1;
                    if (continues)
                    {
                        run.MarkerLengths.Add(number.Length);
                    }
                    else if (value == 1)
                    {
                        run = new ListRun(ListKind.Numbered, index, counter, format);
                        run.MarkerLengths.Add(number.Length);
                        runs.Add(run);
                    }
                    else
                    {
                        // After a break no later number rejoins the earlier run; a "2." right
                        // after a "4." starts nothing.
                        run = null;
                    }
                }
                else
                {
                    run = null;
                }
            }
            // A lone "1." cell is not kept as a list, but a lone bullet is.
            return runs.Where(found => found.Kind == ListKind.Bulleted || found.MarkerLengths.Count >= 2).ToList();
        }

    }
}
