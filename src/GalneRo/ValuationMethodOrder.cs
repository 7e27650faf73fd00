using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GalneRo
{
    /// <summary>
    /// One valuation approach in the long form report: its heading's name, the
    /// bookmarks its section and heading carry, and the assessment fields that
    /// hold its removal state and its rank.
    /// </summary>
    public class ValuationMethod
    {
        /// <summary>
        /// Values are stored as given, with no null or empty checks.
        /// </summary>
        public ValuationMethod(string name, string sectionBookmark, string titleBookmark, string removalKey, string rankKey)
        {
            Name = name;
            SectionBookmark = sectionBookmark;
            TitleBookmark = titleBookmark;
            RemovalKey = removalKey;
            RankKey = rankKey;
        }

        public string Name { get; }
        public string SectionBookmark { get; }
        public string TitleBookmark { get; }
        public string RemovalKey { get; }
        public string RankKey { get; }
    }

    /// <summary>
    /// The order the approach sections run in, read off the assessment values.
    /// </summary>
    public static class ValuationMethodOrder
    {
        /// <summary>
        /// The rank values an approach's ranking field may hold, highest first.
        /// </summary>
        public static readonly string[] Rankings = { "Primary", "Secondary", "Tertiary", "Quaternary", "Quinary" };

        /// <summary>
        /// The five approach sections in their default order.
        /// </summary>
        public static readonly IReadOnlyList<ValuationMethod> LongFormMethods = new[]
        {
            new ValuationMethod("Capitalisation Method", "VAMethod_Capitalisation", "VAMethodTitle_Capitalisation", "VARemoval_Capitalisation", "CapApproachSeq"),
            new ValuationMethod("Direct Comparison (Building) Method", "VAMethod_DCBuilding", "VAMethodTitle_DCBuilding", "VARemoval_DCBuilding", "BuildingApproachSeq"),
            new ValuationMethod("Direct Comparison (Land) Method", "VAMethod_DCLand", "VAMethodTitle_DCLand", "VARemoval_DCLand", "LandApproachSeq"),
            new ValuationMethod("Summation Method", "VAMethod_Summation", "VAMethodTitle_Summation", "VARemoval_Summation", "SumApproachSeq"),
            new ValuationMethod("Discounted Cash Flow Method", "VAMethod_DCF", "VAMethodTitle_DCF", "VARemoval_DCF", "CashflowApproachSeq"),
        };

        /// <summary>
        /// The approaches the person retained, ordered by their rank. Approaches
        /// whose ranking field matches no rank come last, and ties keep the
        /// default order.
        /// </summary>
        public static List<ValuationMethod> Get(JObject map)
        {
            // A missing map or removal field yields an empty list, since only the exact,
            // case-sensitive value "Retained" keeps an approach. A rank field that is absent or
            // matches no entry in Rankings gives index -1, which becomes int.MaxValue so those
            // approaches sort after every ranked one. Two approaches with the same rank keep their
            // default order. For example, Summation "Primary", Capitalisation "Secondary" and DCF
            // unranked, all retained, give Summation, Capitalisation, DCF.
            return LongFormMethods
                .Select((method, index) => new { method, index, rank = System.Array.IndexOf(Rankings, map?[method.RankKey]?.ToString()) })
                .Where(m => map?[m.method.RemovalKey]?.ToString() == "Retained")
                .OrderBy(m => m.rank == -1 ? int.MaxValue : m.rank)
                .ThenBy(m => m.index)
                .Select(m => m.method)
                .ToList();
        }
    }
}
