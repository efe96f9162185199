// Stand-in for SQL Server Management Objects (SMO): only the members that the project calls.
// A database's tables are read from the SQLite file that the connection opens (see SqlClient.cs); as in SMO, a
// column of max length has MaximumLength -1.
namespace Microsoft.SqlServer.Management.Common
{
    using System.Data.SqlClient;

    public class ServerConnection
    {
        public ServerConnection(SqlConnection sqlConnection)
        {
            this.SqlConnectionObject = sqlConnection;
        }

        public SqlConnection SqlConnectionObject { get; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;
    using Microsoft.SqlServer.Management.Common;

    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            this.ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; }
    }

    /// <summary>
    /// The database that the server's connection opens; the file is the database, whatever its name.
    /// </summary>
    public class Database
    {
        private readonly Server server;

        /// <summary>
        /// The name argument is dropped in this stub, unlike SMO, where it picks which database on
        /// the server the object stands for; here the file that the connection opens is read
        /// whatever name is given.
        /// </summary>
        public Database(Server server, string name)
        {
            this.server = server;
        }

        public Collection<Table> Tables { get; } = new Collection<Table>();

        /// <summary>
        /// Reads every table of the database's schemas, with its columns in order.
        /// </summary>
        public void Refresh()
        {
            SqlConnection connection = this.server.ConnectionContext.SqlConnectionObject;
            this.Tables.Clear();
            using (SqliteCommand tables = connection.Command("SELECT name FROM sqlite_master WHERE type = 'table' AND substr(name, 1, instr(name, '.') - 1) IN (SELECT name FROM sys.schemas)", new Dictionary<string, object>()))
            using (SqliteDataReader reader = tables.ExecuteReader())
            {
                while (reader.Read())
                {
                    string[] name = reader.GetString(0).Split('.');
                    Table table = new Table { Schema = name[0], Name = name[1] };
                    using (SqliteCommand columns = connection.Command("SELECT name, type, pk FROM pragma_table_info(@table)", new Dictionary<string, object> { ["@table"] = reader.GetString(0) }))
                    using (SqliteDataReader column = columns.ExecuteReader())
                    {
                        while (column.Read())
                        {
                            Match type = Regex.Match(column.GetString(1).ToLowerInvariant(), @"^(\w+)(?:\((-?\d+)\))?");
                            table.Columns.Add(new Column
                            {
                                Name = column.GetString(0),
                                InPrimaryKey = column.GetInt64(2) > 0,
                                DataType = new DataType
                                {
                                    Name = type.Groups[1].Value == "integer" ? "int" : type.Groups[1].Value,
                                    MaximumLength = type.Groups[2].Success ? int.Parse(type.Groups[2].Value) : 0,
                                },
                            });
                        }
                    }

                    this.Tables.Add(table);
                }
            }
        }
    }

    public class Table
    {
        public string Name { get; set; }

        public string Schema { get; set; }

        public ColumnCollection Columns { get; } = new ColumnCollection();
    }

    public class ColumnCollection : Collection<Column>
    {
    }

    public class Column
    {
        public string Name { get; set; }

        public bool InPrimaryKey { get; set; }

        /// <summary>
        /// Neither IsFullTextIndexed nor IsSparse is ever set in this stub, so both are always
        /// false, unlike SMO, where they report the column's settings in the database.
        /// </summary>
        public bool IsFullTextIndexed { get; set; }

        public bool IsSparse { get; set; }

        public DataType DataType { get; set; }
    }

    public class DataType
    {
        public string Name { get; set; }

        public int MaximumLength { get; set; }
    }
}
