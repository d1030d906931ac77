/*
 * Lets a signed-in user run ad hoc SQL against one or more game server databases, chosen by a
 * comma-separated sid list. Read queries must pass a keyword filter, then run on a connection that
 * disallows batches and is set read only. Results come back in one of two forms: JSON strings, one
 * per server, with a column header built from the first server; or a single CSV download with a
 * block per server. runSQL sends any statement through ExecuteNonQuery on each server in turn and
 * reports the affected rows or errors as text. Each entry point checks the session before touching
 * a database.
 */
using MiviRen;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace MiviRen
{
    partial class ManagementService : IRunSQLProtocolImpl
    {
        /// <summary>
        /// 检查SQL语句类型
        /// 允许:select
        /// 禁止:insert,update,delete,execute,create,alter,drop,truncate,lock tables,outfile,dumpfile
        /// 关键字按整词匹配; 查询另在只读会话中执行(openQueryConnection)
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private bool checkQuerySQL(string sql)
        {
            // Lowercasing once lets every pattern below be written in lower case. The \b on both
            // sides means a word counts only when whole, so a column named updated_at does not
            // match the update check.
            string sqllower = sql.ToLower();
            Func<string, bool> has = word => Regex.IsMatch(sqllower, @"\b" + word + @"\b");

            // 必须包含select关键字
            if (!has("select"))
            {
                // A statement with no whole-word select is rejected; for example, show tables
                // fails here.
                return false;
            }

            // 修改删除插入限制
            if (has("insert") || has("update") || has("delete") || has("execute"))
            {
                return false;
            }

            // 表操作限制
            if (has("create") || has("alter") || has("drop") || has("truncate"))
            {
                return false;
            }

            // 表锁定限制
            if (has("lock tables"))
            {
                return false;
            }

            // 写文件限制
            if (has("outfile") || has("dumpfile"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 查询连接: 每条命令只执行一条语句, 会话只读
        /// </summary>
        private static MySqlConnection openQueryConnection(ServerItem server)
        {
            var connection = new MySqlConnection(new MySqlConnectionStringBuilder(server.connectionString) { AllowBatch = false }.ConnectionString);
            connection.Open();
            // This runs before any caller statement, so every query issued on this connection is
            // read only. The caller owns the returned open connection and must dispose it.
            new MySqlCommand("SET SESSION TRANSACTION READ ONLY;", connection).ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Any of the three listed roles may query. A statement the filter rejects gets error code
        /// 2 before any server is contacted.
        /// </summary>
        void IRunSQLProtocolImpl.runQuerySQL(WebServiceContext ctx, string session, string sids, string sql)
        {
            var userInfo = this.CheckSession(ctx, session, UserType.运维操作, UserType.联运操作, UserType.Operator);

            if (!checkQuerySQL(sql))
            {
                throw new ServiceException(2, "permission denied");
            }

            // Unknown sids are dropped, and a blank list selects every server (see getServers).
            List<ServerItem> servers = getServers(sids, ',');

            var ret = new QueryRet();

            var results = new List<string>();
            ret.results = results;

            for (int i = 0; i < servers.Count; ++i)
            {
                var server = servers[i];

                // Passing ret.columns by ref lets the first call fill it. Later calls see it
                // non-null and skip building headers, so column headers come from the first server
                // while each results entry holds that server's own rows.
                string json = runQuerySQL(server, sql, ref ret.columns);
                results.Add(json);
            }

            // With no matching servers, results is empty and columns stays null.
            ctx.SendResult(ret);
        }

        /// <summary>
        /// Builds a JSON array by hand, with one object per row mapping each column name to its
        /// value's ToString text, so numbers and dates arrive as strings.
        /// </summary>
        private string runQuerySQL(ServerItem server, string sql, ref string columns)
        {
            var columnsBuilder = new StringBuilder();
            var resultBuilder = new StringBuilder();

            resultBuilder.Append("[");

            using MySqlConnection connection = openQueryConnection(server);

            MySqlCommand command = new MySqlCommand(sql, connection);
            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            using MySqlDataReader reader = command.ExecuteReader();

            if (columns == null)
            {
                columnsBuilder.Append("[");
                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    // Each column descriptor uses the serialized name for both id and header, with
                    // a fixed width of 70; for example, {"id":"pid","header":"pid","width":70}.
                    columnsBuilder.AppendFormat("{{\"id\":{0},\"header\":{0},\"width\":70}}", JSON.Serialize(reader.GetName(i)));
                    if (i + 1 < reader.FieldCount)
                    {
                        columnsBuilder.Append(",");
                    }
                }
                columnsBuilder.Append("]");
                columns = columnsBuilder.ToString();
            }

            while (reader.Read())
            {
                resultBuilder.Append("{");
                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    // DBNull values become empty strings through ToString.
                    resultBuilder.AppendFormat("{0}:{1}", JSON.Serialize(reader.GetName(i)), JSON.Serialize(reader.GetValue(i).ToString()));
                    if (i + 1 < reader.FieldCount)
                    {
                        resultBuilder.Append(",");
                    }
                }

                // Every row ends with a comma; the comma after the last row is removed below.
                resultBuilder.Append("},");
            }

            reader.Close();
            connection.Close();

            // This replaces the final character only if it is a comma. With rows, the text ends in
            // }, and becomes }. With no rows, it is just [ and nothing changes, giving [].
            resultBuilder.Replace(",", "", resultBuilder.Length - 1, 1);

            resultBuilder.Append("]");

            return resultBuilder.ToString();
        }

        /// <summary>
        /// Writes all servers into one UTF-8 CSV buffer and sends it as an attachment named by fn.
        /// Each server's block starts with the server name on its own line, followed by a quoted
        /// header row.
        /// </summary>
        void IRunSQLProtocolImpl.exportQuery(WebServiceContext ctx, string session, string sids, string sql, string fn)
        {
            var userInfo = this.CheckSession(ctx, session, UserType.运维操作, UserType.联运操作, UserType.Operator);

            if (!checkQuerySQL(sql))
            {
                throw new ServiceException(2, "permission denied");
            }

            var buff = new MemoryStream();// 不要用using，下面会独立引用原始数据，字符转码用
            var writer = new StreamWriter(buff, Encoding.UTF8);

            List<ServerItem> servers = getServers(sids, ',');

            for (int n = 0; n < servers.Count; ++n)
            {
                var server = servers[n];

                writer.WriteLine(server.name);

                using MySqlConnection connection = openQueryConnection(server);

                MySqlCommand command = new MySqlCommand(sql, connection);
                command.CommandType = CommandType.Text;
                command.CommandText = sql;

                using MySqlDataReader reader = command.ExecuteReader();

                // header
                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    // Every field is wrapped in double quotes with embedded quotes doubled, so a
                    // value such as say "hi" is written as "say ""hi""" and commas inside values
                    // stay in one field.
                    writer.Write("\"{0}\"", reader.GetName(i).Replace("\"", "\"\""));
                    if (i + 1 < reader.FieldCount)
                    {
                        writer.Write(",");
                    }
                }
                writer.WriteLine();

                // data
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; ++i)
                    {
                        writer.Write("\"{0}\"", reader.GetValue(i).ToString().Replace("\"", "\"\""));
                        if (i + 1 < reader.FieldCount)
                        {
                            writer.Write(",");
                        }
                    }
                    writer.WriteLine();
                }

                reader.Close();
                connection.Close();
            }

            // Flush pushes the writer's pending characters into buff; without it, Position would
            // miss the tail of the data.
            writer.Flush();

            // Position is the number of bytes written, including the UTF-8 preamble the writer
            // emits at the start. GetBuffer can return a larger array than that, so only Position
            // bytes are copied.
            long length = buff.Position;
            var fileBuff = new byte[buff.Position];
            Array.Copy(buff.GetBuffer(), fileBuff, fileBuff.Length);

            var response = ctx.Response;
            // The file name is URL-encoded so it fits in the header; a space, for example, becomes
            // +.
            response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlEncode(fn)));
            response.ContentType = "application/csv";
            response.ContentLength64 = length;
            response.OutputStream.Write(fileBuff, 0, (int)length);

            // The response body is written directly, so this path closes the context itself
            // instead of going through SendResult.
            ctx.Close();
        }

        /// <summary>
        /// Unlike the two query paths, statements here pass through no keyword filter or read-only
        /// session, and only the two listed roles may call it.
        /// </summary>
        void IRunSQLProtocolImpl.runSQL(WebServiceContext ctx, string session, string sids, string sql)
        {
            var userInfo = this.CheckSession(ctx, session, UserType.联运操作, UserType.Operator);

            var servers = getServers(sids, ',');

            // An empty statement is answered with the text "none input" as a normal result, not as
            // an error; the server list has already been resolved by then.
            if (string.IsNullOrEmpty(sql))
            {
                string errString = "none input";
                ctx.SendResult(errString);
                return;
            }

            Exception lastError = null;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < servers.Count; ++i)
            {
                var server = servers[i];
                try
                {
                    int rowsAffected = ExecuteNonQuery(server, sql);
                    // The s suffix is added only when the count is above one, so both 0 and 1
                    // print "row".
                    sb.AppendLine(string.Format("Server: {0}  |  {1} row{2} affected", server.name, rowsAffected, rowsAffected > 1 ? "s" : string.Empty));
                    // Clearing lastError after a success means only back-to-back failures are
                    // compared.
                    lastError = null;
                }
                catch (Exception e)
                {
                    sb.AppendLine(string.Format("Server: {0}  |  Error:{1}", server.name, e.Message));
                    // Two consecutive servers failing with the same message stop the loop. For
                    // example, if servers 1 and 2 report the same connection error, server 3 is
                    // never tried. Differing messages let the loop continue.
                    if (lastError != null && lastError.Message == e.Message)
                    {
                        sb.AppendLine("interrupt......");
                        break;
                    }
                    lastError = e;
                }
            }

            // The caller receives one line per server attempted, plus "interrupt......" if the
            // loop stopped early.
            string ret = sb.ToString();
            ctx.SendResult(ret);
        }
    }
}
