// Stand-in for the framework's CSV tables (MJGameFramework.CSV). The first line names the columns;
// every later line is a row keyed by its first cell. Quoted cells hold commas, quotes and line
// breaks; \r\n and \n both end a line. Written from the callers.
using System;
using System.Collections.Generic;
using System.Text;

namespace MJGameFramework.CSV
{
    public class CSVRow
    {
        private readonly List<string> columns;
        internal readonly List<string> values;

        internal CSVRow(List<string> columns, List<string> values)
        {
            this.columns = columns;
            this.values = values;
        }

        /// <summary>The cell of that column ("" past the row's end), or null when the table has no such column.</summary>
        public string GetValue(string column)
        {
            int i = columns.IndexOf(column);
            return i < 0 ? null : i < values.Count ? values[i] : "";
        }
    }

    public class CSVTable
    {
        private readonly List<string> columns;

        /// <summary>The rows by key, in file order.</summary>
        public Dictionary<string, CSVRow> DataObjDic { get; } = new Dictionary<string, CSVRow>();

        private CSVTable(List<string> columns)
        {
            this.columns = columns;
        }

        public CSVRow this[string key] => DataObjDic.TryGetValue(key, out CSVRow row) ? row : null;

        /// <summary>Reads CSV text; throws FormatException on text that is no table.</summary>
        public static CSVTable CreateTable(string name, string content)
        {
            List<List<string>> lines = Parse(content ?? "");
            if (lines.Count == 0 || lines[0].Count == 0 || lines[0][0] == "")
                throw new FormatException(name + ": no column line");
            CSVTable table = new CSVTable(lines[0]);
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Count > table.columns.Count)
                    throw new FormatException(name + ": line " + (i + 1) + " has more cells than columns");
                if (lines[i].Count == 1 && lines[i][0] == "")
                    continue;
                table.DataObjDic.Add(lines[i][0], new CSVRow(table.columns, lines[i]));
            }
            return table;
        }

        /// <summary>CSV text that CreateTable reads back into the same table.</summary>
        public string GetContent()
        {
            StringBuilder sb = new StringBuilder();
            AppendLine(sb, columns);
            foreach (CSVRow row in DataObjDic.Values)
                AppendLine(sb, row.values);
            return sb.ToString();
        }

        private static void AppendLine(StringBuilder sb, IEnumerable<string> cells)
        {
            bool first = true;
            foreach (string cell in cells)
            {
                if (!first)
                    sb.Append(',');
                first = false;
                if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                    sb.Append('"').Append(cell.Replace("\"", "\"\"")).Append('"');
                else
                    sb.Append(cell);
            }
            sb.Append("\r\n");
        }

        private static List<List<string>> Parse(string text)
        {
            List<List<string>> lines = new List<List<string>>();
            List<string> line = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                        cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                        cell.Append(text[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    line.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    line.Add(cell.ToString());
                    cell.Clear();
                    lines.Add(line);
                    line = new List<string>();
                }
                else
                    cell.Append(c);
            }
            if (quoted)
                throw new FormatException("a quoted cell is not closed");
            if (cell.Length > 0 || line.Count > 0)
            {
                line.Add(cell.ToString());
                lines.Add(line);
            }
            return lines;
        }
    }
}
