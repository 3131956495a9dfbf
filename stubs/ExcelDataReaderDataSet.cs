// Stand-in for the NuGet package ExcelDataReader.DataSet, which cannot be had here: it gives the
// one member the program calls, AsDataSet, built on ExcelDataReader's own reader.
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderDataSetExtensions
    {
        /// <summary>
        /// One table per worksheet, named after the sheet, with one row per sheet row from the
        /// first sheet row on (no header row is taken out) and as many columns as the widest row;
        /// empty cells are DBNull.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var dataSet = new DataSet();
            reader.Reset();
            do
            {
                var table = new DataTable(reader.Name);
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                    {
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    }

                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());

            return dataSet;
        }
    }
}
