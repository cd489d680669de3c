/*
 * Loads Excel workbooks into SQL Server staging tables and then merges them through a configured
 * stored procedure. Main first creates the processed and unprocessed archive folders.
 * PrepareExcelsToInsert then walks each configured input folder under the year folder, and
 * BulkInsertExcelToDB copies every worksheet into its own table. The static lists filled while
 * staging drive Main's later passes, so staging must finish before any merge starts. A workbook
 * that fails to stage or merge is moved to the unprocessed folder and the rest go to the processed
 * one; most errors are logged without stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BulkUploader
{
    internal partial class BussinessLogic
    {
        /// <summary>
        /// Every staging table the run created; Main merges, then drops each of them.
        /// </summary>
        public static List<string> TempTables = new List<string>();
        /// <summary>
        /// Passed as the host name to the merge procedure and recorded as InsertedBy in each upload
        /// log row.
        /// </summary>
        public static string HostName = Environment.MachineName;
        /// <summary>
        /// Sent as the comments value of each upload log row; the code here leaves it as
        /// string.Empty.
        /// </summary>
        public static string ProcessingComments = string.Empty;
        /// <summary>
        /// Current year as text. It names the year folder, forms part of each staging table name
        /// and is logged as the session id.
        /// </summary>
        public static string ProcessingYear = Convert.ToString(DateTime.Now.Year);
        public static string FileFolderPath = ConfigurationManager.AppSettings["FileFolderPath"].ToString();
        /// <summary>
        /// Year folder that holds the input folders and both archive folders. The year is appended
        /// with no separator, so a root R\ gives R\&lt;year&gt; while a root R gives R&lt;year&gt;.
        /// </summary>
        private static string ExcelFileFolderPath = FileFolderPath + ProcessingYear;
        /// <summary>
        /// When this is false, Main skips merging, dropping and archiving; the code here leaves it
        /// true.
        /// </summary>
        public static bool IsNeedToInsertEntityMasterAccountDetailsToDB = true;
        /// <summary>
        /// Archive destinations, built by CreateDirectory from database configuration: processed
        /// for workbooks that merged, unprocessed for those that failed while staging or merging.
        /// </summary>
        private static string FullExcelFileProcessedFolderPath = string.Empty;
        private static string FullExcelFileUnProcessedFolderPath = string.Empty;
        /// <summary>
        /// Set per file inside the loop; it names the file that the error moves archive.
        /// </summary>
        private static string fileFullPath = string.Empty;
        /// <summary>
        /// Every workbook whose sheets were all staged; one whose merge fails is taken out, and Main
        /// moves the rest to the Processed folder.
        /// </summary>
        private static List<string> StagedFiles = new List<string>();
        /// <summary>
        /// The workbook each staging table came from; a failed merge archives it as unprocessed.
        /// </summary>
        private static Dictionary<string, string> TempTableFiles = new Dictionary<string, string>();

        /// <summary>
        /// Runs the stages in order and then waits for a key. An exception thrown out of
        /// CreateDirectory, or by a file move inside a catch or in the archive loop, lands in the
        /// catch below and skips every remaining step.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Processing window start for the current Excel" + ProcessingYear);
                Logger.WriteToFile("Processing window start for the current Excel" + ProcessingYear);

                //Create Directory
                CreateDirectory();

                //call Prepare data
                PrepareExcelsToInsert();

                //Insert data to database
                if (IsNeedToInsertEntityMasterAccountDetailsToDB)
                {
                    // Order matters: merge from the staging tables first, then drop them, then
                    // archive the files; dropping earlier would leave the procedure nothing to
                    // read.
                    foreach (string TempTable in TempTables)
                    {
                        // Tables are merged one at a time. A failed merge is handled inside the
                        // call, so later tables still run.
                        InsertEntityMasterAccountDetailsToDB(HostName, TempTable);
                    }

                    //Drop Table.
                    foreach (string TempTable in TempTables)
                    {
                        // A table whose merge failed is still dropped here.
                        DropTempTablesBlukInsert(TempTable);
                    }

                    //Move file to Processed folder
                    foreach (string StagedFile in StagedFiles)
                    {
                        // A workbook that was taken out of StagedFiles after a failed merge is not
                        // in this list. A move that throws goes to the catch below and leaves the
                        // later files where they are.
                        MoveFile(FullExcelFileProcessedFolderPath, StagedFile);
                    }
                    Console.WriteLine("Files have been created successfully  at.." + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }
            Console.WriteLine("..................................................................... ");
            Console.WriteLine("Press any key to exit the processing window ........... ");
            // Blocks until a key is pressed, so the console window stays open whether or not the
            // run failed.
            Console.ReadKey();
        }

        /// <summary>
        /// Reads the folder list from the FolderName configuration entry and stages each folder's
        /// workbooks. Any exception that reaches this catch, including a failed configuration
        /// lookup, ends the whole folder loop, so later folders are not read that run and Main
        /// finds fewer or no tables to merge.
        /// </summary>
        public static void PrepareExcelsToInsert()
        {
            try
            {
                Console.WriteLine("Start- Preparing  source excels to insert into database.......");
                Logger.WriteToFile("Start- Preparing source excels to insert into database........");

                //Variables
                string FullExcelFileFolderPath = string.Empty;
                string CountryName = string.Empty;
                string[] arrFolder;

                CountryName = DataAccess.GetBU_Configuration("FolderName");
                // Commas and spaces both separate names and empty entries are dropped, so "A,
                // B,,C" yields A, B and C; a folder name therefore cannot contain a space.
                arrFolder = CountryName.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string FolderName in arrFolder)
                {
                    // Logged as each sheet's year; like ProcessingYear, it is the current year.
                    int year = DateTime.Now.Year;
                    bool binitialization = true;
                    // The input folder for this name sits under the year folder, e.g. <year
                    // folder>\A for the name A.
                    FullExcelFileFolderPath = ExcelFileFolderPath + "\\" + FolderName;

                    #region Check Process I/P file directories are available
                    //Blank \ Query files folder Directory 
                    if (!System.IO.Directory.Exists(FullExcelFileFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(FullExcelFileFolderPath);
                        Console.WriteLine(" Full Excel File Folder path was not exist, create path:  :" + FullExcelFileFolderPath + " at." + DateTime.Now.ToString());
                        Logger.WriteToFile(" Full Excel File Folder path was not exist, create path:  :" + FullExcelFileFolderPath + " at." + DateTime.Now.ToString());
                        // A folder that had to be created is empty, so it is skipped this run
                        // rather than read.
                        binitialization = false;
                        Console.WriteLine("kindly place the source files in respective path and start processing again..............................");
                        Logger.WriteToFile("kindly place the source files in respective path and start processing again..............................");
                    }
                    #endregion

                    #region Move I/P Folder files to Processing targeted folders
                    if (binitialization)
                    {
                        // Per-file errors are handled inside this call; only a failure in its
                        // outer catch escapes to the catch below.
                        BulkInsertExcelToDB(ProcessingYear, year, FolderName, FullExcelFileFolderPath);
                    }
                    #endregion

                }


            }
            catch (Exception ex)
            {
                Logger.WriteToFile("Exception at MainInsert :" + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }

            Console.WriteLine("End- Preparing source excels to insert into database.......");
            Logger.WriteToFile("End- Preparing source excels to insert into database.......");
        }

        /// <summary>
        /// Insert excels to Sql tables for further processing
        /// </summary>
        /// <param name="ProcessingYear"></param>
        /// <param name="FileYear"></param>
        /// <param name="FolderName"></param>
        /// <param name="ExcelFileFolderPath"></param>
        public static void BulkInsertExcelToDB(string ProcessingYear, int FileYear, string FolderName, string ExcelFileFolderPath)
        {
            // One SQL connection serves every sheet of every file in this folder. Each file is
            // handled in its own try, so one bad workbook does not stop the others.
            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = ConfigurationManager.ConnectionStrings["Conn"].ToString();

                DirectoryInfo source = new DirectoryInfo(ExcelFileFolderPath);
                // Only files directly in the folder are listed, and every one of them is tried,
                // not just Excel files.
                FileInfo[] files = source.GetFiles();

                if (files.Length > 0)
                {
                    //Iterating through all excel in a particular folder
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            String ExcelName = "";

                            fileFullPath = Path.Combine(ExcelFileFolderPath, file.Name);

                            //Creating connectionstring as per the excel extension
                            string conStr = string.Empty;

                            string extension = Path.GetExtension(fileFullPath).ToLower();

                            // The extension picks the OLE DB connection string. Any other
                            // extension leaves conStr empty and ExcelName blank.
                            switch (extension)
                            {

                                case ".xls": //Excel 97-03
                                    conStr = ConfigurationManager.ConnectionStrings["Excel03ConString"]
                                             .ConnectionString;
                                    // Strips the extension to give the workbook part of the table
                                    // name. Replace removes every occurrence regardless of case,
                                    // so "a.xls.XLS" becomes "a".
                                    ExcelName = file.Name.Replace(".xls", "", StringComparison.OrdinalIgnoreCase);
                                    break;

                                case ".xlsx": //Excel 07
                                    conStr = ConfigurationManager.ConnectionStrings["Excel07ConString"]
                                              .ConnectionString;
                                    ExcelName = file.Name.Replace(".xlsx", "", StringComparison.OrdinalIgnoreCase);
                                    break;


                            }

                            #region Reading the file

                            // Puts the full file path into the configured string's {0} slot; a
                            // string without a slot is used unchanged.
                            conStr = String.Format(conStr, fileFullPath);

                            // Disposed when the file is done or fails, which releases the workbook.
                            using OleDbConnection connExcel = new OleDbConnection(conStr);

                            // Row deletion runs on every file when the DeletingRow setting is a positive
                            // integer.
                            if (Convert.ToInt32(ConfigurationManager.AppSettings["DeletingRow"]) > 0)
                            {
                                //Delete the excel Rows
                                fnDeleteExcelRows(fileFullPath);
                            }

                            // Opened only after the optional row deletion, so the sheets are read
                            // after it has run.
                            connExcel.Open();

                            // Lists the workbook's tables; only names that contain $ are read
                            // below.
                            DataTable dt = connExcel.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                            String sheetName = "";
                            foreach (DataRow dr in dt.Rows)
                            {
                                String tableName = string.Empty;
                                //Sheetname from excel as Table name in sql
                                if (dr["TABLE_NAME"].ToString().Contains("$"))
                                {
                                    sheetName = dr["TABLE_NAME"].ToString();
                                    // Reads the whole sheet into dt1, whose columns become the
                                    // staging table's columns.
                                    OleDbCommand cmdExcel = new OleDbCommand("select  * from [" + sheetName + "]", connExcel);

                                    OleDbDataAdapter oda = new OleDbDataAdapter(cmdExcel);

                                    DataTable dt1 = new DataTable();

                                    oda.Fill(dt1);

                                    // Removes every $, so a sheet listed as Sheet1$ is named
                                    // Sheet1 in the table name and in the upload log.
                                    sheetName = sheetName.Replace("$", "");

                                    //Crreate Table Schema in sql based of Excel Sheet Column names.
                                    if (!(sheetName.Contains("FilterDatabase")))
                                    {
                                        // Entries containing FilterDatabase were read above but
                                        // get no table. Example: year Y, folder A, workbook
                                        // Sales.xlsx and sheet Sheet1$ give
                                        // BU_TEMP_Y_A_Sales_Sheet1; a table of that name from an
                                        // earlier run is dropped and recreated below.
                                        tableName = "BU_TEMP_" + ProcessingYear + "_" + FolderName + "_" + ExcelName + "_" + sheetName;

                                        //Set Temp table to global variable, which is use later 
                                        TempTables.Add(tableName);
                                        // The name is recorded before any SQL runs. A sheet that
                                        // then fails still has its table listed for the merge and
                                        // drop passes, while its file goes to the unprocessed
                                        // folder through the catch and never reaches StagedFiles.
                                        TempTableFiles[tableName] = fileFullPath;

                                        // Doubling ] keeps the name a single bracketed identifier;
                                        // the OBJECT_ID literal below also doubles single quotes.
                                        string quotedTableName = tableName.Replace("]", "]]");

                                        string sb = "";

                                        // One batch drops the table if it exists as a user table,
                                        // then creates it with one NVarchar(max) column per sheet
                                        // column, so every cell is staged as text.
                                        sb += "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = ";
                                        sb += "OBJECT_ID(N'[dbo].[" + quotedTableName.Replace("'", "''") + "]') AND type in (N'U'))";
                                        sb += "Drop Table [dbo].[" + quotedTableName + "]";
                                        sb += "Create table [" + quotedTableName + "]";
                                        sb += "(";
                                        for (int i = 0; i < dt1.Columns.Count; i++)
                                        {
                                            if (i != dt1.Columns.Count - 1)
                                            {
                                                sb += "[" + dt1.Columns[i].ColumnName.Replace("]", "]]") + "] NVarchar(max),";
                                            }
                                            else
                                            {
                                                sb += "[" + dt1.Columns[i].ColumnName.Replace("]", "]]") + "] NVarchar(max)";
                                            }
                                        }
                                        sb += ")";

                                        // The same connection object is opened and closed for each
                                        // sheet; after an exception between Open and Close the file's
                                        // catch closes it.
                                        conn.Open();
                                        SqlCommand CMD = new SqlCommand(sb, conn);
                                        // The drop-and-create batch runs first, so the bulk copy
                                        // writes into a fresh, empty table.
                                        CMD.ExecuteNonQuery();

                                        //Binding and changing the Table name
                                        SqlBulkCopy bulkInsert = new SqlBulkCopy(conn);
                                        bulkInsert.DestinationTableName = "[" + quotedTableName + "]";
                                        // Copies all rows. With no column mappings, SqlBulkCopy
                                        // matches columns by position, which lines up because the
                                        // table was built from dt1's columns in the same order.
                                        bulkInsert.WriteToServer(dt1);

                                        // Closed before the upload log insert, which opens its own
                                        // connection. That insert logs and swallows its own
                                        // errors, so they do not fail the sheet.
                                        conn.Close();

                                        //Insert Entry to BU_Uploader table
                                        DataAccess.InsertBU_Uploader(ExcelName + "_" + sheetName, sheetName, tableName, FileYear, FolderName, ProcessingYear, "0",
                                                                0, ProcessingComments, HostName);

                                        Console.WriteLine("[" + tableName + "] Done at.." + DateTime.Now.ToString());
                                        Logger.WriteToFile("[" + tableName + "] Done at.." + DateTime.Now.ToString());

                                    }



                                }





                                #endregion
                            }

                            // Reached only when every sheet staged without an exception; the merge
                            // pass then decides which archive folder the file goes to.
                            StagedFiles.Add(fileFullPath);
                        }
                        catch (Exception ex)
                        {
                            // Moves the failing file to the unprocessed archive; the folder's later
                            // files are still read.
                            conn.Close();
                            // The OleDb connection was disposed when the try block was left, so
                            // the workbook can be moved. A move that throws escapes to the outer
                            // catch.
                            MoveFile(FullExcelFileUnProcessedFolderPath, fileFullPath);
                            Logger.WriteToFile("Error At: " + ex.ToString());
                            Console.WriteLine("Error at.." + ex.ToString());
                        }
                    }

                }

                else
                {
                    // An empty folder only produces this message; nothing is staged or moved.
                    Console.WriteLine(" Input File was not exist, create path:  :" + ExcelFileFolderPath + " at." + DateTime.Now.ToString());
                    Logger.WriteToFile(" Input File was not exist, create path:  :" + ExcelFileFolderPath + " at." + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                // Reached when the folder can't be listed or a failing file can't be moved; the
                // current file goes to the unprocessed archive and later files are not read.
                MoveFile(FullExcelFileUnProcessedFolderPath, fileFullPath);
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }

        }

        /// <summary>
        /// Merges one staging table through DataAccess.InsertBU_DataMaster, which rethrows failures
        /// so that this catch can archive the source workbook.
        /// </summary>
        public static void InsertEntityMasterAccountDetailsToDB(string HostName, string TempTable)
        {
            try
            {
                Console.WriteLine("Start- Inserting Temp Table into Main Table.......");
                Logger.WriteToFile("Start- Inserting Temp Table into Main Table........");

                DataAccess.InsertBU_DataMaster(HostName, TempTable);
                Console.WriteLine("End- Inserting Temp Table into Main Table.......");
                Logger.WriteToFile("End- Inserting Temp Table into Main Table........");
            }
            catch (Exception ex)
            {
                // The table's workbook goes to the unprocessed archive instead of the processed one.
                fileFullPath = TempTableFiles[TempTable];
                // Remove returns true only the first time. A workbook with several failing sheets
                // is therefore moved once, and a file already archived during staging, which was
                // never added, is not moved again.
                if (StagedFiles.Remove(fileFullPath))
                {
                    MoveFile(FullExcelFileUnProcessedFolderPath, fileFullPath);
                }
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }
        }

        /// <summary>
        /// Builds both archive paths from configuration entries and creates the folders. It must
        /// run before any MoveFile call, because both paths are empty until then.
        /// </summary>
        public static void CreateDirectory()
        {
            try
            {
                Console.WriteLine("Start- Creating directory.......");
                Logger.WriteToFile("Start- Creating directory.......");
                string PrcoessedFilePath = DataAccess.GetBU_Configuration("PrcoessedFilePath");
                string UnPrcoessedFilePath = DataAccess.GetBU_Configuration("UnPrcoessedFilePath");
                // Example: a configured entry P gives <year folder>\P, a folder beside the input
                // folders.
                FullExcelFileProcessedFolderPath = ExcelFileFolderPath + "\\" + PrcoessedFilePath;
                FullExcelFileUnProcessedFolderPath = ExcelFileFolderPath + "\\" + UnPrcoessedFilePath;

                //create
                fnCreateDirectory(FullExcelFileProcessedFolderPath);
                fnCreateDirectory(FullExcelFileUnProcessedFolderPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error at.." + ex.ToString());
                Logger.WriteToFile("Error At: " + ex.ToString());
                // Without the archive folders nothing may be staged, so the run stops here.
                throw;
            }

            Console.WriteLine("End- Creating directory.......");
            Logger.WriteToFile("End- Creating directory.......");
        }

        /// <summary>
        /// Drops one staging table. DropICTempTableBulkInsert logs and swallows its own errors, so
        /// a failed drop does not reach this catch.
        /// </summary>
        public static void DropTempTablesBlukInsert(string TempTable)
        {
            try
            {
                Console.WriteLine("Start- Droping Temp Table.......");
                Logger.WriteToFile("Start- Droping Temp Table........");
                DataAccess.DropICTempTableBulkInsert(TempTable);
                Console.WriteLine("End- Droping Temp Table.......");
                Logger.WriteToFile("End- Droping Temp Table........");
            }
            catch (Exception ex)
            {
                MoveFile(FullExcelFileUnProcessedFolderPath, fileFullPath);
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }
        }

        /// <summary>
        /// Creates the folder and any missing parents only when it is absent; a relative path
        /// resolves against the current directory. Failures are rethrown to CreateDirectory.
        /// </summary>
        private static void fnCreateDirectory(String strDestinationPath)
        {
            try
            {
                DirectoryInfo sourceInfo = new DirectoryInfo(strDestinationPath);
                if (!(System.IO.Directory.Exists(sourceInfo.FullName)))
                {
                    System.IO.Directory.CreateDirectory(sourceInfo.FullName);
                    Console.WriteLine(" Directory " + strDestinationPath + "has been created successfully at." + DateTime.Now.ToString());
                    Logger.WriteToFile(" Directory" + strDestinationPath + "has been created successfully at." + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moves a file into a subfolder of strDestinationPath named for the current second and
        /// creates that subfolder if needed, so files moved within the same second share one
        /// subfolder. Failures are rethrown to the caller.
        /// </summary>
        private static void MoveFile(String strDestinationPath, String FullFile)
        {
            try
            {
                var fileInfo = new FileInfo(FullFile);
                DirectoryInfo destinationInfo = new DirectoryInfo(strDestinationPath);

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string destinationpathWithtimestamp = destinationInfo.FullName + "\\" + timestamp;
                if (!Directory.Exists(destinationpathWithtimestamp))
                {
                    Directory.CreateDirectory(destinationpathWithtimestamp);
                }
                if (fileInfo != null)
                {
                    // The file is moved, replacing one of the same name there.
                    fileInfo.MoveTo(Path.Combine(destinationpathWithtimestamp, fileInfo.Name), true);
                }
                // Logged only after the move has succeeded.
                Console.WriteLine(" File has been moved to path " + strDestinationPath);
                Logger.WriteToFile("  File has been moved to path" + strDestinationPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
