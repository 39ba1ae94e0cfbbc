/*
 * Each call opens its own connection from the stored connection string, builds a command from the
 * given text, command type and parameters, and then either runs it for a row count or fills a
 * DataSet with every result set. The connection and command are disposed before the call returns.
 * The parameterless constructor leaves the string empty, so ConnectionString must be set before
 * the first call.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace BlogWiki.Poc.Common
{
    /// <summary>
    /// Runs commands against the BlogWiki database over System.Data.SqlClient.
    /// </summary>
    public class SqlDbAgent
    {
        private string _ConnectionString = string.Empty;

        public SqlDbAgent()
        {
        }

        /// <summary>
        /// Takes the connection string of that name from the configuration.
        /// </summary>
        public SqlDbAgent(string connectionName)
        {
            // An unknown name makes the indexer return null, so this line then throws
            // NullReferenceException.
            _ConnectionString = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
        }

        public string ConnectionString
        {
            get { return _ConnectionString; }
            set { _ConnectionString = value; }
        }

        public int ExecuteQuery(string commandText, List<SqlParameter> parameters, CommandType commandType)
        {
            using (SqlConnection connection = new SqlConnection(_ConnectionString))
            using (SqlCommand command = CreateCommand(connection, commandText, parameters, commandType))
            {
                connection.Open();
                // Returns the number of rows affected; a plain SELECT gives -1.
                return command.ExecuteNonQuery();
            }
        }

        public DataSet GetDataSet(string commandText, List<SqlParameter> parameters, CommandType commandType)
        {
            DataSet dataSet = new DataSet();
            using (SqlConnection connection = new SqlConnection(_ConnectionString))
            using (SqlCommand command = CreateCommand(connection, commandText, parameters, commandType))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                // Fill opens the closed connection itself and closes it again afterwards, so no
                // Open is needed here.
                adapter.Fill(dataSet);
            }
            return dataSet;
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string commandText, List<SqlParameter> parameters, CommandType commandType)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            // A null list gives a command with no parameters. A SqlParameter already held by
            // another command's collection can't be added again, so each call needs new parameter
            // objects.
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                    command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
