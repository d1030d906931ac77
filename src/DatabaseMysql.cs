/*
 * Wraps MySql.Data ADO.NET calls in static helpers that build parameterized commands, run them,
 * and copy result rows onto objects by reflection. Overloads that take a MySqlConnection leave
 * opening, closing and transactions to the caller. Overloads that take no connection open one from
 * ConnectionString, or from a given connection string, pass it to those overloads, and close it in
 * finally. Each Async variant runs the matching synchronous method through Task.Run. Plain SQL
 * binds positional arguments as p0, p1 and so on, while stored procedure calls bind the public
 * fields of a parameter object by name. Initialize sets ConnectionString, which the overloads
 * without a connection or connection string read.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Web;
using System.Threading;
using MySql.Data.MySqlClient;

namespace MiviRen
{
    public class DatabaseMysql
    {
        /// <summary>
        /// Tag that every Log call in this class passes.
        /// </summary>
        public const string Tag = "DB";

        /// <summary>
        /// Read by every overload that has no connection or connection string argument, and set by
        /// Initialize. BeginThreadPool does nothing while it is empty; the other methods pass it to
        /// MySqlConnection as it is.
        /// </summary>
        public static string ConnectionString = "";
        /// <summary>
        /// Captured from the thread that calls Initialize; it is null when that thread has no
        /// synchronization context.
        /// </summary>
        static SynchronizationContext MainContext;

        #region Extends
        /// <summary>
        /// Looks up a public field with the given name; when no field matches, nothing is written,
        /// so result columns without a field are ignored rather than failing.
        /// </summary>
        protected static void SetObjectField(object obj, string name, object value)
        {
            FieldInfo fieldInfo = obj.GetType().GetField(name);
            if (fieldInfo != null)
            {
                // An enum field takes the raw column value through Enum.ToObject, so an integer
                // column becomes the enum member with that number.
                if (fieldInfo.FieldType.IsEnum)
                {
                    fieldInfo.SetValue(obj, Enum.ToObject(fieldInfo.FieldType, value));
                }
                else if (fieldInfo.FieldType.ToString().StartsWith("System.Nullable`1"))
                {
                    // For Nullable<T> the value is converted to T; null or DBNull leaves the field
                    // as it was instead of setting it to null.
                    if (value != null && value != DBNull.Value)
                    {
                        var eleType = fieldInfo.FieldType.GetGenericArguments()[0];
                        fieldInfo.SetValue(obj, Convert.ChangeType(value, eleType));
                    }
                }
                else
                {
                    // Every other type goes through Convert.ChangeType, which throws when the
                    // column value cannot convert to the field type, for example text into an int
                    // field.
                    fieldInfo.SetValue(obj, Convert.ChangeType(value, fieldInfo.FieldType));
                }
            }
        }
        
        /**
        * 据遍历结果构造对象字段赋值
        * 该函数依赖对象以及表字段名称完全一致才可以
        */
        protected static T ReadObject<T>(MySqlDataReader reader) where T : new()
        {
            // The reader must already be on a row through Read. Columns that are NULL are skipped,
            // so their fields keep whatever the parameterless constructor gave them.
            T obj = new T();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (!reader.IsDBNull(i))
                    SetObjectField(obj, reader.GetName(i), reader.GetValue(i));
            }
            return obj;
        }

        /// <summary>
        /// 根据数据库链接以及语句和参数构建一个command
        /// </summary>
        public static MySqlCommand BuildCommand(MySqlConnection conn, string sqlText, object[] parameters)
        {
            // Arguments are joined with commas for the debug log before the command is built.
            if (parameters.Length > 0)
                Log.DebugTag(Tag, "run sql: {0} params:{1}", sqlText, string.Join(", ", parameters));
            else
                Log.DebugTag(Tag, "run sql: {0}", sqlText);
            MySqlCommand command = new MySqlCommand(sqlText, conn);
            command.CommandType = CommandType.Text;
            command.CommandText = sqlText;

            // Arguments bind by position: element i gets the name p{i}, so the SQL must refer to
            // them as @p0, @p1 and so on. For example ("SELECT * FROM t WHERE id=@p0 AND
            // name=@p1", 5, "a") binds 5 to p0 and "a" to p1. AddWithValue takes the MySQL type
            // from the CLR type of each value.
            for (int i = 0; i < parameters.Length; i++)
            {
                string pname = string.Format("p{0}", i);
                command.Parameters.AddWithValue(pname, parameters[i]);
            }
            return command;
        }

        public static List<T> QueryValues<T>(MySqlConnection conn, string sqlText, params object[] parameters)
        {
            // The command runs on the caller's connection, which stays open after this method
            // returns; only the reader is disposed.
            MySqlCommand command = BuildCommand(conn, sqlText, parameters);
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                List<T> list = new List<T>();
                while (reader.Read())
                {
                    // Only the first column of each row is read and converted to T. A NULL there
                    // is passed to Convert.ChangeType as DBNull without special handling. With no
                    // rows the result is an empty list.
                    T item = (T)Convert.ChangeType(reader.GetValue(0), typeof(T));
                    list.Add(item);
                }
                return list;
            }
        }

        /// <summary>
        /// Maps each row onto a new T by matching column names to public field names, in the same
        /// way as ReadObject.
        /// </summary>
        public static List<T> QueryObjects<T>(MySqlConnection conn, string sqlText, params object[] parameters) where T : new()
        {
            MySqlCommand command = BuildCommand(conn, sqlText, parameters);
            List<T> list = new List<T>();
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Columns that are NULL are skipped, so those fields keep their
                        // constructor defaults.
                        if (!reader.IsDBNull(i))
                            SetObjectField(item, reader.GetName(i), reader.GetValue(i));
                    }
                    list.Add(item);
                }
                return list;
            }
        }

        public static object ExecuteScalar(MySqlConnection connection, string sqlText, params object[] parameters)
        {
            // Returns the first column of the first row as the provider gives it; the caller
            // converts it.
            return BuildCommand(connection, sqlText, parameters).ExecuteScalar();
        }

        public static MySqlDataReader ExecuteReader(MySqlConnection connection, string sqlText, params object[] parameters)
        {
            var cmd = BuildCommand(connection, sqlText, parameters);
            // The caller owns the returned reader and must dispose it before running another
            // command on the same connection.
            return cmd.ExecuteReader();
        }

        public static void ExecuteSQL(MySqlConnection connection, string sqlText, params object[] parameters)
        {
            BuildCommand(connection, sqlText, parameters).ExecuteNonQuery();
        }

        public static void ExecuteStoredProcedure(MySqlConnection conn, string funcName, object paramStruct = null)
        {
            // Each public field of paramStruct becomes a parameter named @ plus the field name, so
            // field names must match the procedure's parameter names.
            Log.DebugTag(Tag, "ExecuteStoredProcedure: {0}", funcName);
            var cmd = new MySqlCommand(funcName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            if (paramStruct != null)
            {
                var type = paramStruct.GetType();
                var fields = type.GetFields();
                List<string> outputParams = new List<string>();
                foreach (var fieldInfo in fields)
                {
                    var pname = "@" + fieldInfo.Name;
                    cmd.Parameters.AddWithValue(pname, fieldInfo.GetValue(paramStruct));
                    var attr = fieldInfo.GetCustomAttributes(typeof(MySQLParamDirectionAttribute), false);
                    ParameterDirection dir = ParameterDirection.Input;
                    // A field marked with MySQLParamDirectionAttribute takes the direction it
                    // declares; every other field is input.
                    if (attr.Length > 0)
                        dir = ((MySQLParamDirectionAttribute)attr[0]).Direction;
                    cmd.Parameters[pname].Direction = dir;
                    // Only non-input parameters are remembered, so that their values can be copied
                    // back after the call.
                    if (dir != ParameterDirection.Input)
                        outputParams.Add(pname);
                }
                // execute
                cmd.ExecuteNonQuery();
                // update output parameters
                foreach (var param in outputParams)
                {
                    // Substring(1) strips the leading @ to find the field again. A DBNull result
                    // leaves the field with its input value. The values are written into the
                    // object that was passed in; a struct argument is boxed at the call, so the
                    // caller sees the results only through that boxed object.
                    var paramfield = type.GetField(param.Substring(1));
                    var value = cmd.Parameters[param].Value;
                    if (value != DBNull.Value)
                        paramfield.SetValue(paramStruct, Convert.ChangeType(cmd.Parameters[param].Value, paramfield.FieldType));
                }
            }
            else
            {
                // Without a parameter object the procedure is called with no arguments.
                cmd.ExecuteNonQuery();
            }
        }

        public static void ExecuteStoredProcedure(MySqlConnection conn, MySqlTransaction transaction, string funcName, object paramStruct = null)
        {
            // Binding and copy-back work as in the overload above, but the command joins the given
            // transaction, so its effects are committed or rolled back with it. This overload
            // writes no debug log line.
            var cmd = new MySqlCommand(funcName, conn, transaction);
            cmd.CommandType = CommandType.StoredProcedure;
            if (paramStruct != null)
            {
                var type = paramStruct.GetType();
                var fields = type.GetFields();
                List<string> outputParams = new List<string>();
                foreach (var fieldInfo in fields)
                {
                    var pname = "@" + fieldInfo.Name;
                    cmd.Parameters.AddWithValue(pname, fieldInfo.GetValue(paramStruct));
                    var attr = fieldInfo.GetCustomAttributes(typeof(MySQLParamDirectionAttribute), false);
                    ParameterDirection dir = ParameterDirection.Input;
                    if (attr.Length > 0)
                        dir = ((MySQLParamDirectionAttribute)attr[0]).Direction;
                    cmd.Parameters[pname].Direction = dir;
                    if (dir != ParameterDirection.Input)
                        outputParams.Add(pname);
                }
                // execute
                cmd.ExecuteNonQuery();
                // update output parameters
                foreach (var param in outputParams)
                {
                    var paramfield = type.GetField(param.Substring(1));
                    var paramobj = cmd.Parameters[param];
                    if (paramobj.Value != DBNull.Value)
                        paramfield.SetValue(paramStruct, Convert.ChangeType(paramobj.Value, paramfield.FieldType));
                }
            }
            else
            {
                cmd.ExecuteNonQuery();
            }
        }
        /**
         * 执行过程并查询，通过结构体提供输入参数
         */
        public static List<T> ExecuteStoredProcedureWithQuery<T>(MySqlConnection conn, string funcName, object paramStruct = null) where T : new()
        {
            // Every field is bound as input, and direction attributes are not read here. Rows of
            // the first result set map onto T as in QueryObjects.
            var cmd = new MySqlCommand(funcName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            if (paramStruct != null)
            {
                var type = paramStruct.GetType();
                var fields = type.GetFields();
                foreach (var fieldInfo in fields)
                {
                    var pname = "@" + fieldInfo.Name;
                    cmd.Parameters.AddWithValue(pname, fieldInfo.GetValue(paramStruct));
                    cmd.Parameters[pname].Direction = ParameterDirection.Input;
                }
            }
            List<T> result = new List<T>();
            // The using declaration disposes the reader when the method returns, after the
            // explicit Close below.
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                T item = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (!reader.IsDBNull(i))
                        SetObjectField(item, reader.GetName(i), reader.GetValue(i));
                }
                result.Add(item);
            }
            reader.Close();
            return result;
        }

        public static MySqlDataReader ExecuteStoredProcedureWithReader(MySqlConnection conn, string funcName, object paramStruct = null, CommandBehavior behavior = CommandBehavior.Default)
        {
            // Directions are taken from MySQLParamDirectionAttribute as in ExecuteStoredProcedure,
            // but no values are copied back to paramStruct. behavior is passed on to
            // ExecuteReader; CloseConnection makes disposing the reader close conn.
            var cmd = new MySqlCommand(funcName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            if (paramStruct != null)
            {
                var type = paramStruct.GetType();
                var fields = type.GetFields();
                foreach (var fieldInfo in fields)
                {
                    var pname = "@" + fieldInfo.Name;
                    cmd.Parameters.AddWithValue(pname, fieldInfo.GetValue(paramStruct));
                    var attr = fieldInfo.GetCustomAttributes(typeof(MySQLParamDirectionAttribute), false);
                    ParameterDirection dir = ParameterDirection.Input;
                    if (attr.Length > 0)
                        dir = ((MySQLParamDirectionAttribute)attr[0]).Direction;
                    cmd.Parameters[pname].Direction = dir;
                }
            }
            return cmd.ExecuteReader(behavior);
        }
        #endregion
        #region Core
        /// <summary>
        /// Queues action on a thread-pool thread with a fresh connection and returns at once. While
        /// ConnectionString is empty nothing is queued, and neither action nor OnError runs.
        /// </summary>
        protected static void BeginThreadPool(string operation, Action<MySqlConnection> action, Action<Exception> OnError = null)
        {
            if (ConnectionString != "")
            {
                // The timer starts before queueing, so the recorded time includes time spent
                // waiting in the pool queue.
                var timer = TimeCounter.BeginNew();
                ThreadPool.QueueUserWorkItem(x =>
                {
                    var conn = new MySqlConnection(ConnectionString);
                    try
                    {
                        conn.Open();
                        action(conn);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from Open or action are logged and handed to OnError on the
                        // pool thread; they never reach the caller of BeginThreadPool.
                        Log.ErrorTag(Tag, "{0} failed! error message:{1}.\n{2}", operation, ex.Message, ex.StackTrace);
                        if (OnError != null)
                            OnError(ex);
                    }
                    finally
                    {
                        // The finally block also runs when Open failed, so Close and the timing
                        // step happen on every path.
                        conn.Close();
                        var time = (int)timer.End();
                        // For example, operation "SaveUser" is recorded under "Database.SaveUser".
                        PerfStatistic.AddItem(string.Format("Database.{0}", operation), time);
                        // A warning is logged when the raw timer value exceeds 2000 * 1000; the
                        // message prints that value divided by 1000.
                        if (time > 2000 * 1000)
                            Log.WarnTag(Tag, "slow database execute. time={1} operation = {0}", operation, time / 1000);
                    }
                });
            }
        }

        /// <summary>
        /// Returns an open connection with a transaction already started on it. The caller owns
        /// both: it must pass the transaction to its commands, such as the transaction overload of
        /// ExecuteStoredProcedure, then commit or roll back and close the connection.
        /// </summary>
        public static MySqlConnection BeginTransaction(out MySqlTransaction trans)
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            trans = conn.BeginTransaction();
            return conn;
        }

        #region methods that open their own connection
        /// <summary>
        /// Each overload in this region opens a new connection per call and closes it in finally,
        /// even when the command throws; the exception still propagates to the caller.
        /// </summary>
        public static void ExecuteSQL(string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                var command = BuildCommand(conn, sqlText, parameters);
                command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task ExecuteSQLAsync(string sqlText, params object[] parameters)
        {
            // Task.Run moves the blocking call onto a thread-pool thread; exceptions surface when
            // the task is awaited.
            return Task.Run(() =>
            {
                ExecuteSQL(sqlText, parameters);
            });
        }

        public static List<T> QueryValues<T>(string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                // The list is complete before finally closes the connection, because QueryValues
                // reads every row first.
                return QueryValues<T>(conn, sqlText, parameters);
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<List<T>> QueryValuesAsync<T>(string sqlText, params object[] parameters)
        {
            return Task.Run(() => QueryValues<T>(sqlText, parameters));
        }

        /// <summary>
        /// 查找数据并构造对象列表
        /// </summary>
        public static List<T> QueryObjects<T>(string sqlText, params object[] parameters) where T : new()
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                // Rows are copied into the list before the connection closes, so the result does
                // not depend on the connection.
                return QueryObjects<T>(conn, sqlText, parameters);
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<List<T>> QueryObjectsAsync<T>(string sqlText, params object[] parameters) where T : new()
        {
            return Task.Run(() => QueryObjects<T>(sqlText, parameters));
        }

        public static object ExecuteScalar(string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                // The scalar is read before finally closes the connection.
                var result = ExecuteScalar(conn, sqlText, parameters);
                return result;
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<object> ExecuteScalarAsync(string sqlText, params object[] parameters)
        {
            return Task.Run(() => ExecuteScalar(sqlText, parameters));
        }
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="funcName">过程名字</param>
        /// <param name="paramStruct">传入结构体参数，要求参数名称与字段名称一致 * 必需按照顺序</param>
        public static void ExecuteStoredProcedure(string funcName, object paramStruct = null)
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                // Output fields of paramStruct are filled before this method closes the
                // connection.
                ExecuteStoredProcedure(conn, funcName, paramStruct);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 异步执行过程
        /// </summary>
        public static Task ExecuteStoredProcedureAsync(string funcName, object paramStruct = null)
        {
            // Output values reach paramStruct on the pool thread; read them only after the task
            // completes.
            return Task.Run(() => ExecuteStoredProcedure(funcName, paramStruct));
        }

        /**
         * 执行过程并查询，通过结构体提供输入参数
         */
        public static List<T> ExecuteStoredProcedureWithQuery<T>(string funcName, object paramStruct = null) where T : new()
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                // The reader is drained and closed inside the called overload, before finally
                // closes the connection.
                return ExecuteStoredProcedureWithQuery<T>(conn, funcName, paramStruct);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 异步执行过程，并查询
        /// </summary>
        public static Task<List<T>> ExecuteStoredProcedureWithQueryAsync<T>(string funcName, object paramStruct = null) where T : new()
        {
            return Task.Run(() => ExecuteStoredProcedureWithQuery<T>(funcName, paramStruct));
        }
        
        /// <summary>
        /// EXEC过程同时返回reader
        /// </summary>
        public static MySqlDataReader ExecuteStoredProcedureWithReader(string funcName, object paramStruct = null)
        {
            // Closing the returned reader closes the connection.
            var conn = new MySqlConnection(ConnectionString);
            // On failure the connection is closed here and the exception rethrown; on success the
            // returned reader takes over the connection.
            try
            {
                conn.Open();
                return ExecuteStoredProcedureWithReader(conn, funcName, paramStruct, CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        /// <summary>
        /// 异步执行过程，并返回Reader
        /// </summary>
        public static Task<MySqlDataReader> ExecuteStoredProcedureWithReaderAsync(string funcName, object paramStruct = null)
        {
            // The reader is opened on a pool thread, and the caller must still dispose it to
            // release the connection.
            return Task.Run(() => ExecuteStoredProcedureWithReader(funcName, paramStruct));
        }
        /// <summary>
        /// 初始化数据库
        /// </summary>
        public static void Initialize(string connString)
        {
            // The string is stored before it is tested, so it stays set even when the test fails.
            ConnectionString = connString;
            MainContext = SynchronizationContext.Current;

            var connection = new MySqlConnection(ConnectionString);
            try
            {
                Log.InfoTag(Tag, "test database...");
                // A failed open is only logged and not thrown, so a bad connection string first
                // shows up on a later query.
                connection.Open();
            }
            catch (Exception ex)
            {
                // 测试数据库链接
                Log.ErrorTag(Tag, "connect database failed. error:{0}", ex.Message);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Returns the affected row count that the provider reports; ExecuteSQL runs the same
        /// command but discards that count.
        /// </summary>
        public static int ExecuteNonQuery(string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(ConnectionString);
            try
            {
                conn.Open();
                var command = BuildCommand(conn, sqlText, parameters);
                return command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<int> ExecuteNonQueryAsync(string sqlText, params object[] parameters)
        {
            return Task.Run(() => ExecuteNonQuery(sqlText, parameters));
        }

        public static int ExecuteNonQueryUseConn(string connString, string sqlText, params object[] parameters)
        {
            // The UseConn variants behave like their counterparts above but connect with
            // connString instead of the shared ConnectionString, so they do not depend on
            // Initialize.
            var conn = new MySqlConnection(connString);
            try
            {
                conn.Open();
                var command = BuildCommand(conn, sqlText, parameters);
                return command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<int> ExecuteNonQueryUseConnAsync(string connString, string sqlText, params object[] parameters)
        {
            return Task.Run(() => ExecuteNonQueryUseConn(connString, sqlText, parameters));
        }

        public static void ExecuteSQLUseConn(string connString, string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(connString);
            try
            {
                conn.Open();
                var command = BuildCommand(conn, sqlText, parameters);
                command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task ExecuteSQLUseConnAsync(string connString, string sqlText, params object[] parameters)
        {
            return Task.Run(() =>
            {
                ExecuteSQLUseConn(connString, sqlText, parameters);
            });
        }

        public static List<T> QueryValuesUseConn<T>(string connString, string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(connString);
            try
            {
                conn.Open();
                return QueryValues<T>(conn, sqlText, parameters);
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<List<T>> QueryValuesUseConnAsync<T>(string connString, string sqlText, params object[] parameters)
        {
            return Task.Run(() => QueryValuesUseConn<T>(connString, sqlText, parameters));
        }

        public static List<T> QueryObjectsUseConn<T>(string connString, string sqlText, params object[] parameters) where T : new()
        {
            var conn = new MySqlConnection(connString);
            try
            {
                conn.Open();
                return QueryObjects<T>(conn, sqlText, parameters);
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<List<T>> QueryObjectsUseConnAsync<T>(string connString, string sqlText, params object[] parameters) where T : new()
        {
            return Task.Run(() => QueryObjectsUseConn<T>(connString, sqlText, parameters));
        }

        public static object ExecuteScalarUseConn(string connString, string sqlText, params object[] parameters)
        {
            var conn = new MySqlConnection(connString);
            try
            {
                conn.Open();
                var result = ExecuteScalar(conn, sqlText, parameters);
                return result;
            }
            finally
            {
                conn.Close();
            }
        }

        public static Task<object> ExecuteScalarUseConnAsync(string connString, string sqlText, params object[] parameters)
        {
            return Task.Run(() => ExecuteScalarUseConn(connString, sqlText, parameters));
        }

        public static bool TestConnection(string connString)
        {
            // Starts true and turns false only in the catch block below.
            bool opResult = true;
            var connection = new MySqlConnection(connString);
            try
            {
                // The builder parses connString only to log the server name. Errors from that
                // parsing or from Open happen inside try, so they return false instead of
                // throwing.
                Log.InfoTag(Tag, "test database {0}...", new MySqlConnectionStringBuilder(connString).Server);
                connection.Open();
            }
            catch (Exception ex)
            {
                // 测试数据库链接
                opResult = false;
                Log.ErrorTag(Tag, "connect database failed. error:{0}", ex.Message);
            }
            finally
            {
                connection.Close();
            }
            return opResult;
        }
        #endregion
        #endregion
        #region HelperMethods
        /**
         * 生成一个Replace的sql语句，并返回参数数组
         * - table 表名
         */
        public static string SaveObjectToSql(object data, string table, out object[] parameters)
        {
            // Builds a REPLACE statement with one backquoted column per public field and a
            // matching placeholder. For example, fields id and name with table user give REPLACE
            // INTO user(`id`,`name`) VALUES(@p0,@p1); and parameters holds those two values in the
            // same order. MySQL REPLACE deletes any row with the same primary or unique key before
            // it inserts.
            StringBuilder stringBuilder = new StringBuilder();
            // table is put into the text as given, without backquotes.
            stringBuilder.Append(string.Format("REPLACE INTO {0}(", table));
            var type = data.GetType();
            var fields = type.GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                var fieldInfo = fields[i];
                stringBuilder.Append(string.Format("`{0}`", fieldInfo.Name));
                // The last column closes the list with ')', and every other column is followed by
                // a comma.
                if (i != fields.Length - 1)
                {
                    stringBuilder.Append(',');
                }
                else
                {
                    stringBuilder.Append(')');
                }
            }
            stringBuilder.Append(" VALUES(");
            for (int i = 0; i < fields.Length; i++)
            {
                stringBuilder.Append(string.Format("@p{0}", i));
                if (i != fields.Length - 1)
                {
                    stringBuilder.Append(',');
                }
                else
                {
                    stringBuilder.Append(");");
                }
            }
            // parameters comes from the same fields array as the column list, so its order matches
            // the placeholders. This is what lets BuildCommand's p{i} names line them up.
            parameters = fields.Select(f => f.GetValue(data)).ToArray();
            return stringBuilder.ToString();
        }

        public static string InsertObjectToSql(object data, string table, out object[] parameters)
        {
            // Has the same shape as SaveObjectToSql but uses INSERT, so a row with an existing
            // primary or unique key makes execution fail instead of replacing that row.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(string.Format("INSERT {0}(", table));
            var type = data.GetType();
            var fields = type.GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                var fieldInfo = fields[i];
                stringBuilder.Append(string.Format("`{0}`", fieldInfo.Name));
                if (i != fields.Length - 1)
                {
                    stringBuilder.Append(',');
                }
                else
                {
                    stringBuilder.Append(')');
                }
            }
            stringBuilder.Append(" VALUES(");
            for (int i = 0; i < fields.Length; i++)
            {
                stringBuilder.Append(string.Format("@p{0}", i));
                if (i != fields.Length - 1)
                {
                    stringBuilder.Append(',');
                }
                else
                {
                    stringBuilder.Append(");");
                }
            }
            // Values come in field order, so element i goes to @p{i} when passed to BuildCommand.
            parameters = fields.Select(f => f.GetValue(data)).ToArray();
            return stringBuilder.ToString();
        }
        #endregion
    }
}
