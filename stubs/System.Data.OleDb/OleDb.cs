// Stand-in for the Windows OLE DB Excel provider (Jet 4.0 / ACE 12.0), which these machines lack.
// It holds only the members BulkUploader calls and reads the workbook through NPOI: one schema row
// per sheet named "<sheet>$", and "select * from [<sheet>$]" gives the sheet with its first row as
// the column names (HDR=YES) and every later row as the cells' text.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public class OleDbConnection : IDisposable
    {
        private readonly string connectionString;
        internal IWorkbook Workbook;

        public OleDbConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void Open()
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            }
            // Only Data Source is read; Provider and Extended Properties such as HDR or IMEX are
            // ignored, where the real provider honours them, so the first row is always taken as
            // the header.
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Workbook = WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes((string)builder["Data Source"])));
        }

        public void Dispose()
        {
            Workbook = null;
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            // Only TABLE_NAME is given and the restrictions are ignored, while the real provider
            // also gives TABLE_TYPE and other columns and filters by the restrictions.
            DataTable table = new DataTable();
            table.Columns.Add("TABLE_NAME");
            for (int i = 0; i < Workbook.NumberOfSheets; i++)
            {
                table.Rows.Add(Workbook.GetSheetName(i) + "$");
            }
            return table;
        }
    }

    public class OleDbCommand
    {
        internal readonly string CommandText;
        internal readonly OleDbConnection Connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            string text = command.CommandText;
            int start = text.IndexOf('[') + 1;
            string sheetName = text.Substring(start, text.LastIndexOf(']') - start).TrimEnd('$');
            IWorkbook workbook = command.Connection.Workbook;
            ISheet sheet = workbook.GetSheet(sheetName) ?? throw new InvalidOperationException("'" + sheetName + "$' is not a valid name.");

            DataFormatter formatter = new DataFormatter();
            IFormulaEvaluator evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
            List<IRow> rows = new List<IRow>();
            int width = 1;
            foreach (IRow row in sheet)
            {
                rows.Add(row);
                width = Math.Max(width, row.LastCellNum);
            }
            for (int c = 0; c < width; c++)
            {
                ICell cell = rows.Count > 0 ? rows[0].GetCell(c) : null;
                string name = cell == null ? "" : formatter.FormatCellValue(cell, evaluator);
                dataTable.Columns.Add(name.Length > 0 ? name : "F" + (c + 1));
            }
            for (int r = 1; r < rows.Count; r++)
            {
                DataRow dataRow = dataTable.NewRow();
                foreach (ICell cell in rows[r])
                {
                    dataRow[cell.ColumnIndex] = formatter.FormatCellValue(cell, evaluator);
                }
                dataTable.Rows.Add(dataRow);
            }
            return rows.Count > 0 ? rows.Count - 1 : 0;
        }
    }
}
