using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace BulkUploader.Tests;

// One run of the program as users start it: the SQL Server stand-in on a free port, then the program,
// with its settings pointed at that port and at an input folder of the run's own.
sealed class UploadRun : IDisposable
{
    static readonly string Configuration =
#if DEBUG
        "Debug";
#else
        "Release";
#endif
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public readonly string Work = Directory.CreateTempSubdirectory("bulkuploader").FullName;
    public readonly string Year = DateTime.Now.Year.ToString();
    public string Output = "";
    readonly int port;
    readonly Process server;

    public UploadRun()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = Start(Path.Combine(Root, "stubs", "SqlServer", "bin", Configuration, "net10.0", "SqlServer.dll"), port.ToString(), Path.Combine(Root, "sql", "BulkUploader.sql"));
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening")) { }
        server.StandardOutput.ReadToEndAsync();
    }

    // The country folder as the program names it: <FileFolderPath><year>\<folder>.
    public string Folder(string name) => Path.Combine(Work, "input", Year + "\\" + name);

    public static void Workbook(string path, params (string Sheet, string[][] Rows)[] sheets)
    {
        IWorkbook workbook = path.EndsWith(".xlsx") ? new XSSFWorkbook() : new HSSFWorkbook();
        foreach (var (name, rows) in sheets)
        {
            ISheet sheet = workbook.CreateSheet(name);
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                    row.CreateCell(c).SetCellValue(rows[r][c]);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using FileStream stream = File.Create(path);
        workbook.Write(stream);
    }

    // Copies the built program, without the logs of earlier starts, beside the input folder, sets
    // DeletingRow, the merge procedure and the port, and runs it to its "Press any key" prompt, where
    // Console.ReadKey ends it, since its input is redirected.
    public void Program(int deletingRow, string masterTablesProcedureName = "USP_BU_DataMaster_Insert")
    {
        string app = Path.Combine(Work, "app");
        string built = Path.Combine(Root, "src", "bin", Configuration, "net10.0");
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories).Where(f => !Path.GetRelativePath(built, f).StartsWith("log\\")))
        {
            string target = Path.Combine(app, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        string configPath = Path.Combine(app, "BulkUploader.dll.config");
        XDocument config = XDocument.Load(configPath);
        config.Descendants("add").Single(e => (string)e.Attribute("key") == "DeletingRow").SetAttributeValue("value", deletingRow);
        config.Descendants("add").Single(e => (string)e.Attribute("key") == "MasterTablesProcedureName").SetAttributeValue("value", masterTablesProcedureName);
        XElement conn = config.Descendants("add").Single(e => (string)e.Attribute("name") == "Conn");
        conn.SetAttributeValue("connectionString", ((string)conn.Attribute("connectionString")).Replace("1433", port.ToString()));
        config.Save(configPath);

        using Process program = Start(Path.Combine(app, "BulkUploader.dll"));
        Output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(120000));
        Assert.Contains("Press any key", Output);
    }

    public DataTable Select(string table)
    {
        using SqlConnection connection = new SqlConnection("Data Source=localhost," + port + ";Initial Catalog=BulkUploader;User ID=test;Password=test;Encrypt=False;Pooling=False");
        DataTable result = new DataTable();
        new SqlDataAdapter("select * from [" + table + "]", connection).Fill(result);
        return result;
    }

    // The files under the year folder's Processed or UnProcessed, each as <timestamp>/<name>.
    public string[] Archived(string folder) =>
        Directory.GetFiles(Path.Combine(Work, "input"), "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Path.Combine(Work, "input"), f))
            .Where(f => f.StartsWith(Year + "\\" + folder + "\\")).ToArray();

    Process Start(params string[] arguments) => Process.Start(new ProcessStartInfo("dotnet", arguments)
    {
        WorkingDirectory = Work,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    });

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "sql", "BulkUploader.sql")) ? dir : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)));

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Work, true);
    }
}
