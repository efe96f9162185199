// Stand-in for SQL Server and System.Data.SqlClient, which can't run here: only the members that the project calls.
// "Data Source" names a SQLite file that holds the database: its schemas (sys.schemas), its tables (named
// "schema.table") and its stored procedures (INFORMATION_SCHEMA.ROUTINES, the CREATE PROCEDURE text as written).
// T-SQL runs statement by statement on SQLite, with the spellings that SQLite lacks mapped.
namespace System.Data.SqlClient
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Common;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// A connection to the database file that <c>Data Source</c> names.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        public SqlConnection(string connectionString)
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only Data Source is read, and every other keyword such as Initial Catalog or login
            // settings is ignored, unlike SqlClient, which uses them to pick the server, database
            // and login.
            this.Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)settings["Data Source"], Pooling = false }.ToString());
        }

        internal SqliteConnection Sqlite { get; }

        /// <summary>
        /// Opens the database, making its file and catalog where the file's folder exists.
        /// </summary>
        public void Open()
        {
            this.Sqlite.Open();
            using (SqliteCommand command = this.Command("CREATE TABLE IF NOT EXISTS sys.schemas (name TEXT PRIMARY KEY); CREATE TABLE IF NOT EXISTS INFORMATION_SCHEMA.ROUTINES (ROUTINE_SCHEMA TEXT, ROUTINE_NAME TEXT, ROUTINE_DEFINITION TEXT, PRIMARY KEY (ROUTINE_SCHEMA, ROUTINE_NAME))", new Dictionary<string, object>()))
            {
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            this.Sqlite.Dispose();
        }

        /// <summary>
        /// Makes a SQLite command of a T-SQL statement, with the variables bound.
        /// </summary>
        internal SqliteCommand Command(string sql, Dictionary<string, object> variables)
        {
            sql = Regex.Replace(sql, @"\[?\b([A-Za-z_]\w*)\]?\.\[?([A-Za-z_]\w*)\b\]?", "\"$1.$2\"");
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", RegexOptions.IgnoreCase);

            SqliteCommand command = this.Sqlite.CreateCommand();
            command.CommandText = sql;
            foreach (KeyValuePair<string, object> variable in variables)
            {
                command.Parameters.AddWithValue(variable.Key, variable.Value);
            }

            return command;
        }

        /// <summary>
        /// Fails as SQL Server does where an object is created in a schema that the database does not hold.
        /// </summary>
        internal void RequireSchema(string schema)
        {
            using (SqliteCommand command = this.Command("SELECT COUNT(*) FROM sys.schemas WHERE name = @name", new Dictionary<string, object> { ["@name"] = schema }))
            {
                if ((long)command.ExecuteScalar() == 0)
                {
                    throw new InvalidOperationException(string.Format("The specified schema name \"{0}\" either does not exist or you do not have permission to use it.", schema));
                }
            }
        }
    }

    /// <summary>
    /// A T-SQL text command, or a call of a stored procedure by <c>schema.name</c>.
    /// </summary>
    public class SqlCommand : IDisposable
    {
        internal static readonly Regex Procedure = new Regex(@"^\s*CREATE\s+PROCEDURE\s+\[?(\w+)\]?\.\[?(\w+)\]?(.*?)^AS\b(.*)\z", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Multiline);

        public SqlCommand(string commandText, SqlConnection connection)
        {
            this.CommandText = commandText;
            this.Connection = connection;
        }

        public string CommandText { get; set; }

        public SqlConnection Connection { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>
        /// Runs the command. Rows affected are not counted, as with SET NOCOUNT ON.
        /// </summary>
        public int ExecuteNonQuery()
        {
            this.ExecuteReader().Dispose();
            return -1;
        }

        /// <summary>
        /// Runs the command and gives the first result set that it selects.
        /// </summary>
        public SqlDataReader ExecuteReader()
        {
            // Only Input parameters are bound, and a null Value is bound as DBNull; unlike
            // SqlClient, output and @RETURN_VALUE parameters are never filled in after the call,
            // and a stored procedure parameter left null is not reported as not supplied.
            Dictionary<string, object> variables = this.Parameters.Where(p => p.Direction == ParameterDirection.Input).ToDictionary(p => p.ParameterName, p => p.Value ?? DBNull.Value);
            string sql = this.CommandText;
            Match match;
            if (this.CommandType == CommandType.StoredProcedure)
            {
                sql = Procedure.Match(this.FindDefinition()).Groups[4].Value;
            }
            else if ((match = Procedure.Match(sql)).Success)
            {
                this.Connection.RequireSchema(match.Groups[1].Value);
                if (Regex.IsMatch(match.Groups[3].Value, @"\((?!\s*(?:[1-9]\d*|max)\s*\))|,\s*\z", RegexOptions.IgnoreCase))
                {
                    throw new InvalidOperationException(string.Format("Incorrect syntax in the parameter list of procedure '{0}': a length is a positive number or max, and no comma ends the list.", match.Groups[2].Value));
                }

                variables = new Dictionary<string, object> { ["@schema"] = match.Groups[1].Value, ["@name"] = match.Groups[2].Value, ["@definition"] = sql };
                sql = "INSERT INTO INFORMATION_SCHEMA.ROUTINES (ROUTINE_SCHEMA, ROUTINE_NAME, ROUTINE_DEFINITION) VALUES (@schema, @name, @definition)";
            }
            else if ((match = Regex.Match(sql, @"^\s*if\s+exists\s*\((.*)\)\s*BEGIN\b(.*)\bEND\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                using (SqliteCommand condition = this.Connection.Command("SELECT EXISTS(" + match.Groups[1].Value + ")", variables))
                {
                    sql = (long)condition.ExecuteScalar() == 1 ? match.Groups[2].Value : string.Empty;
                }
            }

            return this.Run(sql, variables);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Gives the CREATE PROCEDURE text of the procedure that the command calls.
        /// </summary>
        internal string FindDefinition()
        {
            string[] name = this.CommandText.Replace("[", string.Empty).Replace("]", string.Empty).Split('.');
            using (SqliteCommand command = this.Connection.Command("SELECT ROUTINE_DEFINITION FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_NAME = @name", new Dictionary<string, object> { ["@schema"] = name[0], ["@name"] = name[name.Length - 1] }))
            {
                return command.ExecuteScalar() as string ?? throw new InvalidOperationException(string.Format("The stored procedure '{0}' doesn't exist.", this.CommandText));
            }
        }

        private SqlDataReader Run(string sql, Dictionary<string, object> variables)
        {
            SqlDataReader result = new SqlDataReader();
            string[] statements = Regex.Split(sql, @"^(?=\s*(?:DECLARE|INSERT|SELECT|UPDATE|DELETE|DROP|CREATE)\b)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (string statement in statements.Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                Match match;
                if ((match = Regex.Match(statement, @"^DECLARE\s+(@\w+)", RegexOptions.IgnoreCase)).Success)
                {
                    variables[match.Groups[1].Value] = DBNull.Value;
                }
                else if ((match = Regex.Match(statement, @"^SELECT\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    using (SqliteCommand command = this.Connection.Command("SELECT " + match.Groups[2].Value, variables))
                    {
                        variables[match.Groups[1].Value] = command.ExecuteScalar() ?? DBNull.Value;
                    }
                }
                else
                {
                    string sqlite = statement;
                    if ((match = Regex.Match(statement, @"^CREATE\s+SCHEMA\s+\[?(\w+)\]?", RegexOptions.IgnoreCase)).Success)
                    {
                        sqlite = string.Format("INSERT INTO sys.schemas (name) VALUES ('{0}')", match.Groups[1].Value);
                    }
                    else if ((match = Regex.Match(statement, @"^DROP\s+PROCEDURE\s+\[?(\w+)\]?\.\[?(\w+)\]?", RegexOptions.IgnoreCase)).Success)
                    {
                        sqlite = string.Format("DELETE FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = '{0}' AND ROUTINE_NAME = '{1}'", match.Groups[1].Value, match.Groups[2].Value);
                    }
                    else if ((match = Regex.Match(statement, @"^CREATE\s+TABLE\s+\[?(\w+)\]?\.", RegexOptions.IgnoreCase)).Success)
                    {
                        this.Connection.RequireSchema(match.Groups[1].Value);
                    }

                    using (SqliteCommand command = this.Connection.Command(sqlite, variables))
                    {
                        if (sqlite.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) && result.FieldCount == 0)
                        {
                            result.Load(command);
                        }
                        else
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Fills a stored procedure call's parameters from the procedure's declared list.
    /// </summary>
    public static class SqlCommandBuilder
    {
        public static void DeriveParameters(SqlCommand command)
        {
            string declarations = SqlCommand.Procedure.Match(command.FindDefinition()).Groups[3].Value;
            command.Parameters.Clear();
            command.Parameters.Add(new SqlParameter { ParameterName = "@RETURN_VALUE", DbType = DbType.Int32, Direction = ParameterDirection.ReturnValue });
            foreach (Match declaration in Regex.Matches(declarations, @"(@\w+)\s+(\w+)"))
            {
                // Every declared parameter is added as Input with no size, even one marked OUTPUT,
                // and any type but bit, int and varchar becomes DbType.Object, unlike SqlClient,
                // which reads each parameter's direction, size and exact type from the server.
                DbType type = declaration.Groups[2].Value.ToLowerInvariant() switch
                {
                    "bit" => DbType.Boolean,
                    "int" => DbType.Int32,
                    "varchar" => DbType.AnsiString,
                    _ => DbType.Object,
                };
                command.Parameters.Add(new SqlParameter { ParameterName = declaration.Groups[1].Value, DbType = type });
            }
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }

        public object Value { get; set; }

        public DbType DbType { get; set; }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public class SqlParameterCollection : Collection<SqlParameter>
    {
        public SqlParameter this[string parameterName]
        {
            get
            {
                return this.FirstOrDefault(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new IndexOutOfRangeException(string.Format("An SqlParameter with ParameterName '{0}' is not contained by this SqlParameterCollection.", parameterName));
            }
        }

        public bool Contains(string parameterName)
        {
            return this.Any(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The rows of a result set, each value as the CLR type of its column's SQL type.
    /// </summary>
    public class SqlDataReader : IDisposable
    {
        private readonly List<string> names = new List<string>();

        private readonly List<object[]> rows = new List<object[]>();

        private int position = -1;

        public int FieldCount
        {
            get { return this.names.Count; }
        }

        public bool Read()
        {
            return ++this.position < this.rows.Count;
        }

        public string GetName(int i)
        {
            return this.names[i];
        }

        public object GetValue(int i)
        {
            // Before the first Read or after the last one, this fails with the list's
            // ArgumentOutOfRangeException, unlike SqlClient, which throws
            // InvalidOperationException when no row is current.
            return this.rows[this.position][i];
        }

        public bool IsDBNull(int i)
        {
            return this.GetValue(i) is DBNull;
        }

        public void Dispose()
        {
        }

        internal void Load(SqliteCommand command)
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    this.names.Add(reader.GetName(i));
                }

                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        string type = reader.GetDataTypeName(i).ToLowerInvariant();
                        object value = reader.GetValue(i);
                        // Only bit, int and char-type columns are converted, and a column of any
                        // other declared type keeps the value SQLite gives, such as long or
                        // double, unlike SqlClient, which maps each SQL type to its own CLR type,
                        // for example datetime to DateTime.
                        row[i] = value is DBNull ? value
                            : type == "bit" ? Convert.ToBoolean(value)
                            : type == "int" || type == "integer" ? Convert.ToInt32(value)
                            : type.Contains("char") ? Convert.ToString(value)
                            : value;
                    }

                    this.rows.Add(row);
                }
            }
        }
    }
}
