/*
 * Runs SQL Server stored procedures over one shared connection, taking parameters either as a flat
 * string of name/value pairs or as the XML of a DataSet whose changed rows are saved one call at a
 * time. Callers set SystemCode to the connection string and call ConnectionOpen before anything
 * else, because CreateCommand binds every command to that connection. SelectData and Execute turn
 * the string into NVarChar parameters, while SaveData picks an insert, update or delete procedure
 * per row by RowState. The Out variants hand changed values back through the ref string, and every
 * database call goes through Run, which rewraps SqlException as DataException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

namespace GARTAREX.Library
{
    public delegate void SetParametersEventHandler(SqlCommand command, SetParametersEventArgs e);

    public class SetParametersEventArgs : EventArgs
    {
    }

    /// <summary>
    /// 저장 프로시져 실행 (파라미터 형식 : @업체코드/^10001/^@일자/^20261211)
    /// </summary>
    public class DatabaseProcess : IDisposable
    {
        /// <summary>
        /// Pairs are split on the two characters "/^", so a name or value containing them shifts
        /// every later pair; ExecuteOut joins with the same token.
        /// </summary>
        private static readonly string[] Separator = new string[] { "/^" };

        private SqlConnection connection;

        /// <summary>
        /// 디비 연결 String
        /// </summary>
        public string SystemCode { get; set; }

        public int DBCommandTimeOut { get; set; } = 30;

        /// <summary>
        /// Raised only from Save, once per row, after the column parameters are added and before
        /// the call; the args carry nothing, so a handler works on the command alone.
        /// </summary>
        public event SetParametersEventHandler SetParameters;

        public void ConnectionOpen()
        {
            connection = new SqlConnection(SystemCode);
            // Open goes through Run, so a failed login or unreachable server arrives as
            // DataException.
            Run(() => { connection.Open(); return 0; });
        }

        public void ConnectionClose()
        {
            if (connection != null) connection.Close();
        }

        public void Dispose()
        {
            if (connection != null) connection.Dispose();
            connection = null;
        }

        public int SelectData(DataSet dataset, string tableName, string spName, string parameter)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(CreateCommand(spName, parameter, ParameterDirection.Input));
            // With an empty tableName, Fill names the tables itself ("Table", then "Table1" for a
            // second result set); otherwise the given name is used for the first. Returns the rows
            // added.
            return Run(() => tableName == "" ? adapter.Fill(dataset) : adapter.Fill(dataset, tableName));
        }

        public int Execute(string spName, string parameter)
        {
            SqlCommand command = CreateCommand(spName, parameter, ParameterDirection.Input);
            return Run(command.ExecuteNonQuery);
        }

        public int ExecuteOut(string spName, ref string parameter)
        {
            // Every parameter goes in as InputOutput, so the procedure may overwrite any of them.
            SqlCommand command = CreateCommand(spName, parameter, ParameterDirection.InputOutput);
            int result = Run(command.ExecuteNonQuery);

            List<string> items = new List<string>();
            foreach (SqlParameter p in command.Parameters)
            {
                items.Add(p.ParameterName);
                // Convert.ToString turns a DBNull output into "", so NULL and empty text come back
                // alike.
                items.Add(Convert.ToString(p.Value));
            }
            // Example: "@a/^1/^@b/^x" with @b set to "y" by the procedure comes back as
            // "@a/^1/^@b/^y"; an empty input comes back as "".
            parameter = string.Join(Separator[0], items);
            return result;
        }

        public int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
        {
            return Save(insertSP, deleteSP, updateSP, ReadDataSet(parameter), ParameterDirection.Input);
        }

        public int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
        {
            DataSet dataset = ReadDataSet(parameter);
            int result = Save(insertSP, deleteSP, updateSP, dataset, ParameterDirection.InputOutput);

            StringWriter writer = new StringWriter();
            // After Save has copied output values into the rows, the DataSet is written back in
            // the same XmlSerializer form that ReadDataSet reads.
            new XmlSerializer(typeof(DataSet)).Serialize(writer, dataset);
            parameter = writer.ToString();
            return result;
        }

        private static DataSet ReadDataSet(string parameter)
        {
            return (DataSet)new XmlSerializer(typeof(DataSet)).Deserialize(new StringReader(parameter));
        }

        /// <summary>
        /// 행 상태별로 insert / update / delete 프로시져를 실행합니다. (컬럼 = @컬럼이름)
        /// </summary>
        private int Save(string insertSP, string deleteSP, string updateSP, DataSet dataset, ParameterDirection direction)
        {
            int count = 0;
            foreach (DataTable table in dataset.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    // Added rows use insertSP, Modified rows updateSP and Deleted rows deleteSP;
                    // Unchanged and Detached rows get null and are skipped without being counted.
                    string spName = row.RowState == DataRowState.Added ? insertSP : row.RowState == DataRowState.Modified ? updateSP : row.RowState == DataRowState.Deleted ? deleteSP : null;
                    if (spName == null) continue;
                    // A deleted row has no Current version, so its values come from Original.
                    DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;

                    // The empty string adds no parameters; they come from the columns instead, so
                    // a column "Id" binds as "@Id" with its type taken from the value.
                    SqlCommand command = CreateCommand(spName, "", direction);
                    foreach (DataColumn column in table.Columns)
                    {
                        command.Parameters.Add(new SqlParameter("@" + column.ColumnName, row[column, version]) { Direction = direction, Size = 4000 });
                    }
                    if (SetParameters != null) SetParameters(command, new SetParametersEventArgs());

                    // A failing row throws DataException and ends the loop; rows before it have
                    // already been sent.
                    Run(command.ExecuteNonQuery);
                    count++;

                    // Deleted rows are not written back, since a deleted row's values can't be
                    // set.
                    if (direction == ParameterDirection.InputOutput && row.RowState != DataRowState.Deleted)
                    {
                        foreach (DataColumn column in table.Columns)
                        {
                            row[column] = command.Parameters["@" + column.ColumnName].Value;
                        }
                    }
                }
            }
            return count;
        }

        private SqlCommand CreateCommand(string spName, string parameter, ParameterDirection direction)
        {
            SqlCommand command = new SqlCommand(spName, connection);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = DBCommandTimeOut;

            string[] items = parameter.Split(Separator, StringSplitOptions.None);
            // Example: "@a/^1/^@b/^2" gives @a="1" and @b="2"; "@a/^1/^@b" gives only @a; "" gives
            // none, because Split returns one empty item and the parameter != "" check stops the
            // loop.
            for (int i = 0; parameter != "" && i + 1 < items.Length; i += 2)
            {
                command.Parameters.Add(new SqlParameter(items[i], SqlDbType.NVarChar, 4000) { Value = items[i + 1], Direction = direction });
            }
            return command;
        }

        /// <summary>
        /// SqlException 은 InnerException 으로 전달합니다.
        /// </summary>
        private static int Run(Func<int> work)
        {
            try
            {
                return work();
            }
            catch (SqlException ex)
            {
                // The message is kept and the SqlException stays as InnerException, so its Number
                // is still reachable; any other exception passes through unchanged.
                throw new DataException(ex.Message, ex);
            }
        }
    }
}
