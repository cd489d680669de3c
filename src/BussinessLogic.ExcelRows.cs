using System;
using System.Configuration;
using System.IO;
using NPOI.SS.UserModel;

namespace BulkUploader
{
    internal partial class BussinessLogic
    {
        /// <summary>
        /// Deletes the first DeletingRow rows of every sheet, moves the rows below up and saves the
        /// workbook in place, so that the real header row is read as the column names.
        /// </summary>
        /// <param name="FullFile"></param>
        public static void fnDeleteExcelRows(string FullFile)
        {
            Console.WriteLine("Start- Deleting excel rows of " + FullFile + ".......");
            Logger.WriteToFile("Start- Deleting excel rows of " + FullFile + ".......");

            int DeletingRow = Convert.ToInt32(ConfigurationManager.AppSettings["DeletingRow"]);
            IWorkbook workbook = WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(FullFile)));

            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                ISheet sheet = workbook.GetSheetAt(i);
                int LastRow = sheet.LastRowNum;
                for (int r = 0; r < DeletingRow; r++)
                {
                    fnRemoveRow(sheet, r);
                }
                if (LastRow >= DeletingRow)
                {
                    sheet.ShiftRows(DeletingRow, LastRow, -DeletingRow);
                }
                // In .xls workbooks the shift leaves the rows it vacated behind, empty.
                for (int r = Math.Max(LastRow - DeletingRow + 1, DeletingRow); r <= LastRow; r++)
                {
                    fnRemoveRow(sheet, r);
                }
            }

            using (FileStream fs = new FileStream(FullFile, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }

            Console.WriteLine("End- Deleting excel rows of " + FullFile + ".......");
            Logger.WriteToFile("End- Deleting excel rows of " + FullFile + ".......");
        }

        private static void fnRemoveRow(ISheet sheet, int RowIndex)
        {
            IRow row = sheet.GetRow(RowIndex);
            if (row != null)
            {
                sheet.RemoveRow(row);
            }
        }
    }
}
