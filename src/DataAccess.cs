/*
 * Wraps the stored procedures the uploader calls, each through a new SqlConnection opened for one
 * command and disposed by using. The connection string and the merge procedure name are read from
 * configuration when the class is first used. Lookups and merges rethrow after logging so callers
 * can react, while the upload log insert and the table drop only log their errors and return.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace BulkUploader
{
    static class DataAccess
    {
        static string conn = System.Configuration.ConfigurationManager.ConnectionStrings["Conn"].ToString();
        /// <summary>
        /// Name of the procedure that InsertBU_DataMaster runs, taken from the
        /// MasterTablesProcedureName setting.
        /// </summary>
        static string ProcedureName = System.Configuration.ConfigurationManager.AppSettings["MasterTablesProcedureName"].ToString();

        /// <summary>
        /// Returns the first column of the first row from USP_BU_Configuration_Get as text; a
        /// DBNull there becomes an empty string.
        /// </summary>
        public static string GetBU_Configuration(string ConfigurationName)
        {
            DataTable dt = new DataTable();
            try
            {
                using (SqlConnection con = new SqlConnection(conn))
                {

                    using (SqlCommand cmd = new SqlCommand("USP_BU_Configuration_Get", con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ConfigurationName", ConfigurationName);
                        if (cmd.Connection.State != ConnectionState.Closed)
                        {
                            cmd.Connection.Close();
                        }
                        con.Open();
                        using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                        {
                            sda.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
                throw;
            }
            // Throws when the lookup returned no rows.
            return dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// Records one staged sheet in the upload log. The parameters receive different values than
        /// their names suggest: Month gets the folder name and SessionId gets the processing year.
        /// </summary>
        public static void InsertBU_Uploader(string FileName, string SheetName, string TableName, int Year, string Month, string SessionId,
                                                string StatusId, int ExceptionCode, string ProcessingComments, string InsertedBy)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conn))
                {

                    using (SqlCommand cmd = new SqlCommand("USP_BU_Uploader_Insert", con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FileName", FileName);
                        cmd.Parameters.AddWithValue("@SheetName", SheetName);
                        cmd.Parameters.AddWithValue("@TableName", TableName);
                        cmd.Parameters.AddWithValue("@Year", Year);
                        cmd.Parameters.AddWithValue("@Month", Month);
                        cmd.Parameters.AddWithValue("@SessionId", SessionId);
                        cmd.Parameters.AddWithValue("@StatusId", StatusId);
                        cmd.Parameters.AddWithValue("@ExceptionCode", ExceptionCode);
                        cmd.Parameters.AddWithValue("@ProcessingComments", ProcessingComments);
                        cmd.Parameters.AddWithValue("@InsertedBy", InsertedBy);
                        con.Open();
                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed log row does not fail the sheet that was
                // staged.
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }
        }

        /// <summary>
        /// Runs the configured merge procedure for one staging table, passing the table name and
        /// the host name.
        /// </summary>
        public static void InsertBU_DataMaster(string InsertedBy, string TableName)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conn))
                {

                    using (SqlCommand cmd = new SqlCommand(ProcedureName, con))
                    {
                        string TableNametoInsert = TableName;

                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@TableName", TableName);
                        cmd.Parameters.AddWithValue("@HostName", InsertedBy);

                        Console.WriteLine("[" + TableNametoInsert + "] Processing at.." + DateTime.Now.ToString());

                        // Allows 240 seconds for the merge instead of the default 30.
                        cmd.CommandTimeout = 240;

                        if (cmd.Connection.State != ConnectionState.Closed)
                        {
                            cmd.Connection.Close();
                        }
                        con.Open();
                        cmd.ExecuteNonQuery();

                        Console.WriteLine("[" + TableNametoInsert + "]  Done at.." + DateTime.Now.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
                // The caller must not take the table as merged.
                throw;
            }
        }

        /// <summary>
        /// Runs USP_BU_DropTempTableBulkInsert for one table with the same 240-second timeout.
        /// </summary>
        public static void DropICTempTableBulkInsert(string TableName)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(conn))
                {

                    using (SqlCommand cmd = new SqlCommand("USP_BU_DropTempTableBulkInsert", con))
                    {
                        string TableNametoInsert = TableName;

                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@TableName", TableNametoInsert);
                        cmd.CommandTimeout = 240;
                        if (cmd.Connection.State != ConnectionState.Closed)
                        {
                            cmd.Connection.Close();
                        }
                        con.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors stop here; the caller sees a normal return and moves on to the next
                // table.
                Logger.WriteToFile("Error At: " + ex.ToString());
                Console.WriteLine("Error at.." + ex.ToString());
            }
        }




    }

}
