using System.Collections.Generic;
using Newtonsoft.Json.Linq;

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
    }

    internal class RowData
    {
        public bool Remove { get; set; } = false;
        public string Type { get; set; }
        public List<CellData> Cells { get; set; }
        public int RowTemplate { get; set; } = -1;
    }

    internal class CellData
    {
        public int ColumnIndex { get; set; }
        public string Data { get; set; }
        public string Type { get; set; } = "text";
        public JObject Scale { get; set; } = null;
    }
    internal class TemplateData
    {
        public int NoOfTemplateHeaderRows { get; set; }
        public int NoOfTemplateDataRows { get; set; }
        public int NoOfTemplateFooterRows { get; set; }
    }
}
