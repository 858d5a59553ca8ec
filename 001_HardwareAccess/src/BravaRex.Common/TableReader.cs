/*
 * Builds a column-aligned text table by reflection. The first row holds the property names, then
 * each item gets one row, and every column is padded to its widest cell.
 */
namespace BravaRex.Common
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Writes objects as a text table, one column per public property.
    /// </summary>
    public static class TableReader<T>
    {
        public static string WriteItems(IEnumerable<T> items)
        {
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            List<string[]> rows = new List<string[]> { properties.Select(p => p.Name).ToArray() };
            // Null property values print as empty cells. With no items, only the header row is
            // written.
            rows.AddRange(items.Select(item => properties.Select(p => p.GetValue(item)?.ToString() ?? string.Empty).ToArray()));

            // Widths count the header row too, so a column named Id holding 7 and 123 gets width
            // 3.
            int[] widths = properties.Select((p, column) => rows.Max(row => row[column].Length)).ToArray();
            var table = new StringBuilder();
            foreach (string[] row in rows)
            {
                // TrimEnd drops the padding after the last cell.
                table.AppendLine(string.Join("  ", row.Select((cell, column) => cell.PadRight(widths[column]))).TrimEnd());
            }

            return table.ToString();
        }
    }
}
