using System.Data;
using System.Data.SqlClient;

namespace BulkUploader.Tests;

public class UploadTests
{
    [Fact]
    public void UploadRunStagesMergesDropsArchivesAndLogs()
    {
        using UploadRun run = new UploadRun();
        UploadRun.Workbook(Path.Combine(run.Folder("IN"), "Sales.xlsx"),
            ("Q1", new[] { new[] { "Item", "Qty" }, new[] { "apple", "3" }, new[] { "pear", "5" }, new[] { "plum", "7" } }));

        run.Program(0);

        string table = "BU_TEMP_" + run.Year + "_IN_Sales_Q1";
        DataRow uploaded = Assert.Single(run.Select("BU_Uploader").Rows.Cast<DataRow>());
        Assert.Equal(table, uploaded["TableName"]);
        Assert.Equal(new[] { "{\"Item\":\"apple\",\"Qty\":\"3\"}", "{\"Item\":\"pear\",\"Qty\":\"5\"}", "{\"Item\":\"plum\",\"Qty\":\"7\"}" },
            run.Select("BU_DataMaster").Rows.Cast<DataRow>().Where(r => (string)r["TableName"] == table).Select(r => (string)r["RowData"]));
        Assert.Contains("Invalid object name", Assert.Throws<SqlException>(() => run.Select(table)).Message);
        Assert.Matches(@"^\d{4}\\Processed\\[\d_-]+/Sales\.xlsx$", Assert.Single(run.Archived("Processed")));
        string log = File.ReadAllText(Path.Combine(run.Work, "app", "log\\", "ExcelLog_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt"));
        Assert.Contains("[" + table + "] Done at..", log);
        Assert.Contains("End- Droping Temp Table", log);
    }
}
