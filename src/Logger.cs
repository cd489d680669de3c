using System;
using System.IO;

namespace BulkUploader
{
    static class Logger
    {
        public static void WriteToFile(string text)
        {
            string logFile = "";
            try
            {
                string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log\\");
                // Log files older than this many days are deleted.
                int Days_To_Clean_Log_Count = 25;

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // One log file per day, named by day-month-year.
                logFile = Path.Combine(folderPath, "ExcelLog_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

                using (StreamWriter writer = new StreamWriter(logFile, true))
                {
                    // The text is used as a format string with the timestamp as {0}; braces in a
                    // message, such as those in some exception text, throw a FormatException.
                    writer.WriteLine(String.Format(text, DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")));
                    writer.Close();
                }

                // Deletes only days 25 through 31 ago, so logs are pruned only if something is
                // logged within that week-long window after they age out.
                for (int i = 0; i < 7; i++)
                {
                    var dtDelete = DateTime.Now;
                    dtDelete = dtDelete.AddDays(-(Days_To_Clean_Log_Count + i));
                    var logFileToDelete = Path.Combine(folderPath, "ExcelLog_" + dtDelete.ToString("dd-MM-yyyy") + ".txt");
                    if (File.Exists(logFileToDelete))
                    {
                        string fileName = Path.GetFileName(logFileToDelete);
                        File.Delete(logFileToDelete);
                    }
                }
            }
            catch (Exception ex)
            {
                text = "Exception in WriteToFile :" + ex.GetType().ToString();
                // If the failure came before logFile was set, this writer throws from the catch
                // block.
                using (StreamWriter writer = new StreamWriter(logFile, true))
                {
                    writer.WriteLine(String.Format(text, DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")));
                    writer.Close();
                }
            }
        }
    }
}
