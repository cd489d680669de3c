using System.Data;
using System.Data.SqlClient;

namespace BulkUploader.Tests;

public class UploadTests
{
    [Fact]
    public void UploadRunTrimsStagesMergesDropsArchivesAndLogsEverySheetOfEveryWorkbook()
    {
        using UploadRun run = new UploadRun();
        // The run uses DeletingRow 1, which drops each sheet's title row so that Item and Qty
        // become the column names; sheet Q1 of Sales.xlsx in IN is staged as
        // BU_TEMP_<year>_IN_Sales_Q1, without the extension.
        UploadRun.Workbook(Path.Combine(run.Folder("IN"), "Sales.xlsx"),
            ("Q1", new[] { new[] { "Sales Q1" }, new[] { "Item", "Qty" }, new[] { "apple", "3" }, new[] { "pear", "5" } }),
            ("Q2", new[] { new[] { "Sales Q2" }, new[] { "Item", "Qty" }, new[] { "plum", "7" } }));
        // An upper-case .XLS extension brings in the older HSSF format, and this workbook must
        // still be picked up, staged and archived.
        UploadRun.Workbook(Path.Combine(run.Folder("IN"), "Stock.XLS"),
            ("Stock", new[] { new[] { "Stock" }, new[] { "Sku", "Count" }, new[] { "S-1", "10" }, new[] { "S-2", "20" } }));
        // Braces in the file name must pass unchanged into the staged table name, the log line and
        // the archived file name.
        UploadRun.Workbook(Path.Combine(run.Folder("US"), "Orders{2026}.xlsx"),
            ("Open", new[] { new[] { "Open orders" }, new[] { "Order", "Customer" }, new[] { "A-1", "Acme" } }));

        run.Program(1);

        string prefix = "BU_TEMP_" + run.Year + "_";
        var expected = new Dictionary<string, string[]>
        {
            [prefix + "IN_Sales_Q1"] = new[] { "{\"Item\":\"apple\",\"Qty\":\"3\"}", "{\"Item\":\"pear\",\"Qty\":\"5\"}" },
            [prefix + "IN_Sales_Q2"] = new[] { "{\"Item\":\"plum\",\"Qty\":\"7\"}" },
            [prefix + "IN_Stock_Stock"] = new[] { "{\"Sku\":\"S-1\",\"Count\":\"10\"}", "{\"Sku\":\"S-2\",\"Count\":\"20\"}" },
            [prefix + "US_Orders{2026}_Open"] = new[] { "{\"Order\":\"A-1\",\"Customer\":\"Acme\"}" },
        };
        // Each staged table must be recorded once in BU_Uploader; sorting both sides makes the
        // check ignore insert order.
        Assert.Equal(expected.Keys.Order(), run.Select("BU_Uploader").Rows.Cast<DataRow>().Select(r => (string)r["TableName"]).Order());
        // RowData holds one JSON object per data row, keyed by the header cells in column order
        // with every value as text, e.g. apple and 3 under Item and Qty give
        // {"Item":"apple","Qty":"3"}.
        ILookup<string, string> master = run.Select("BU_DataMaster").Rows.Cast<DataRow>().ToLookup(r => (string)r["TableName"], r => (string)r["RowData"]);
        Assert.Equal(expected.Keys.Order(), master.Select(g => g.Key).Order());
        foreach (var (table, rows) in expected)
        {
            // Within each table the rows must keep the sheet's order.
            Assert.Equal(rows, master[table]);
            Assert.Contains("Invalid object name", Assert.Throws<SqlException>(() => run.Select(table)).Message);
        }
        Assert.Equal(new[] { "Orders{2026}.xlsx", "Sales.xlsx", "Stock.XLS" }, run.Archived("Processed").Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFiles(run.Folder("IN")).Concat(Directory.GetFiles(run.Folder("US"))));
        // The log lies under the copied program's log folder, one file per day named with the
        // dd-MM-yyyy date.
        string log = File.ReadAllText(Path.Combine(run.Work, "app", "log\\", "ExcelLog_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt"));
        Assert.Contains("[" + prefix + "US_Orders{2026}_Open] Done at..", log);
        Assert.Contains("End- Droping Temp Table", log);
    }

    [Fact]
    public void MissingEmptyOrUnreadableFolderOrUnwritableLogStopsNoOtherFolder()
    {
        // Each case gets its own UploadRun and DeletingRow 0, so the first row is the header, and
        // US always holds one good workbook that must be merged and archived as Processed whatever
        // is arranged for IN.
        var cases = new (string Name, Action<UploadRun> Arrange, string[] UnProcessed)[]
        {
            ("IN missing", run => { }, new string[0]),
            ("IN without files", run => Directory.CreateDirectory(run.Folder("IN")), new string[0]),
            ("IN holding a .txt file and a broken workbook", run =>
            {
                Directory.CreateDirectory(run.Folder("IN"));
                File.WriteAllText(Path.Combine(run.Folder("IN"), "notes.txt"), "no workbook");
                File.WriteAllText(Path.Combine(run.Folder("IN"), "Broken.xlsx"), "no workbook");
            }, new[] { "Broken.xlsx", "notes.txt" }),
            ("IN missing, and a file where the log folder goes", run =>
            {
                // A plain file takes the path of the log folder, so the log cannot be written
                // there, and the upload must still go on.
                Directory.CreateDirectory(Path.Combine(run.Work, "app"));
                File.WriteAllText(Path.Combine(run.Work, "app", "log\\"), "");
            }, new string[0]),
        };
        foreach (var (name, arrange, unprocessed) in cases)
        {
            using UploadRun run = new UploadRun();
            arrange(run);
            UploadRun.Workbook(Path.Combine(run.Folder("US"), "Orders.xlsx"), ("Open", new[] { new[] { "Order" }, new[] { "A-1" } }));

            run.Program(0);

            // IN must exist afterwards even where it was missing, and it must hold no files, so
            // anything unreadable in it has to end up in UnProcessed.
            Assert.True(Directory.Exists(run.Folder("IN")), name);
            Assert.Empty(Directory.GetFiles(run.Folder("IN")));
            Assert.Equal(new[] { "{\"Order\":\"A-1\"}" }, run.Select("BU_DataMaster").Rows.Cast<DataRow>().Select(r => (string)r["RowData"]));
            Assert.Equal(new[] { "Orders.xlsx" }, run.Archived("Processed").Select(Path.GetFileName));
            Assert.Equal(unprocessed, run.Archived("UnProcessed").Select(Path.GetFileName).Order());
        }
    }

    [Fact]
    public void FailedMergeArchivesEveryWorkbookAsUnProcessed()
    {
        using UploadRun run = new UploadRun();
        UploadRun.Workbook(Path.Combine(run.Folder("IN"), "Sales.xlsx"), ("Q1", new[] { new[] { "Item" }, new[] { "apple" } }));
        UploadRun.Workbook(Path.Combine(run.Folder("US"), "Orders.xlsx"), ("Open", new[] { new[] { "Order" }, new[] { "A-1" } }));

        run.Program(0, "USP_BU_DataMaster_Missing");

        Assert.Empty(run.Select("BU_DataMaster").Rows);
        Assert.Empty(run.Archived("Processed"));
        Assert.Equal(new[] { "Orders.xlsx", "Sales.xlsx" }, run.Archived("UnProcessed").Select(Path.GetFileName).Order());
    }
}
