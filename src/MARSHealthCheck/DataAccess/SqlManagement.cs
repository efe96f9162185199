/*
 * Generates and installs a versioned set of CRUD stored procedures for one table by reading its
 * column metadata through SQL Server Management Objects and sending the built T-SQL over one open
 * connection. CreateStoredProcedures finds the table, works out its primary key and its filterable
 * columns, and passes them to one builder per procedure: Get{table}ById_v{n}, Get{table}_v{n},
 * Delete{table}_v{n}, Insert{table}_v{n} and Update{table}_v{n}. Each builder first drops any
 * procedure of the same name in the schema and then creates it, so running it again replaces
 * earlier output. These names match the ones SqlStoredProcedureDataAccess calls, which fills every
 * parameter from an object's properties.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace MARSHealthCheck.DataAccess
{
    /// <summary>
    /// Holds no state besides the connection string; each CreateStoredProcedures call opens and
    /// disposes its own connection.
    /// </summary>
    public class SqlManagement
    {
        /// <summary>
        /// Must be set before CreateStoredProcedures runs, because the one connection used for both
        /// the metadata reads and every generated statement is opened from it.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Parameter Variation for Script Based Data Access Stored Procs
        /// </summary>
        public void CreateStoredProcedures(string databaseName, string tableName, string schema)
        {
            // Defaults the suffix to 1, which gives names such as InsertItem_v1, the same version
            // SqlStoredProcedureDataAccess sets in its constructor.
            this.CreateStoredProcedures(databaseName, tableName, schema, 1);
        }

        /// <summary>
        /// version changes only the _v{n} suffix of each procedure name; the procedure bodies are
        /// built the same way for any version.
        /// </summary>
        public void CreateStoredProcedures(string databaseName, string tableName, string schema, short version)
        {
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                conn.Open();
                // Wrapping the connection that is already open lets SMO read the metadata over the
                // same connection that later runs the generated CREATE statements.
                ServerConnection serverConnection = new ServerConnection(conn);
                Server server = new Server(serverConnection);

                Database db = new Database(server, databaseName);
                db.Refresh();

                ColumnCollection cols = null;
                // Both name and schema must match, since the same table name can exist under
                // several schemas.
                foreach (Table t in db.Tables)
                {
                    if (t.Name == tableName && t.Schema == schema)
                    {
                        cols = t.Columns;
                    }
                }

                // The query is lazy, so Count and First below evaluate it again each time; only
                // the first primary key column is used, so a composite key yields procedures keyed
                // on its first column alone.
                var keys = from fld in cols.Cast<Column>()
                           where fld.InPrimaryKey
                           select fld;

                // These columns become the optional parameters of the list procedure; key,
                // full-text indexed, sparse and uniqueidentifier columns are left out.
                var filterableFields = cols.Cast<Column>().Where(fld => !fld.InPrimaryKey && !fld.IsFullTextIndexed && !fld.IsSparse && fld.DataType.Name != "uniqueidentifier");

                string keyFieldWhereClause = string.Empty;
                string keyFieldDeclaration = string.Empty;
                // Example: an int key ServerId gives the clause 'ServerId = @ServerId' and the
                // declaration '@ServerId int', and a varchar(20) key Code gives '@Code
                // varchar(20)'; with no key both strings stay empty, and that emptiness is tested
                // below.
                if (keys != null && keys.Count() > 0)
                {
                    keyFieldWhereClause = string.Format("{0} = @{0}", keys.First().Name);
                    if (keys.First().DataType.Name.Contains("char"))
                    {
                        keyFieldDeclaration = string.Format("@{0} {1}({2})", keys.First().Name, keys.First().DataType.Name, keys.First().DataType.MaximumLength);
                    }
                    else
                    {
                        keyFieldDeclaration = string.Format("@{0} {1}", keys.First().Name, keys.First().DataType.Name);
                    }
                    // The by-id read is created only for tables with a primary key, because its
                    // WHERE clause is built from that key.
                    this.CreateGetStoredProcedure(conn, schema, tableName, version, keys.First().Name, keyFieldDeclaration, keyFieldWhereClause, cols);
                }

                // The list procedure is created for every table, whether it has a key or not.
                this.CreateListStoredProcedure(conn, schema, tableName, version, cols, filterableFields.ToList<Column>());
                // Delete and insert are skipped for keyless tables; the insert builder also needs
                // the key name to read back the new row.
                if (!string.IsNullOrEmpty(keyFieldWhereClause))
                {
                    this.CreateDeleteProcedure(conn, schema, tableName, version, keyFieldDeclaration, keyFieldWhereClause);
                    this.CreateInsertStoredProcedure(conn, schema, tableName, version, keys.First().Name, cols);
                }

                // Update is always called; with an empty key clause it only drops an existing
                // procedure and creates none.
                this.CreateUpdateStoredProcedure(conn, schema, tableName, version, keyFieldDeclaration, keyFieldWhereClause, cols);
            }
        }

        /// <summary>
        /// Builds Delete{table}_v{n}, which takes the key parameter and removes the matching row.
        /// The drop and the create run as two commands because CREATE PROCEDURE must be the first
        /// statement in its batch.
        /// </summary>
        private void CreateDeleteProcedure(SqlConnection conn, string schema, string tableName, short version, string keyFieldDeclaration, string keyFieldWhereClause)
        {
            string proc = string.Format("Delete{0}_v{1}", tableName, version);
            StringBuilder statement = new StringBuilder();
            // The existence test filters INFORMATION_SCHEMA.ROUTINES on both schema and name, so a
            // procedure with the same name in another schema is left alone.
            statement.Append("if exists(select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES ");
            statement.Append(" WHERE ROUTINE_SCHEMA = '");
            statement.Append(schema);
            statement.Append("' AND ROUTINE_NAME = '");
            statement.Append(proc);
            statement.Append("')\r\nBEGIN\r\nDROP PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\nEND\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }

            statement = new StringBuilder();
            statement.Append("CREATE PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\n");
            // Example result: 'CREATE PROCEDURE [Config].DeleteItem_v1 @Id int AS DELETE
            // [Config].[Item] WHERE Id = @Id'.
            statement.Append(keyFieldDeclaration);
            statement.Append("\r\nAS\r\nDELETE [");
            statement.Append(schema);
            statement.Append("].[");
            statement.Append(tableName);
            statement.Append("]\r\nWHERE ");
            statement.Append(keyFieldWhereClause);
            statement.Append("\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds Get{table}ById_v{n}: it takes the key parameter and returns every column of the
        /// matching row, in the order the collection lists them.
        /// </summary>
        private void CreateGetStoredProcedure(SqlConnection conn, string schema, string tableName, short version, string keyFieldName, string keyFieldDeclaration, string keyFieldWhereClause, ColumnCollection fields)
        {
            string proc = string.Format("Get{0}ById_v{1}", tableName, version);
            StringBuilder statement = new StringBuilder();
            statement.Append("if exists(select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES ");
            statement.Append(" WHERE ROUTINE_SCHEMA = '");
            statement.Append(schema);
            statement.Append("' AND ROUTINE_NAME = '");
            statement.Append(proc);
            statement.Append("')\r\nBEGIN\r\nDROP PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\nEND\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }

            statement = new StringBuilder();
            statement.Append("CREATE PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\n");
            statement.Append(keyFieldDeclaration);
            statement.Append("\r\nAS\r\nSELECT ");

            // A separator goes before every column after the first, so the list has no trailing
            // comma, e.g. '[Id] , [Name] '.
            for (short i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                {
                    statement.Append(", ");
                }
                statement.Append("[");
                statement.Append(fields[i].Name);
                statement.Append("] ");
            }
            statement.Append("\r\nFROM [");
            statement.Append(schema);
            statement.Append("].[");
            statement.Append(tableName);
            statement.Append("]\r\nWHERE ");
            statement.Append(keyFieldWhereClause);
            statement.Append("\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds Insert{table}_v{n}: non-key columns become parameters, key columns become local
        /// variables, and after the insert the procedure sets the key from SCOPE_IDENTITY() and
        /// selects the new row, which SqlStoredProcedureDataAccess.Insert copies back onto the
        /// caller's object.
        /// </summary>
        private void CreateInsertStoredProcedure(SqlConnection conn, string schema, string tableName, short version, string keyFieldName, ColumnCollection fields)
        {
            string proc = string.Format("Insert{0}_v{1}", tableName, version);
            StringBuilder statement = new StringBuilder();
            statement.Append("if exists(select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES ");
            statement.Append(" WHERE ROUTINE_SCHEMA = '");
            statement.Append(schema);
            statement.Append("' AND ROUTINE_NAME = '");
            statement.Append(proc);
            statement.Append("')\r\nBEGIN\r\nDROP PROCEDURE ");
            statement.Append(schema);
            statement.Append(".");
            statement.Append(proc);
            statement.Append("\r\nEND\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }

            // With no columns no CREATE is sent, so only the drop takes effect.
            if (fields.Count > 0)
            {
                statement = new StringBuilder();
                statement.Append("CREATE PROCEDURE [");
                statement.Append(schema);
                statement.Append("].");
                statement.Append(proc);
                statement.Append("\r\n");

                // Key columns are gathered here as DECLARE statements placed after AS, because the
                // insert's caller does not supply the key.
                StringBuilder vars = new StringBuilder();
                for (short i = 0; i < fields.Count; i++)
                {
                    if (!fields[i].InPrimaryKey)
                    {
                        statement.Append("@");
                        statement.Append(fields[i].Name);
                        statement.Append(" ");
                        if (fields[i].DataType.Name.Contains("char"))
                        {
                            // A negative MaximumLength is written as 'max'; for example nvarchar
                            // with length -1 becomes nvarchar(max), and with 100 becomes
                            // nvarchar(100).
                            statement.Append(string.Format("{0}({1})", fields[i].DataType.Name, fields[i].DataType.MaximumLength < 0 ? "max" : (object)fields[i].DataType.MaximumLength));
                        }
                        else
                        {
                            statement.Append(fields[i].DataType.Name);
                        }
                        // A comma is added only if some later column is a non-key column, so no
                        // trailing comma is left even when key columns sit at the end of the
                        // collection.
                        if (fields.Cast<Column>().Skip(i + 1).Any(fld => !fld.InPrimaryKey))
                        {
                            statement.Append(", ");
                        }
                    }
                    else
                    {
                        // Example: an int key Id adds '\r\nDECLARE @Id int', which later receives
                        // SCOPE_IDENTITY().
                        vars.Append("\r\nDECLARE @");
                        vars.Append(fields[i].Name);
                        vars.Append(" "); 
                        if (fields[i].DataType.Name.Contains("char"))
                        {
                            vars.Append(string.Format("{0}({1})", fields[i].DataType.Name, fields[i].DataType.MaximumLength));
                        }
                        else
                        {
                            vars.Append(fields[i].DataType.Name);
                        }
                    }
                }

                statement.Append("\r\nAS");
                statement.Append(vars.ToString());
                statement.Append("\r\nINSERT INTO [");
                statement.Append(schema);
                statement.Append("].[");
                statement.Append(tableName);
                statement.Append("]");
                statement.Append(" (");
                // The column list and the values list use the same filter and the same order, so
                // position n in each refers to the same column.
                for (short i = 0; i < fields.Count; i++)
                {
                    if (!fields[i].InPrimaryKey)
                    {
                        statement.Append("[");
                        statement.Append(fields[i].Name);
                        statement.Append("]");
                        if (fields.Cast<Column>().Skip(i + 1).Any(fld => !fld.InPrimaryKey))
                        {
                            statement.Append(", ");
                        }
                    }
                }
                statement.Append(")\r\nvalues (");
                for (short i = 0; i < fields.Count; i++)
                {
                    if (!fields[i].InPrimaryKey)
                    {
                        statement.Append("@");
                        statement.Append(fields[i].Name);
                        if (fields.Cast<Column>().Skip(i + 1).Any(fld => !fld.InPrimaryKey))
                        {
                            statement.Append(", ");
                        }
                    }
                }

                // SCOPE_IDENTITY() returns the last identity value generated in the current scope,
                // which here is the INSERT just above; SELECT * then returns the whole row with
                // that key.
                statement.Append(") \r\nselect @");
                statement.Append(keyFieldName);
                statement.Append(" = SCOPE_IDENTITY()\r\n");
                statement.Append("SELECT * FROM [");
                statement.Append(schema);
                statement.Append("].[");
                statement.Append(tableName);
                statement.Append("]\r\nWHERE ");
                statement.Append(keyFieldName);
                statement.Append(" = @");
                statement.Append(keyFieldName);

                using (var cmd = new SqlCommand(statement.ToString(), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds Get{table}_v{n}, the list procedure: each filterable column becomes a parameter,
        /// and a NULL parameter turns its condition into a comparison of the column with itself.
        /// </summary>
        private void CreateListStoredProcedure(SqlConnection conn, string schema, string tableName, short version, ColumnCollection fields, List<Column> filterFields)
        {
            string whereClause = string.Empty, filterFieldDeclarations = string.Empty;
            if (filterFields != null && filterFields.Count > 0)
            {
                foreach (Column filterField in filterFields)
                {
                    if (!string.IsNullOrEmpty(whereClause))
                    {
                        whereClause += " AND ";
                    }

                    // Character and text columns wrap both sides in ISNULL(..., ''), so with a
                    // NULL parameter the test becomes ISNULL(Name,'') = ISNULL(Name,''), which is
                    // true for every row, including rows where Name is NULL.
                    if (filterField.DataType.Name.Contains("char") || filterField.DataType.Name.Contains("text"))
                    {
                        whereClause += string.Format("ISNULL({0}, '') = ISNULL(@{0}, ISNULL({0}, ''))", filterField.Name);
                    }
                    else
                    {
                        // Other types produce, for example, 'Qty = ISNULL(@Qty, Qty) ', which
                        // compares Qty with itself when @Qty is NULL.
                        whereClause += string.Format("{0} = ISNULL(@{0}, {0}) ", filterField.Name);
                    }

                    if (!string.IsNullOrEmpty(filterFieldDeclarations))
                    {
                        filterFieldDeclarations += ", ";
                    }

                    // Only char types get a length; text and ntext columns are declared by type
                    // name alone.
                    if (filterField.DataType.Name.Contains("char"))
                    {
                        filterFieldDeclarations += string.Format("@{0} {1}({2})", filterField.Name, filterField.DataType.Name, filterField.DataType.MaximumLength < 0 ? "max" : (object)filterField.DataType.MaximumLength);
                    }
                    else 
                    {
                        filterFieldDeclarations += string.Format("@{0} {1}", filterField.Name, filterField.DataType.Name);
                    }
                }
            }
            // This name differs from the by-id procedure only in lacking 'ById', and this
            // procedure takes no key parameter.
            string proc = string.Format("Get{0}_v{1}", tableName, version);
            StringBuilder statement = new StringBuilder();
            statement.Append("if exists(select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES ");
            statement.Append(" WHERE ROUTINE_SCHEMA = '");
            statement.Append(schema);
            statement.Append("' AND ROUTINE_NAME = '");
            statement.Append(proc);
            statement.Append("')\r\nBEGIN\r\nDROP PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\nEND\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }

            statement = new StringBuilder();
            statement.Append("CREATE PROCEDURE [");
            statement.Append(schema);
            statement.Append("].");
            statement.Append(proc);
            statement.Append("\r\n");
            // The declaration list is empty when no column is filterable, which gives a procedure
            // with no parameters and no WHERE clause.
            statement.Append(filterFieldDeclarations);
            statement.Append("\r\nAS\r\nSELECT ");

            for (short i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                {
                    statement.Append(", ");
                }
                statement.Append("[");
                statement.Append(fields[i].Name);
                statement.Append("] ");
                // After each key column a constant column named keyName carries that column's
                // name, e.g. "[Id] , 'Id' AS keyName, [Name] ".
                if (fields[i].InPrimaryKey)
                {
                    statement.Append(", '");
                    statement.Append(fields[i].Name);
                    statement.Append("' AS keyName");
                }
            }
            statement.Append("\r\nFROM [");
            statement.Append(schema);
            statement.Append("].[");
            statement.Append(tableName);
            statement.Append("] ");
            if (!string.IsNullOrEmpty(whereClause))
            {
                statement.Append("\r\nWHERE ");
                statement.Append(whereClause);
            }
            statement.Append("\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds Update{table}_v{n}: every column, key included, is a parameter; SET covers only
        /// the non-key columns, and the key parameter drives the WHERE clause.
        /// </summary>
        private void CreateUpdateStoredProcedure(SqlConnection conn, string schema, string tableName, short version, string keyFieldDeclaration, string keyFieldWhereClause, ColumnCollection fields)
        {
            string proc = string.Format("Update{0}_v{1}", tableName, version);
            StringBuilder statement = new StringBuilder();
            statement.Append("if exists(select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES ");
            statement.Append(" WHERE ROUTINE_SCHEMA = '");
            statement.Append(schema);
            statement.Append("' AND ROUTINE_NAME = '");
            statement.Append(proc);
            statement.Append("')\r\nBEGIN\r\nDROP PROCEDURE ");
            statement.Append(schema);
            statement.Append(".");
            statement.Append(proc);
            statement.Append("\r\nEND\r\n");

            using (var cmd = new SqlCommand(statement.ToString(), conn))
            {
                cmd.ExecuteNonQuery();
            }

            // The drop above always runs, but a keyless table or one with no columns gets no new
            // procedure.
            if (fields.Count > 0 && !string.IsNullOrEmpty(keyFieldWhereClause))
            {
                statement = new StringBuilder();
                statement.Append("CREATE PROCEDURE [");
                statement.Append(schema);
                statement.Append("].");
                statement.Append(proc);
                statement.Append("\r\n");

                // The key is declared as a parameter too, since keyFieldWhereClause refers to it;
                // because no column is skipped here, the comma test can go by position.
                for (short i = 0; i < fields.Count; i++)
                {
                    statement.Append("@");
                    statement.Append(fields[i].Name);
                    statement.Append(" ");
                    if (fields[i].DataType.Name.Contains("char"))
                    {
                        statement.Append(string.Format("{0}({1})", fields[i].DataType.Name, fields[i].DataType.MaximumLength < 0 ? "max" : (object)fields[i].DataType.MaximumLength));
                    }
                    else { statement.Append(fields[i].DataType.Name); }
                    if (i < fields.Count - 1)
                    {
                        statement.Append(", ");
                    }
                }

                statement.Append("\r\nAS\r\nupdate [");
                statement.Append(schema);
                statement.Append("].[");
                statement.Append(tableName);
                statement.Append("]\r\nSET ");
                for (short i = 0; i < fields.Count; i++)
                {
                    if (!fields[i].InPrimaryKey)
                    {
                        statement.Append("[");
                        statement.Append(fields[i].Name);
                        statement.Append("]=@");
                        statement.Append(fields[i].Name);
                        // Key columns are skipped in SET, so, as in the insert builder, a comma is
                        // added only when a later non-key column follows.
                        if (fields.Cast<Column>().Skip(i + 1).Any(fld => !fld.InPrimaryKey))
                        {
                            statement.Append(", ");
                        }
                    }
                }

                statement.Append("\r\nWHERE ");
                statement.Append(keyFieldWhereClause);
                statement.Append("\r\n");

                using (var cmd = new SqlCommand(statement.ToString(), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
