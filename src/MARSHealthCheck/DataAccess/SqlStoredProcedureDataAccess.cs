/*
 * Generic data access that runs the stored procedures SqlManagement generates, mapping objects of
 * T to procedure parameters and result columns by name. The constructor fixes schema Config,
 * version 1 and the table name from T's type name, so T must be named like its table. Each call
 * opens its own connection, builds a name such as Config.GetItemById_v1, and asks the server for
 * that procedure's parameters. Properties whose names equal parameter names supply the input
 * values, and result columns are copied onto properties with the same names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MarsFramework.Cryptography;

namespace MARSHealthCheck.DataAccess
{
    /// <summary>
    /// T needs a public parameterless constructor because Get and List create a new instance for
    /// each row they read.
    /// </summary>
    public class SqlStoredProcedureDataAccess<T> : IDataAccess<T> where T: class, new()
    {
        private string ConnectionString
        {
            get;
            set;
        }

        private string TableName
        {
            get;
            set;
        }

        private string SchemaName
        {
            get;
            set;
        }

        private short VersionNumber
        {
            get;
            set;
        }

        public SqlStoredProcedureDataAccess()
        {
            this.VersionNumber = 1;
            // The configured connection string is stored Base64-encoded and encrypted, and it is
            // decoded and decrypted once here; a missing configuration entry fails here with a
            // null reference.
            this.ConnectionString = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString));
            this.SchemaName = "Config";
            // Example: T = ServerStatus targets procedures named like
            // Config.InsertServerStatus_v1.
            this.TableName = typeof(T).Name;
        }

        public void Delete(long id)
        {
            string procedureName = string.Format("{0}.Delete{1}_v{2}", this.SchemaName, this.TableName, this.VersionNumber);
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // DeriveParameters fetches the procedure's parameter list from the server,
                    // including a @RETURN_VALUE entry whose direction is ReturnValue, so the
                    // command carries exactly the parameters the procedure declares.
                    SqlCommandBuilder.DeriveParameters(cmd);

                    // The generated delete procedure has a single input, the key, so the first
                    // input parameter receives the id; a procedure with no inputs would make First
                    // throw.
                    cmd.Parameters.Cast<SqlParameter>().First(p => p.Direction == ParameterDirection.Input).Value = id;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public T Get(long id)
        {
            // Stays null when no row matches the id.
            T returnObj = null;

            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                string procedureName = string.Format("{0}.Get{1}ById_v{2}", this.SchemaName, this.TableName, this.VersionNumber);
                conn.Open();
                using (var cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlCommandBuilder.DeriveParameters(cmd);

                    cmd.Parameters.Cast<SqlParameter>().First(p => p.Direction == ParameterDirection.Input).Value = id;
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read; the by-id procedure filters on the primary
                        // key, so at most one row comes back.
                        if (reader.Read())
                        {
                            returnObj = new T();
                            Type t = typeof(T);

                            for (short i = 0; i < reader.FieldCount; i++)
                            {
                                // GetProperty matches the column name to a public property
                                // case-sensitively; columns without such a property, and NULL
                                // values, are skipped, so those properties keep their defaults.
                                System.Reflection.PropertyInfo prop = t.GetProperty(reader.GetName(i));
                                if (!reader.IsDBNull(i) && prop != null)
                                {
                                    // No conversion is done, so the column's CLR type must fit the
                                    // property type, e.g. an int column into an int property.
                                    prop.SetValue(returnObj, reader.GetValue(i), null);
                                }
                            }
                        }
                    }
                }
            }

            return returnObj;
        }

        public T Insert(T newItem)
        {
            // returnObj is the caller's own instance, so the values read back below are written
            // onto newItem itself.
            T returnObj = newItem;
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                string procedureName = string.Format("{0}.Insert{1}_v{2}", this.SchemaName, this.TableName, this.VersionNumber);
                conn.Open();
                using (var cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlCommandBuilder.DeriveParameters(cmd);

                    //Default all params to be DBNull, it will be updated later if needed.
                    foreach (SqlParameter parameter in cmd.Parameters)
                    {
                        // The generated parameters have no defaults, so every input needs a value;
                        // the return-value parameter is left untouched.
                        if (parameter.Direction == ParameterDirection.Input)
                        {
                            parameter.Value = DBNull.Value;
                        }
                    }

                    //check if add/update sproc parameters matches T properties then update accordingly.
                    Type t = typeof(T);
                    System.Reflection.PropertyInfo[] props = t.GetProperties();
                    foreach (System.Reflection.PropertyInfo prop in props)
                    {
                        // Parameter names carry the @ prefix, so property Name is looked up as
                        // @Name; properties without a parameter, such as the key, which the insert
                        // procedure does not take, are ignored.
                        if (cmd.Parameters.Contains(string.Format("@{0}", prop.Name)))
                        {
                            var val = prop.GetValue(newItem, null);
                            if (val != null)
                            {
                                SqlParameter parameter = cmd.Parameters[string.Format("@{0}", prop.Name)];
                                // A bool parameter is set from the value's text: TryParse accepts
                                // 'True' or 'False' in any letter case, and any other text leaves
                                // false.
                                if (parameter.DbType == DbType.Boolean)
                                {
                                    var boolVal = false;
                                    Boolean.TryParse(val.ToString(), out boolVal);
                                    parameter.Value = boolVal;
                                }
                                else
                                {
                                    parameter.Value = val;
                                }
                            }

                        }
                    }

                    // The insert procedure ends with SELECT * of the new row, so this reader
                    // returns its stored values, including the identity key.
                    using (var reader = cmd.ExecuteReader())
                    {
                        //for the "add" this needs an typed object.
                        if (reader.Read())
                        {
                            for (short i = 0; i < reader.FieldCount; i++)
                            {
                                System.Reflection.PropertyInfo prop = t.GetProperty(reader.GetName(i));
                                if (!reader.IsDBNull(i) && prop != null)
                                {
                                    prop.SetValue(returnObj, reader.GetValue(i), null);
                                }
                            }
                        }
                    }
                }
            }
            return returnObj;
        }

        public Collection<T> List(Dictionary<string, object> filters)
        {
            Collection<T> collection = new Collection<T>();

            // The parameters of this procedure are the filterable columns chosen by SqlManagement.
            string procedureName = string.Format("{0}.Get{1}_v{2}", this.SchemaName, this.TableName, this.VersionNumber);
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlCommandBuilder.DeriveParameters(cmd);

                    foreach (SqlParameter parameter in cmd.Parameters)
                    {
                        if (parameter.Direction == ParameterDirection.Input)
                        {
                            parameter.Value = DBNull.Value;
                        }
                    }

                    if (filters != null)
                    {
                        // Filter keys are names without @; keys with no matching parameter are
                        // skipped, and a null value keeps its parameter at DBNull, which makes the
                        // generated condition compare that column with itself.
                        foreach (KeyValuePair<string, object> keyValue in filters)
                        {
                            if (!cmd.Parameters.Contains(string.Format("@{0}", keyValue.Key)))
                            {
                                continue;
                            }
                            if (keyValue.Value != null)
                            {
                                cmd.Parameters[string.Format("@{0}", keyValue.Key)].Value = keyValue.Value;
                            }
                        }
                    }      

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The keyName column that the list procedure adds is copied only if T
                            // declares a property named keyName.
                            T temp = new T();
                            Type t = typeof(T);
                            for (short i = 0; i < reader.FieldCount; i++)
                            {
                                System.Reflection.PropertyInfo prop = t.GetProperty(reader.GetName(i));
                                if (!reader.IsDBNull(i) && prop != null)
                                {
                                    prop.SetValue(temp, reader.GetValue(i), null);
                                }
                            }
                            collection.Add(temp);
                        }
                    }
                }
            }

            return collection;
        }

        /// <summary>
        /// The key property must hold the row's key, because the generated update matches on it;
        /// the procedure sets every non-key column, so a property that is null writes NULL.
        /// </summary>
        public void Update(T updatedItem, string[] modifiedPropertyNames)
        {
            string procedureName = string.Format("{0}.Update{1}_v{2}", this.SchemaName, this.TableName, this.VersionNumber);
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand(procedureName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlCommandBuilder.DeriveParameters(cmd);

                    //Default all params to be DBNull, it will be updated later if needed.
                    foreach (SqlParameter parameter in cmd.Parameters)
                    {
                        if (parameter.Direction == ParameterDirection.Input)
                        {
                            parameter.Value = DBNull.Value;
                        }
                    }

                    //check if add/update sproc parameters matches T properties then update accordingly.
                    Type t = typeof(T);
                    System.Reflection.PropertyInfo[] props = t.GetProperties();
                    foreach (System.Reflection.PropertyInfo prop in props)
                    {
                        // Unlike Insert, values are passed as they are, with no bool parsing.
                        if (cmd.Parameters.Contains(string.Format("@{0}", prop.Name)))
                        {
                            var val = prop.GetValue(updatedItem, null);
                            if (val != null)
                            {
                                cmd.Parameters[string.Format("@{0}", prop.Name)].Value = val;
                            }

                        }
                    }

                    // The affected-row count that ExecuteNonQuery returns is discarded.
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
