/*
 * Gives provider-neutral database access by building connection, command and adapter objects
 * through reflection from the types registered for a named database type. The registry is static
 * and loaded once, then shared by every instance and by the static SQLite helpers. A caller picks
 * a type by name, calls Connect (or one of the SQLite helpers) before running anything, and then
 * runs non-query, scalar or table queries on that one connection. Table results can be mapped onto
 * typed objects, onto single-column lists, or onto Dyn rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PublicSphere
{
    public class DB : System.IDisposable
    {
		public DBConfig DatabaseType { get; private set; }
		private string connString = string.Empty;
		private DbDataAdapter adapter;
		/// <summary>
		/// Static cache of database configurations keyed by type name; once filled it is never
		/// reloaded.
		/// </summary>
		private static Dictionary<string, DBConfig> databaseTypes;
        /// <summary>
        /// Only checks the type name and stores the connection string; no connection is opened
        /// here. An unknown name, or a registry that failed to load, throws.
        /// </summary>
        public DB(string connStr, string databaseType)
        {
            LoadDatabaseTypes();
			if (databaseTypes?.ContainsKey(databaseType) == true)
			{
				connString = connStr;
				DatabaseType = databaseTypes[databaseType];
			}
			else
			{
	            throw new System.Exception("Invalid databaseType.");
			}
		}
		
        public static void LoadDatabaseTypes(string configJson = "")
        {
            try
            {
				// The configuration text is used only on the first successful load; later calls
				// keep the cached registry and ignore their argument. Any load failure is rethrown
				// as one generic exception.
				databaseTypes = databaseTypes ?? DBConfig.LoadConfig(configJson);
			}
			catch
			{
				throw new System.Exception("Invalid db types config.");
			}
		}
		
		private const string SQLiteConnection = "SQLiteConnection";
		public DbConnection Conn { get; private set; }
		/// <summary>
		/// Returns true at once when the connection is already open; otherwise it reuses the
		/// existing connection object (or creates one from the configured type), sets its
		/// connection string and opens it. Open failures propagate to the caller.
		/// </summary>
		public bool Connect()
        {
			bool c = false;
			if (Conn?.State == ConnectionState.Open)
			{
				c = true;
			}
	        else
	        {
				Conn = Conn ?? Activator.CreateInstance(DatabaseType.ConnType) as DbConnection;
				Conn.ConnectionString = connString;
				Conn.Open();
		        c = Conn.State == ConnectionState.Open;
			}
			return c;
		}
		
		/// <summary>
		/// A blank password falls back to a plain Connect. With a password, it only connects when
		/// the configured connection type is named SQLiteConnection; for any other type it returns
		/// false without opening anything.
		/// </summary>
		private bool ConnectSqlite(string password = "")
		{
			bool c = false;
			if (string.IsNullOrWhiteSpace(password))
			{
				c = Connect();
			}
		    else if (Conn?.State == ConnectionState.Open)
		    {
			    c = true;
		    }
		    else if (DatabaseType.ConnType.Name.Equals(SQLiteConnection))
		    {
			    Conn = Conn == null ? Activator.CreateInstance(DatabaseType.ConnType) as DbConnection : Conn;
			    Conn.ConnectionString = connString;
				// SetPassword is called by reflection after the connection string is set and
				// before Open, so the password applies when the file is opened.
				DatabaseType.ConnType.GetMethod("SetPassword", new Type[] { typeof(string) }).Invoke(Conn, new object[] { password });
			    Conn.Open();
			    c = Conn.State == ConnectionState.Open;
			}
			return c;
		}
		
		public bool IsConnection { get { return Conn?.State == ConnectionState.Open; } }
		
		public void Close()
        {
            // Errors from closing or disposing are swallowed, and the field is cleared either way,
            // so the next Connect creates a new connection object.
            if (Conn != null)
            {
				try
				{
					if (Conn.State != ConnectionState.Closed)
					{
						Conn.Close();
					}
					Conn.Dispose();
				}
				catch { }
				Conn = null;
            }
        }

		public void Dispose()
		{
	        Close();
		}
		
		private DbCommand GetCmd()
        {
			// The command is bound to the current connection, so Connect must have run first or
			// the command has no usable connection.
			DbCommand c =  Activator.CreateInstance(DatabaseType.CmdType) as DbCommand;
			c.Connection = Conn;
			return c;
        }
		
		/// <summary>
		/// Returns false when the file already exists, when no registered type has a connection
		/// class named SQLiteConnection, or when any step throws. The first matching registry entry
		/// is used.
		/// </summary>
		public static bool CreatSqliteFile(string filePath, string password = "")
        {
			bool c = false;
			if (!File.Exists(filePath))
			{
				LoadDatabaseTypes();
				var sqliteType = databaseTypes?.Values?.Where(t => t.ConnType.Name.Equals(SQLiteConnection));
				if (sqliteType?.Any() == true)
				{
					var dbt = sqliteType.First();
					try
					{   
						// CreateFile is invoked as a static method of the connection type, so it
						// gets a null target.
						dbt.ConnType.GetMethod("CreateFile").Invoke(null, new object[] { filePath });
						if (File.Exists(filePath))
						{
							if (string.IsNullOrWhiteSpace(password))
							{
								c = true;
							}
							else
							{
								// With a password, the new file is first opened without one, and
								// ChangePassword then sets the password on that open connection;
								// the temporary DB is disposed on leaving the block.
								using (var db = new DB($"Data Source={filePath}", dbt.TypeName))
								{
									if (db.Connect())
									{
										dbt.ConnType.GetMethod("ChangePassword", new Type[] { typeof(string) }).Invoke(db.Conn, new object[] { password });
										c = true;
									}
								}
							}
						}
					}
					catch (Exception) {  }
				}
			}
            return c;
		}
		
		/// <summary>
		/// Needs the file to exist already. Whenever a SQLite type is registered, the ref argument
		/// is replaced by a new DB on that file, even when the later connect fails, so callers
		/// should check the return value before using it.
		/// </summary>
		public static bool ConnectSqlite(string filePath, ref DB db, string password = "")
        {
            bool c = false;
            if (File.Exists(filePath))
			{
				LoadDatabaseTypes();
				var sqliteType = databaseTypes?.Values?.Where(t => t.ConnType.Name.Equals(SQLiteConnection));
				if (sqliteType?.Any() == true)
				{
					var dbt = sqliteType.First();
					db = new DB($"Data Source={filePath}", dbt.TypeName);
                    if (db.ConnectSqlite(password))
                    {
                        c = true;
                    }
                }
			}
			return c;
		}
		
		public int ExecuteNonQuery(string sql, params KeyValuePair<string, object>[] parameters)
        {
            DbCommand cmd = GetCmd();
            int rows = -1;
            try
            {
                cmd.CommandText = sql;
				// AddWithValue is looked up on the provider's runtime parameter collection type,
				// so each key/value pair is added by name and value; that provider type must
				// expose such a method when any parameters are passed.
				MethodInfo addMethod = cmd.Parameters.GetType().GetMethod("AddWithValue");
				foreach (var parameter in parameters)
                {
					addMethod.Invoke(cmd.Parameters, new object[] { parameter.Key, parameter.Value });
                }

				rows = cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { throw ex; }
            finally {cmd?.Dispose();}
            return rows;
		}
		
		public int ExecuteNonQuery(string sql)
        {
            DbCommand cmd = GetCmd();
            int rows = -1;
            try
            {
                cmd.CommandText = sql;
                rows = cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { throw ex; }
            finally { cmd?.Dispose(); }
            return rows;
        }
		
        public T ExecuteScalar<T>(string sql)
        {
            DbCommand cmd = GetCmd();
            T o = default(T);
            try
            {
                cmd.CommandText = sql;
				var obj = cmd.ExecuteScalar();
                // DBNull gives default(T); any other value is unboxed directly, so T must match
                // the provider's runtime type exactly, for example a provider Int64 needs T =
                // long, not int.
                o = obj == DBNull.Value ? o : (T)obj;
            }
            catch (Exception ex) { throw ex; }
            finally { cmd?.Dispose(); }
            return o;
        }

        public DataTable GetDataTable(string sql)
        {
			// Any previous adapter is disposed first. The field keeps only the latest adapter,
			// which the finally block disposes as well once the table is filled.
			adapter?.Dispose();
			DataTable dt = null;
            try
            {
                // The adapter type must have a constructor taking the SQL text and the connection,
                // in that order.
                adapter = Activator.CreateInstance(DatabaseType.AdapterType, new object[] { sql, Conn }) as DbDataAdapter;
                dt = new DataTable();
                adapter.Fill(dt);
            }
            catch (Exception ex) { throw ex; }
            finally { adapter?.Dispose(); }
            return dt;
        }
		
		/// <summary>
		/// Returns null when the table has no columns and an empty list when it has columns but no
		/// rows. T needs a public parameterless constructor, and each non-null cell is assigned as
		/// is, so member types must match the column values.
		/// </summary>
		public List<T> GetInsts<T>(string sql)
        {
            List<T> objList = null;
            DataTable table = GetDataTable(sql);
            if (!IsDataTableNull(table))
            {
                Type objType = typeof(T);
                objList = new List<T>();
                foreach (DataRow row in table.Rows)
                {
                    T objItem = (T)Activator.CreateInstance(objType);
                    foreach (DataColumn column in table.Columns)
                    {
                        if (row[column.ColumnName] != DBNull.Value)
                        {
                            // A public field with the exact column name takes precedence over a
                            // property; columns that match neither are skipped.
                            FieldInfo info = objType.GetField(column.ColumnName);
                            if (info == null)
                            {
                                objType.GetProperty(column.ColumnName)?.SetValue(objItem, row[column.ColumnName], null);
                            }
                            else
                            {
                                info.SetValue(objItem, row[column.ColumnName]);
                            }
                        }
                    }
                    objList.Add(objItem);
                }
                table.Clear();
                table.Dispose();
            }
            return objList;
        }
		
	    /// <summary>
	    /// Reads only the first column of each row; DBNull becomes default(T), and other values are
	    /// unboxed to T, so the types must match exactly.
	    /// </summary>
	    public List<T> ReadToList<T>(string sql)
        {
            List<T> objList = null;
            DataTable table = GetDataTable(sql);
            if (!IsDataTableNull(table) && table.Columns.Count > 0)
            {
                objList = new List<T>();
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var value = table.Rows[i][0];
                    objList.Add(value != DBNull.Value ? (T)value : default(T));
                }
                table.Clear();
                table.Dispose();
            }
            return objList;
        }
		
        /// <summary>
        /// Each row becomes a Dyn keyed by column name, with DBNull stored as null so that reading
        /// the member gives null.
        /// </summary>
        public List<object> GetInsts(string sql)
        {
            List<object> objList = null;
            DataTable table = GetDataTable(sql);
            if (!IsDataTableNull(table))
            {
                objList = new List<object>();
                foreach (DataRow row in table.Rows)
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    foreach (DataColumn column in table.Columns)
                    {
                        var value = row[column.ColumnName];
                        dict.Add(column.ColumnName, value == DBNull.Value ? null : value);
                    }
                    objList.Add(new Dyn(dict));
                }
                table.Clear();
                table.Dispose();
            }
            return objList;
        }
		
        public bool IsTableExist(string table)
        {
            bool exists = false;
            DbCommand cmd = GetCmd();
            try
            {
                cmd.CommandText = $"SELECT count(1) FROM {table}";
                // A successful count is never below zero, so the check comes down to whether the
                // query runs; any exception, such as a missing table, leaves the result false. The
                // table name is inserted into the SQL text as given.
                exists = Convert.ToInt64(cmd.ExecuteScalar()) > -1;
            }
            catch {}
            finally { cmd?.Dispose(); }
            return exists;
        }
        
        public static bool IsDataTableNull(DataTable dtbl)
        {
            // A table with columns but no rows is not treated as null; only a missing table or one
            // with zero columns is.
            return dtbl == null || dtbl.Rows == null || dtbl.Columns == null || dtbl.Columns.Count <= 0;
        }
    }
}
