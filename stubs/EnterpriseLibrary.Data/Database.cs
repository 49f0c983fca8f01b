// Stand-in for Enterprise Library's Data block (Microsoft.Practices.EnterpriseLibrary.Data), which
// no package registry serves. It has only the members that ADSyn calls and hands each of them on to
// MySqlConnector, for the MariaDB database that App.config names.
using System.Configuration;
using System.Data;
using System.Data.Common;

using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// The database named by defaultDatabase in the dataConfiguration section.
        /// </summary>
        public static Database CreateDatabase()
        {
            var settings = (Configuration.DatabaseSettings)ConfigurationManager.GetSection("dataConfiguration");
            return new Database(ConfigurationManager.ConnectionStrings[settings.DefaultDatabase].ConnectionString);
        }
    }

    /// <summary>
    /// Every call without a transaction opens a connection of its own, so a command can run while a
    /// reader is open.
    /// </summary>
    public class Database
    {
        readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return new MySqlCommand(storedProcedureName) { CommandType = CommandType.StoredProcedure };
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input, value, 0);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, ParameterDirection.Output, null, size);
        }

        static void AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction, object value, int size)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Value = value;
            parameter.Size = size;
            command.Parameters.Add(parameter);
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (MySqlConnection connection = Open())
            {
                command.Connection = connection;
                return command.ExecuteNonQuery();
            }
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            using (var command = new MySqlCommand(commandText) { CommandType = commandType })
                return ExecuteNonQuery(command);
        }

        /// <summary>
        /// A connection that is not open yet, for a transaction.
        /// </summary>
        public DbConnection CreateConnection()
        {
            return new MySqlConnection(connectionString);
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command.ExecuteNonQuery();
        }

        public int ExecuteNonQuery(DbTransaction transaction, CommandType commandType, string commandText)
        {
            using (var command = new MySqlCommand(commandText) { CommandType = commandType })
                return ExecuteNonQuery(command, transaction);
        }

        /// <summary>
        /// The values go to the procedure's parameters in the order the server declares them.
        /// </summary>
        public int ExecuteNonQuery(string storedProcedureName, params object[] parameterValues)
        {
            using (MySqlConnection connection = Open())
            using (var command = new MySqlCommand(storedProcedureName, connection) { CommandType = CommandType.StoredProcedure })
            {
                MySqlCommandBuilder.DeriveParameters(command);
                for (int i = 0; i < parameterValues.Length; i++)
                    command.Parameters[i].Value = parameterValues[i];
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The connection closes with the reader.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            command.Connection = Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        MySqlConnection Open()
        {
            var connection = new MySqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Configuration
{
    /// <summary>
    /// The dataConfiguration section of App.config.
    /// </summary>
    public class DatabaseSettings : ConfigurationSection
    {
        [ConfigurationProperty("defaultDatabase", IsRequired = true)]
        public string DefaultDatabase
        {
            get { return (string)this["defaultDatabase"]; }
        }
    }
}
