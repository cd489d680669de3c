/*
 * Appends a line to a daily log file in a log folder under the program's base directory. On every
 * call it also deletes log files that were last written more than 25 days ago.
 */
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
                int Days_To_Clean_Log_Count = 25;

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // There is one file per day, named by the dd-MM-yyyy date, so every call on that
                // day appends to the same file.
                logFile = Path.Combine(folderPath, "ExcelLog_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

                using (StreamWriter writer = new StreamWriter(logFile, true))
                {
                    writer.WriteLine(text);
                    writer.Close();
                }

                foreach (var logFileToDelete in Directory.GetFiles(folderPath, "ExcelLog_*.txt"))
                {
                    if (File.GetLastWriteTime(logFileToDelete) < DateTime.Now.AddDays(-Days_To_Clean_Log_Count))
                    {
                        File.Delete(logFileToDelete);
                    }
                }
            }
            catch (Exception ex)
            {
                // The fallback line keeps only the exception's type, not the text being logged.
                // When the failure came before logFile was set, this write fails as well.
                text = "Exception in WriteToFile :" + ex.GetType().ToString();
                try
                {
                    using (StreamWriter writer = new StreamWriter(logFile, true))
                    {
                        writer.WriteLine(text);
                        writer.Close();
                    }
                }
                catch (Exception)
                {
                    // The log can't be written at all; the caller goes on without it.
                    Console.WriteLine(text);
                }
            }
        }
    }
}
