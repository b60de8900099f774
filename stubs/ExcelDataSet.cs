/*
 * Stand-in for ExcelDataReader.DataSet, which no registry serves: the AsDataSet extension over the
 * served ExcelDataReader. Each sheet becomes one DataTable, each cell position one column, and the
 * values are kept as the reader gives them (empty cells as DBNull).
 */
using System.Data;

namespace ExcelDataReader;

public class ExcelDataSetConfiguration
{
    public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
}

public class ExcelDataTableConfiguration
{
    public bool UseHeaderRow { get; set; }
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
    {
        var dataSet = new DataSet();
        do
        {
            var useHeaderRow = configuration?.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow ?? false;
            var table = new DataTable(reader.Name);
            var first = true;
            while (reader.Read())
            {
                while (table.Columns.Count < reader.FieldCount)
                {
                    table.Columns.Add($"Column{table.Columns.Count}", typeof(object));
                }
                var values = new object[table.Columns.Count];
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    values[i] = reader.GetValue(i) ?? DBNull.Value;
                }
                for (var i = reader.FieldCount; i < values.Length; i++)
                {
                    values[i] = DBNull.Value;
                }
                if (first && useHeaderRow)
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // A header name that repeats is set here as it stands, so DataTable throws
                        // DuplicateNameException. ExcelDataReader.DataSet instead makes such names
                        // unique.
                        if (values[i] != DBNull.Value) table.Columns[i].ColumnName = values[i].ToString();
                    }
                }
                else
                {
                    table.Rows.Add(values);
                }
                first = false;
            }
            dataSet.Tables.Add(table);
        } while (reader.NextResult());
        return dataSet;
    }
}
