/*
 * Adds a ToCSV extension to DataTable that writes the table to a comma-separated file. It makes
 * sure the folder and the file exist, grants the current Windows user full control on the path,
 * and then overwrites the file with a header line of column names followed by one line per row. It
 * returns true on success and false after logging any exception.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BulkUploader
{
    static class CSVUtility
    {
        public static Boolean ToCSV(this DataTable dtDataTable, string strFilePath)
        {
            try
            {
                // Create csv file if directory or csv file does not exist
                //*******************************************************************************************************************
                if (!Directory.Exists(Path.GetDirectoryName(strFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
                }

                // An empty file is created first so the access rule below has a path to attach to.
                if (!File.Exists(strFilePath))
                {
                    FileStream fs = new FileStream(strFilePath, FileMode.Create);
                    fs.Flush(true);
                    fs.Close();
                }


                // code to gramt access to folder
                DirectoryInfo dInfo = new DirectoryInfo(strFilePath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                //*******************************************************************************************************************

                using StreamWriter sw = new StreamWriter(strFilePath, false);

                //*******************************************************************************************************************              
                ////headers    
                for (int i = 0; i < dtDataTable.Columns.Count; i++)
                {
                    // Each column's DataColumn text is written, with commas between columns and
                    // none after the last.
                    sw.Write(dtDataTable.Columns[i]);
                    if(i < dtDataTable.Columns.Count - 1)
                    {
                        sw.Write(",");
                    }
                }
                sw.Write(sw.NewLine);

                foreach (DataRow dr in dtDataTable.Rows)
                {
                    for(int i = 0; i < dtDataTable.Columns.Count; i++)
                    {
                        // A DBNull cell writes nothing, which leaves an empty field between its
                        // commas.
                        if(!Convert.IsDBNull(dr[i]))
                        {
                            string value = dr[i].ToString();
                            // Only values that contain a comma are wrapped in double quotes, e.g.
                            // a,b becomes "a,b"; every other value is written as it is.
                            if(value.Contains(','))
                            {
                                value = String.Format("\"{0}\"", value);
                                sw.Write(value);
                            }
                            else
                            {
                                sw.Write(dr[i].ToString());
                            }
                        }
                        if (i < dtDataTable.Columns.Count - 1)
                        {
                            sw.Write(",");
                        }
                    }
                    sw.Write(sw.NewLine);
                }
                //*******************************************************************************************************************
                sw.Close();
            }
            catch (Exception ex)
            {
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
                // Callers get false instead of an exception, and a partly written file may be left
                // behind.
                return false;
            }

            return true;
        }
    }
}
