using MiviRen;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;

namespace MiviRen
{
    partial class ManagementService : IRunSQLProtocolImpl
    {
        /// <summary>
        /// 检查SQL语句类型
        /// 允许:select
        /// 禁止:insert,update,delete,execute,create,alter,drop,truncate,lock tables
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private bool checkQuerySQL(string sql)
        {
            string sqllower = sql.ToLower();

            // 必须包含select关键字
            if (!sqllower.Contains("select"))
            {
                return false;
            }

            // 修改删除插入限制
            if (sqllower.Contains("insert") || sqllower.Contains("update") || sqllower.Contains("delete") || sqllower.Contains("execute"))
            {
                return false;
            }

            // 表操作限制
            if (sqllower.Contains("create") || sqllower.Contains("alter") || sqllower.Contains("drop") || sqllower.Contains("truncate"))
            {
                return false;
            }

            // 表锁定限制
            if (sqllower.Contains("lock tables"))
            {
                return false;
            }

            return true;
        }

        void IRunSQLProtocolImpl.runQuerySQL(WebServiceContext ctx, string session, string sids, string sql)
        {
            var userInfo = this.CheckSession(ctx, session, UserType.运维操作, UserType.联运操作, UserType.Operator);

            if (!checkQuerySQL(sql))
            {
                throw new ServiceException(2, "permission denied");
            }

            List<ServerItem> servers = getServers(sids, ',');

            var ret = new QueryRet();

            var results = new List<string>();
            ret.results = results;

            for (int i = 0; i < servers.Count; ++i)
            {
                var server = servers[i];

                string json = runQuerySQL(server, sql, ref ret.columns);
                results.Add(json);
            }

            ctx.SendResult(ret);
        }

        private string runQuerySQL(ServerItem server, string sql, ref string columns)
        {
            var columnsBuilder = new StringBuilder();
            var resultBuilder = new StringBuilder();

            resultBuilder.Append("[");

            MySqlConnection connection = new MySqlConnection(server.connectionString);
            connection.Open();

            MySqlCommand command = new MySqlCommand(sql, connection);
            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            MySqlDataReader reader = command.ExecuteReader();

            if (columns == null)
            {
                columnsBuilder.Append("[");
                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    columnsBuilder.AppendFormat("{{\"id\":\"{0}\",\"header\":\"{0}\",\"width\":70}}", reader.GetName(i));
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
                    resultBuilder.AppendFormat("\"{0}\":\"{1}\"", reader.GetName(i), reader.GetValue(i).ToString());
                    if (i + 1 < reader.FieldCount)
                    {
                        resultBuilder.Append(",");
                    }
                }

                resultBuilder.Append("},");
            }

            reader.Close();
            connection.Close();

            resultBuilder.Replace(",", "", resultBuilder.Length - 1, 1);

            resultBuilder.Append("]");

            return resultBuilder.ToString();
        }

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

                MySqlConnection connection = new MySqlConnection(server.connectionString);
                connection.Open();

                MySqlCommand command = new MySqlCommand(sql, connection);
                command.CommandType = CommandType.Text;
                command.CommandText = sql;

                MySqlDataReader reader = command.ExecuteReader();

                // header
                for (int i = 0; i < reader.FieldCount; ++i)
                {
                    writer.Write("\"{0}\"", reader.GetName(i));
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
                        writer.Write("\"{0}\"", reader.GetValue(i).ToString());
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

            writer.Flush();

            long length = buff.Position;
            var fileBuff = new byte[buff.Position];
            Array.Copy(buff.GetBuffer(), fileBuff, fileBuff.Length);

            var response = ctx.Response;
            response.AddHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", HttpUtility.UrlEncode(fn)));
            response.ContentType = "application/csv";
            response.ContentLength64 = length;
            response.OutputStream.Write(fileBuff, 0, (int)length);

            ctx.Close();
        }

        void IRunSQLProtocolImpl.runSQL(WebServiceContext ctx, string session, string sids, string sql)
        {
            var userInfo = this.CheckSession(ctx, session, UserType.联运操作, UserType.Operator);

            var servers = getServers(sids, ',');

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
                    sb.AppendLine(string.Format("Server: {0}  |  {1} row{2} affected", server.name, rowsAffected, rowsAffected > 1 ? "s" : string.Empty));
                    lastError = null;
                }
                catch (Exception e)
                {
                    sb.AppendLine(string.Format("Server: {0}  |  Error:{1}", server.name, e.Message));
                    if (lastError != null && lastError.Message == e.Message)
                    {
                        sb.AppendLine("interrupt......");
                        break;
                    }
                    lastError = e;
                }
            }

            string ret = sb.ToString();
            ctx.SendResult(ret);
        }
    }
}
