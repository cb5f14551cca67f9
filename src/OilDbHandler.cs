/*
 * Wraps one ODBC connection and uses it to read query results, run commands and keep one
 * export-result row per transaction in a table. A caller sets ConnectionString, directly or
 * through SetConString, before the first OpenConnection, because the connection object is built
 * once from it and then reused. SaveExportResultToDatabase drives the main path: open, make sure
 * the table exists, look up the transaction, insert or update through positional parameters, then
 * close. GetQueryResultToTable and SaveExportResultToDatabase report errors through Message or the
 * log instead of throwing, while the lower-level command methods let exceptions propagate.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace ManagedCSharp
{
    public class OilDbHandler
    {
        /// <summary>
        /// Created lazily by OpenConnection and shared by every command method below, which all
        /// assume it is already open.
        /// </summary>
        OdbcConnection con;
        /// <summary>
        /// Set only by GetQueryResultToTable: cleared at the start of each call, then given the
        /// exception text if the query fails.
        /// </summary>
        public string Message;
        /// <summary>
        /// Zero after a failed query, so a failure and an empty result both read as zero here.
        /// </summary>
        public int RowsFound;
        public string ConnectionString = "";

        public void SetConString()
        {
            // Must run before the first OpenConnection; a later change does not reach a connection
            // object that already exists.
            ConnectionString = @"DSN=OrilinkWinDB;Uid=;Pwd=";
        }
        public void OpenConnection()
        {
            // ConnectionString is read only here, when the connection object is first created.
            if (con == null)
            {
                con = new OdbcConnection(ConnectionString);
            }
            // Calling this while already open does nothing, so callers can open without checking
            // state first.
            if (con.State == System.Data.ConnectionState.Open)
            {
                return;
            }
            con.Open();
        }
        public void CloseConnection()
        {
            if (con != null)
            {
                if (con.State != System.Data.ConnectionState.Closed)
                {
                    con.Close();
                }
            }

        }
        public System.Data.DataTable GetQueryResultToTable(string query)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            try
            {
                Message = "";
                RowsFound = 0;
                // The adapter is given ConnectionString rather than con, so Fill uses its own
                // connection and does not depend on OpenConnection.
                OdbcDataAdapter adapter = new OdbcDataAdapter(query, ConnectionString);
                DataSet dataSet = new DataSet();
                OpenConnection();
                adapter.Fill(dataSet);
                // Only the first result set is kept; a statement that yields none throws here and
                // ends in the catch, which returns an empty table.
                table = dataSet.Tables[0];
                CloseConnection();
                RowsFound = table.Rows.Count;
            }
            catch (Exception ex)
            {
                CloseConnection();
                Message = ex.Message;
            }
            return table;
        }
        /// <summary>
        /// Runs on the shared connection as it is, so OpenConnection must come first, and any
        /// exception reaches the caller.
        /// </summary>
        public int RunNonQueryCommand(string str)
        {
            OdbcCommand command = new OdbcCommand(str, con);
            return command.ExecuteNonQuery();
        }
        public string GetValueFromReader(string sql)
        {
            using (OdbcCommand command = new OdbcCommand(sql, con))
            using (OdbcDataReader reader = command.ExecuteReader())
            {
                // The body returns at once, so only the first column of the first row is read;
                // with no rows the method returns "N/A".
                while (reader.Read())
                {
                    return reader[0].ToString();
                }
            }
            return "N/A";
        }

        private int RunNonQueryCommand(string str, params string[] values)
        {
            OdbcCommand command = CreateCommand(str, values);
            return command.ExecuteNonQuery();
        }
        private string GetValueFromReader(string sql, params string[] values)
        {
            using (OdbcCommand command = CreateCommand(sql, values))
            using (OdbcDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    return reader[0].ToString();
                }
            }
            return "N/A";
        }
        /// <summary>
        /// ODBC binds parameters by position to the ? markers, so the p0, p1 names do not matter
        /// and values must follow marker order; the update passes ResultStatus, ResultMessage,
        /// TransactionId to match its three markers.
        /// </summary>
        private OdbcCommand CreateCommand(string sql, string[] values)
        {
            OdbcCommand command = new OdbcCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
            {
                string value = values[i] ?? "";
                // A value over 255 characters binds as NText, anything shorter as NVarChar; a null
                // value is bound as an empty string.
                OdbcParameter parameter = command.Parameters.Add("@p" + i.ToString(), value.Length > 255 ? OdbcType.NText : OdbcType.NVarChar);
                parameter.Value = value;
            }
            return command;
        }

        public void SaveExportResultToDatabase(string TransactionId, string ResultStatus, string ResultMessage, int Success)
        {
            string funcResultMsg = "";
            string tableName = "DmsExport";
            try
            {
                OpenConnection();
                // Control characters are stripped before saving; a null status or message throws
                // here and is handled by the catch below.
                ResultStatus = CleanString(ResultStatus);
                ResultMessage = CleanString(ResultMessage);
                if (!TableExists(con, tableName))
                {
                    CreateTable(con, tableName);
                    funcResultMsg = "OK! Table " + tableName + " created.";
                }
                else
                {
                    funcResultMsg = "OK! Table " + tableName + " already exists.";
                }

                string sql1, sql2;
                sql1 = "select top 1 id from " + tableName + " where TransactionId=?";
                // "N/A" from the lookup means no row exists yet for this TransactionId.
                if (GetValueFromReader(sql1, TransactionId) == "N/A")
                {
                    // The timestamp, in # date delimiters, and the Success integer are written
                    // into the SQL text; only the three strings go as parameters.
                    sql2 = "insert into " + tableName + " (TransactionId, ResultStatus, ResultMessage, LastExportDate, [Success]) values (?, ?, ?, #"
                    + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "#, "
                    + Success.ToString() + ")";
                    RunNonQueryCommand(sql2, TransactionId, ResultStatus, ResultMessage);
                    funcResultMsg += " new row inserted to table " + tableName;
                }
                else
                {
                    sql2 = "update " + tableName + " set "
                    + "ResultStatus=?, "
                    + "ResultMessage=?, "
                    + "LastExportDate=#" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "#, "
                    + "[Success]=" + Success.ToString() + " "
                    + "where TransactionId=? and [Success]<>1";
                    RunNonQueryCommand(sql2, ResultStatus, ResultMessage, TransactionId);
                    funcResultMsg += " row updated in table " + tableName;
                }

                CloseConnection();
                OCPLog.Main("TransactionId:[" + TransactionId + "] Success=" + Success.ToString() + " saved to " + tableName, "Debug");
            }
            catch (Exception ex)
            {
                // Every failure in this method ends here: the connection is closed, the message is
                // logged and nothing is rethrown.
                CloseConnection();
                OCPLog.Main("SaveExportResultToDB Error: " + ex.Message, "Error");
            }

        }

        static bool TableExists(OdbcConnection connection, string tableName)
        {
            // The condition 1 = 0 returns no rows, so the statement only tests whether the table
            // name resolves.
            string sql = $"select * from {tableName} where 1 = 0";

            bool blnResult = false;
            try
            {
                new OdbcCommand(sql, connection).ExecuteNonQuery();
                blnResult = true;
            }
            catch (OdbcException)
            {
            }
            return blnResult;
        }

        static void CreateTable(OdbcConnection connection, string tableName)
        {
            // The column types AUTOINCREMENT, TEXT(n) and LONGTEXT follow Access SQL DDL;
            // TransactionId and ResultStatus are limited to 50 characters.
            string createTableSql = $@"
            CREATE TABLE {tableName} (
                ID AUTOINCREMENT PRIMARY KEY,
                TransactionId TEXT(50),
                ResultStatus TEXT(50),
                ResultMessage LONGTEXT,
                LastExportDate DATETIME,
                [Success] SMALLINT
            )";

            using (OdbcCommand command = new OdbcCommand(createTableSql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
        static string CleanString(string input)
        {
            // Removes ASCII 0x00 to 0x1F and 0x7F, including tab, CR and LF; for example
            // "OK\r\nDone" becomes "OKDone".
            return System.Text.RegularExpressions.Regex.Replace(input, @"[\x00-\x1F\x7F]", "");
        }
    }

}
