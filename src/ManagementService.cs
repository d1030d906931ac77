/*
 * Serves the management web API for CD-key gift packages and key codes, game-server database
 * access and player activities, all stored in MySQL. Each handler first calls CheckSession,
 * sometimes limited to UserType.运维操作 or UserType.联运操作. Most CD-key changes then write an
 * OperationLog entry. Each handler builds SQL by appending clauses with fixed @pN placeholders,
 * runs it through DatabaseMysql or a per-server helper, and answers with ctx.SendResult. The
 * per-server helpers use a ServerItem's own connectionString when it is set, and the default
 * DatabaseMysql connection otherwise. ICmdLine.SetConnectionString initializes that default
 * connection before the server list is loaded.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace MiviRen
{
	internal partial class ManagementService : ServiceBase,ICDKeyProtocolImpl, ICmdLine, IPlayerActivityProtocolImpl, IAnnounceProtocolImpl, IAuthProtocolImpl,
		 IPlayerFakeRechargeProtocolImpl, IPlayerMailProtocolImpl, IPlayerNoticeProtocolImpl,
		IPlatformProtocolImpl, IPlayerBanProtocolImpl, IPlayerOperationProtocolImpl,
		IPlayerQueryProtocolImpl, IPlayerRechargeProtocolImpl, IPlayerRetentionProtocolImpl,
		IRunSQLProtocolImpl, IServerProtocolImpl,IStatisticsProtocolImpl, ISuggestProtocolImpl, IUserProtocolImpl
	{
		/// <summary>
		/// Web service host created and launched by ICmdLine.Launch; it stays null until then.
		/// </summary>
		private WebServiceHolder _ws;
		private const string SALT = "YOUR_SALT_HERE";
		#region CDKey
		/// <summary>
		/// Adds a gift package row with the current database time. Returns false, without
		/// inserting, when CheckItemsFormation rejects the content string.
		/// </summary>
		void ICDKeyProtocolImpl.addCDKeyGift(WebServiceContext ctx, string session, int serial, string name, string desc, string content, int tag)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			// The log entry, including the caller's remote IP, is written before validation, so
			// rejected requests are logged too.
			OperationLog(info, "添加CDKey礼包", JSON.Serialize(new {
				serial,
				name,
				desc,
				content,
				tag,
				ip = ctx.Request.RemoteEndPoint.Address.ToString(),
			}));

			if (!CheckItemsFormation(content))
			{
				ctx.SendResult(false);
			}
			else
			{
				string sqlText = "insert into t_cdkey_reward(`serial`,`name`,`desc`,`content`,`tag`,`time`) values(@p0,@p1,@p2,@p3,@p4,now());";
				DatabaseMysql.ExecuteSQL(sqlText, serial,name,desc,content,tag);
				ctx.SendResult(true);
			}
		}

		/// <summary>
		/// Deletes every gift row with this serial and always answers true, even when no row
		/// matched.
		/// </summary>
		void ICDKeyProtocolImpl.deleteCDKeyGift(WebServiceContext ctx, string session, int serial)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			OperationLog(info, "删除CDKey礼包", JSON.Serialize(new {
				serial,
				ip = ctx.Request.RemoteEndPoint.Address.ToString(),
			}));
			string sqlText = "delete from t_cdkey_reward where `serial`=@p0;";
			DatabaseMysql.ExecuteSQL(sqlText, serial);
			ctx.SendResult(true);
		}

		/// <summary>
		/// Partial update: only the fields that were supplied are written, and serial selects the
		/// row.
		/// </summary>
		void ICDKeyProtocolImpl.modifyCDKeyGift(WebServiceContext ctx, string session, int serial, string name, string desc, string content, int? tag)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			OperationLog(info, "修改CDKey礼包", JSON.Serialize(new {
				serial,
				name,
				desc,
				content,
				tag,
				ip = ctx.Request.RemoteEndPoint.Address.ToString(),
			}));

			// With nothing to change, the statement would have no SET clause, so the request is
			// refused with false.
			if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(desc) && string.IsNullOrEmpty(content) && !tag.HasValue)
			{
				ctx.SendResult(false);
			}
			else
			{
				// Each column keeps a fixed placeholder number, so the full argument list can be
				// passed unchanged, and arguments for skipped columns are simply not referenced.
				string sqlText = "update t_cdkey_reward set ";
				if (!string.IsNullOrEmpty(name))
				{
					sqlText += "`name`=@p1,";
				}
				if (!string.IsNullOrEmpty(desc))
				{
					sqlText += "`desc`=@p2,";
				}
				if (!string.IsNullOrEmpty(content))
				{
					// Content is validated only when it is supplied; a bad value returns false
					// before any SQL runs, though the log entry already exists.
					if (!CheckItemsFormation(content))
					{
						ctx.SendResult(false);
						return;
					}
					sqlText += "`content`=@p3,";
				}
				// tag is appended last and without a trailing comma. When tag is absent, the comma
				// left by the previous clause is cut off instead. Example: with only name and desc
				// the text becomes "update t_cdkey_reward set `name`=@p1,`desc`=@p2 where
				// `serial`=@p0;".
				if (tag.HasValue)
				{
					sqlText += "`tag`=@p4";
				}
				else
				{
					sqlText = sqlText.Substring(0, sqlText.Length - 1);
				}
				sqlText += " where `serial`=@p0;";
				DatabaseMysql.ExecuteSQL(sqlText, serial,name,desc,content,tag);
				ctx.SendResult(true);
			}
		}

		/// <summary>
		/// Read-only search, so nothing is logged. Empty start or end strings mean no bound, and a
		/// non-empty string that DateTime.Parse cannot read throws a FormatException.
		/// </summary>
		void ICDKeyProtocolImpl.queryCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			DateTime? startTime = null;
			if (!string.IsNullOrEmpty(start))
			{
				startTime = DateTime.Parse(start);
			}
			DateTime? endTime = null;
			if (!string.IsNullOrEmpty(end))
			{
				endTime = DateTime.Parse(end);
			}
			List<CDKeyGiftData> items = this.queryCDKeyGift(serial, name, desc, content, tag, startTime, endTime);
			ctx.SendResult(items);
		}
		private List<CDKeyGiftData> queryCDKeyGift(int? serial, string name, string desc, string content, int? tag, DateTime? start, DateTime? end)
		{
			string sqlText = "select * from t_cdkey_reward where `serial`>0";
			if (serial.HasValue)
			{
				sqlText += " and `serial`=@p0";
			}
			if (!string.IsNullOrEmpty(name))
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p1";
			}
			if (!string.IsNullOrEmpty(desc))
			{
				desc = string.Format("%{0}%", desc);
				sqlText += " and `desc` like @p2";
			}
			if (!string.IsNullOrEmpty(content))
			{
				content = string.Format("%{0}%", content);
				sqlText += " and `content` like @p3";
			}
			if (tag.HasValue)
			{
				sqlText += " and `tag`=@p4";
			}
			if (start.HasValue)
			{
				sqlText += " and `time`>=@p5";
			}
			if (end.HasValue)
			{
				sqlText += " and `time`<=@p6";
			}
			sqlText += ";";
			return DatabaseMysql.QueryObjects<CDKeyGiftData>(sqlText, serial, name, desc, content, tag, start, end);
		}

		/// <summary>
		/// Uses the same filters and date parsing as the query handler, but streams the rows as a
		/// CSV download named fileName.
		/// </summary>
		void ICDKeyProtocolImpl.exportCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end, string fileName)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			DateTime? startTime = null;
			if (!string.IsNullOrEmpty(start))
			{
				startTime = DateTime.Parse(start);
			}
			DateTime? endTime = null;
			if (!string.IsNullOrEmpty(end))
			{
				endTime = DateTime.Parse(end);
			}
			List<CDKeyGiftData> list = this.queryCDKeyGift(serial, name, desc, content, tag, startTime, endTime);
			SendCSV<CDKeyGiftData>(ctx, list, fileName);
		}

		/// <summary>
		/// Imports key rows from an uploaded CSV in batches of 500. The result is true once every
		/// batch has been executed.
		/// </summary>
		void ICDKeyProtocolImpl.uploadCDKey(WebServiceContext ctx, string session)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			var codes = ParseCSV(ctx);
			int serial;
			// Requires at least one parsed row, because the first row is read unconditionally to
			// detect a header line.
			var v = codes[0];//用于判断csv文件是否有头部注释，只用看第一组数据中的第二个数值是否合法

			// A first row whose second column is not an integer is treated as a header and
			// dropped; data rows carry a numeric value there.
			if (!int.TryParse(v[1], out serial))
			{
				codes.RemoveAt(0);
			}
			addCDKey(codes, 500);
			ctx.SendResult(true);
		}

		/// <summary>
		/// Inserts rows as multi-row INSERT statements of up to step rows each, all on one opened
		/// connection. Each row must have at least three columns, read as code, type and serial.
		/// After each batch the optional delegate receives the running total of rows inserted.
		/// </summary>
		private void addCDKey(List<string[]> codes, ushort step = 500, SetProgressDelegate d = null)
		{
			int iCount = codes.Count;
			// An empty list opens no connection and inserts nothing.
			if (iCount != 0)
			{
				int inserted = 0;
				string format = "insert into t_cd_key(`code`,`type`,`serial`) values";
				StringBuilder sb = new StringBuilder();
				List<object> parameters = new List<object>();
				using (MySqlConnection conn = new MySqlConnection(DatabaseMysql.ConnectionString))
				{
					conn.Open();
					do
					{
						// Skip(inserted) advances through the list, so batch k covers rows k*step
						// to k*step+step-1.
						List<string[]> cds = codes.Skip(inserted).Take(step).ToList();
						inserted += cds.Count;
						foreach (string[] lcd in cds)
						{
							// Placeholders are numbered from the current parameter count. Two rows
							// therefore produce "(@p0,@p1,@p2),(@p3,@p4,@p5),".
							int index = parameters.Count;
							sb.AppendFormat("(@p{0},@p{1},@p{2}),", index, index + 1, index + 2);
							parameters.Add(lcd[0]);
							parameters.Add(lcd[1]);
							parameters.Add(lcd[2]);
						}
						// Turns the last row's trailing comma into the statement terminator.
						sb.Replace(',', ';', sb.Length - 1, 1);
						DatabaseMysql.ExecuteSQL(conn,format + sb.ToString(),parameters.ToArray());
						if (d != null)
						{
							d(inserted);
						}
						// Both buffers are cleared so the next batch numbers its placeholders from
						// @p0 again.
						sb.Clear();
						parameters.Clear();
					}
					while (inserted < iCount);
				}
			}
		}

		/// <summary>
		/// Same filters as the delete handler, but returns every matching key row; the export
		/// handler uses it.
		/// </summary>
		private List<CDKeyData> queryCDKey(int? serial, int? type, string code)
		{
			string sqlText = "select * from t_cd_key where `serial`>0";
			if (serial.HasValue)
			{
				sqlText += " and `serial`=@p0";
			}
			if (type.HasValue)
			{
				sqlText += " and type=@p1";
			}
			if (!string.IsNullOrEmpty(code))
			{
				sqlText += " and code=@p2";
			}
			sqlText += ";";
			return DatabaseMysql.QueryObjects<CDKeyData>(sqlText, serial, type, code);
		}

		void ICDKeyProtocolImpl.deleteCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			// Surrounding double quotes are stripped from the code, as CSV-quoted values may
			// arrive with them.
			code = code.Trim('"');
			// With no filter given, this deletes every key row whose serial is positive.
			string sqlText = "delete from t_cd_key where `serial`>0";
			if (serial.HasValue)
			{
				sqlText += " and `serial`=@p0";
			}
			if (type.HasValue)
			{
				sqlText += " and `type`=@p1";
			}
			if (!string.IsNullOrEmpty(code))
			{
				sqlText += " and `code`=@p2";
			}
			sqlText += ";";
			// The number of deleted rows is sent back as the result.
			int result = DatabaseMysql.ExecuteNonQuery(sqlText, serial, type, code);
			ctx.SendResult(result);
		}

		/// <summary>
		/// Without a code, returns one summary row per (serial, type) pair with its key count. With
		/// a code, returns the matching key rows themselves.
		/// </summary>
		void ICDKeyProtocolImpl.queryCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code)
		{
			var info = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
			List<CDKeyData> list = new List<CDKeyData>();
			if (string.IsNullOrEmpty(code))
			{
				string sqlText = "select `serial`,`type`,count(code) as `count` from t_cd_key where `serial`>0";
				if (serial.HasValue)
				{
					sqlText += " and `serial`=@p0";
				}
				if (type.HasValue)
				{
					sqlText += " and `type`=@p1";
				}
				sqlText += " group by `serial`,`type`;";
				// All three arguments are always passed, so @p0..@p2 line up in both branches
				// whichever filters were appended.
				List<CDKeyData> result = DatabaseMysql.QueryObjects<CDKeyData>(sqlText, serial, type, code);
				list.AddRange(result);
			}
			else
			{
				string sqlText = "select * from t_cd_key where `code`=@p2";
				if (serial.HasValue)
				{
					sqlText += " and `serial`=@p0";
				}
				if (type.HasValue)
				{
					sqlText += " and `type`=@p1";
				}
				sqlText += ";";
				List<CDKeyData> result = DatabaseMysql.QueryObjects<CDKeyData>(sqlText, serial, type, code);
				list.AddRange(result);
			}
			ctx.SendResult(list);
		}

		/// <summary>
		/// Exports the full key rows matching the filters as a CSV named fileName.
		/// </summary>
		void ICDKeyProtocolImpl.exportCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code, string fileName)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			List<CDKeyData> items = this.queryCDKey(serial, type, code);
			SendCSV<CDKeyData>(ctx, items, fileName);
		}
		#endregion

		/// <summary>
		/// Forwards to the base connection routine, passing null for its fourth argument.
		/// </summary>
		Task ICmdLine.ConnectServiceManager(string uri, int port, string sessionId)
		{
			return base.ConnectServiceManager(uri, port, sessionId, null);
		}

		/// <summary>
		/// Builds the web service host, registers the host URL, this object as the handler set and
		/// the static folder, then launches it. The service is reported as Opened only after Launch
		/// returns.
		/// </summary>
		void ICmdLine.Launch(string host, string folder)
		{
			Log.Info("launch webservice...");
			_ws = new WebServiceHolder();
			_ws.AddHostUrl(host);
			_ws.AddService(this);
			_ws.AddFolder(folder);
			_ws.Launch();
			UpdateStatus(ServiceStatus.Opened);
		}

		/// <summary>
		/// DatabaseMysql is initialized before loadServers runs, so the server list is loaded after
		/// the default connection string is in place.
		/// </summary>
		void ICmdLine.SetConnectionString(string connString)
		{
			DatabaseMysql.Initialize(connString);
			loadServers();
		}

		void ICmdLine.LoadServers()
		{
			loadServers();
		}

		/// <summary>
		/// Runs a scalar query against the server's own database, or the default one. A DBNull
		/// result becomes default(T), such as 0 for int. Any other value is converted with
		/// Convert.ChangeType, so a long count of 42 becomes int 42.
		/// </summary>
		private static T ExecuteScalar<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			T result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				object obj = DatabaseMysql.ExecuteScalarUseConn(server.connectionString, sqlText, parameters);
				if (obj == DBNull.Value)
				{
					result = default(T);
				}
				else
				{
					result = (T)Convert.ChangeType(obj, typeof(T));
				}
			}
			else
			{
				object obj = DatabaseMysql.ExecuteScalar(sqlText, parameters);
				if (obj == DBNull.Value)
				{
					result = default(T);
				}
				else
				{
					result = (T)Convert.ChangeType(obj, typeof(T));
				}
			}
			return result;
		}
		/// <summary>
		/// Awaiting counterpart of ExecuteScalar with the same connection choice and DBNull
		/// handling.
		/// </summary>
		private static async Task<T> ExecuteScalarAsync<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			T result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				object obj = await DatabaseMysql.ExecuteScalarUseConnAsync(server.connectionString, sqlText, parameters);
				if (obj == DBNull.Value)
				{
					result = default(T);
				}
				else
				{
					result = (T)Convert.ChangeType(obj, typeof(T));
				}
			}
			else
			{
				object obj = await DatabaseMysql.ExecuteScalarAsync(sqlText, parameters);
				if (obj == DBNull.Value)
				{
					result = default(T);
				}
				else
				{
					result = (T)Convert.ChangeType(obj, typeof(T));
				}
			}
			return result;
		}

		/// <summary>
		/// Maps result rows to new T instances, using the server's connection string when present.
		/// </summary>
		private static List<T> QueryObjects<T>(ServerItem server, string sqlText, params object[] parameters) where T : new()
		{
			List<T> result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = DatabaseMysql.QueryObjectsUseConn<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.QueryObjects<T>(sqlText, parameters);
			}
			return result;
		}
		private static async Task<List<T>> QueryObjectsAsync<T>(ServerItem server, string sqlText, params object[] parameters) where T : new()
		{
			List<T> result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = await DatabaseMysql.QueryObjectsUseConnAsync<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = await DatabaseMysql.QueryObjectsAsync<T>(sqlText, parameters);
			}
			return result;
		}

		/// <summary>
		/// Runs a statement without reading a result, using the same connection choice.
		/// </summary>
		private static void ExecuteSQL(ServerItem server, string sqlText, params object[] parameters)
		{
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				DatabaseMysql.ExecuteSQLUseConn(server.connectionString, sqlText, parameters);
			}
			else
			{
				DatabaseMysql.ExecuteSQL(sqlText, parameters);
			}
		}
		private static async Task ExecuteSQLAsync(ServerItem server, string sqlText, params object[] parameters)
		{
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				await DatabaseMysql.ExecuteSQLUseConnAsync(server.connectionString, sqlText, parameters);
			}
			else
			{
				await DatabaseMysql.ExecuteSQLAsync(sqlText, parameters);
			}
		}

		/// <summary>
		/// Returns the values produced by the query as a List&lt;T&gt;, using the same connection
		/// choice.
		/// </summary>
		private static List<T> QueryValues<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			List<T> result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = DatabaseMysql.QueryValuesUseConn<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.QueryValues<T>(sqlText, parameters);
			}
			return result;
		}
		private static async Task<List<T>> QueryValuesAsync<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			List<T> result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = await DatabaseMysql.QueryValuesUseConnAsync<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = await DatabaseMysql.QueryValuesAsync<T>(sqlText, parameters);
			}
			return result;
		}

		/// <summary>
		/// Returns the affected-row count reported by DatabaseMysql.
		/// </summary>
		private static int ExecuteNonQuery(ServerItem server, string sqlText, params object[] parameters)
		{
			int result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = DatabaseMysql.ExecuteNonQueryUseConn(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.ExecuteNonQuery(sqlText, parameters);
			}
			return result;
		}
		/// <summary>
		/// Returns the DatabaseMysql task directly rather than awaiting it, so any failure surfaces
		/// when the caller awaits.
		/// </summary>
		private static Task<int> ExecuteNonQueryAsync(ServerItem server, string sqlText, params object[] parameters)
		{
			Task<int> result;
			if (!string.IsNullOrEmpty(server.connectionString))
			{
				result = DatabaseMysql.ExecuteNonQueryUseConnAsync(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.ExecuteNonQueryAsync(sqlText, parameters);
			}
			return result;
		}
		/// <summary>
		/// Builds a WHERE clause by concatenating the integer values as literals. "id&gt;=0" lets
		/// each filter start with AND. Example: sid 3 and state 1 give "WHERE id&gt;=0 AND sid=3
		/// AND state=1".
		/// </summary>
		private string GetCondition(int? sid, int? type, int? state)
		{
			string condition = "WHERE id>=0";
			if (sid.HasValue)
			{
				condition = condition + " AND sid=" + sid.Value.ToString();
			}
			if (type.HasValue)
			{
				condition = condition + " AND type=" + type.Value.ToString();
			}
			if (state.HasValue)
			{
				condition = condition + " AND state=" + state.Value.ToString();
			}
			return condition;
		}

		/// <summary>
		/// A positive sid counts one server's activities; a null or non-positive sid sums the
		/// counts across every entry in Servers.
		/// </summary>
		void IPlayerActivityProtocolImpl.count(WebServiceContext ctx, string session, int? sid, int? type, int? state)
		{
			var info = CheckSession(ctx, session);
			int total;
			if(sid != null && sid > 0)
			{
				var server = getServer(sid.Value);
				total = count(server, type, state);
			}
			else
			{
				total = count(Servers, type, state);
			}
			ctx.SendResult(total);
		}
		/// <summary>
		/// Same count query as count(ServerItem, ...), with the server's own sid always included in
		/// the condition.
		/// </summary>
		private int countAsync(ServerItem server, int? type, int? state)
		{
			string condition = GetCondition(server.sid, type, state);
			string sqlText = string.Format("SELECT count(*) FROM t_activities {0};", condition);
			return ExecuteScalar<int>(server, sqlText);
		}
		/// <summary>
		/// Adds up the per-server counts of countAsync(ServerItem, ...) in list order.
		/// </summary>
		private int countAsync(List<ServerItem> servers, int? type, int? state)
		{
			int num = 0;
			int i = 0;
			int count = servers.Count;
			while (i < count)
			{
				num += countAsync(servers[i], type, state);
				i++;
			}
			return num;
		}
		/// <summary>
		/// Counts one server's activities, restricted to that server's sid plus any type and state
		/// filter.
		/// </summary>
		private int count(ServerItem server, int? type, int? state)
		{
			string condition = GetCondition(server.sid, type, state);
			string sqlText = string.Format("SELECT count(*) FROM t_activities {0};", condition);
			return ExecuteScalar<int>(server, sqlText);
		}
		/// <summary>
		/// Sums the per-server counts; an empty list gives 0.
		/// </summary>
		private int count(List<ServerItem> servers, int? type, int? state)
		{
			int num = 0;
			int i = 0;
			int total = servers.Count;
			while (i < total)
			{
				num += count(servers[i], type, state);
				i++;
			}
			return num;
		}

		/// <summary>
		/// Gathers the activities, reverses them when asked, then pages them. Paging comes after
		/// the reversal, so reverse=true, start=0, count=10 yields the last ten rows of the
		/// gathered order.
		/// </summary>
		void IPlayerActivityProtocolImpl.get(WebServiceContext ctx, string session, int? sid, int? type, int? state, bool reverse, int start, int count)
		{
			var info = CheckSession(ctx, session);
			List<ActivityInfo> items;
			if (sid != null && sid > 0)
			{
				ServerItem server = getServer(sid.Value);
				items = get(server, type, state, "");
			}
			else
			{
				items = get(Servers, type, state, "");
			}
			if (reverse)
			{
				items.Reverse();
			}
			ctx.SendResult(items.Skip(start).Take(count).ToList());
		}
		/// <summary>
		/// sids is a comma-separated server list. The rows from each server are concatenated in
		/// list order, with no paging.
		/// </summary>
		void IPlayerActivityProtocolImpl.getActivityAsync(WebServiceContext ctx, string session, string sids, string name, int? type, int? state)
		{
            var info = CheckSession(ctx, session);
			List<ServerItem> servers = getServers(sids, ',');
			List<ActivityInfo> items = getAsync(servers, type, state, name);
			ctx.SendResult(items);
		}
		/// <summary>
		/// Filters by the server's own sid plus any type, state and name substring. The name is
		/// wrapped as "%name%" for LIKE.
		/// </summary>
		private List<ActivityInfo> getAsync(ServerItem server, int? type, int? state, string name)
		{
			string sqlText = "SELECT * FROM t_activities where `sid`=@p0";
			if (type.HasValue)
			{
				sqlText += " and `type`=@p1";
			}
			if (state.HasValue)
			{
				sqlText += " and `state`=@p2";
			}
			if (!string.IsNullOrEmpty(name))
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p3";
			}
			sqlText += ";";
			return QueryObjects<ActivityInfo>(server, sqlText, server.sid, type, state, name);
		}

		/// <summary>
		/// Concatenates the per-server results in the order the servers are listed.
		/// </summary>
		private List<ActivityInfo> getAsync(List<ServerItem> servers, int? type, int? state, string name)
		{
			List<ActivityInfo> list = new List<ActivityInfo>();
			int count = servers.Count;
            for (int i = 0; i < count; i++)
            {
                List<ActivityInfo> items = getAsync(servers[i], type, state, name);
                list.AddRange(items);
            }
            return list;
		}
		/// <summary>
		/// Same query as getAsync(ServerItem, ...); the paging handler calls it with an empty name,
		/// so no LIKE clause is added there.
		/// </summary>
		private List<ActivityInfo> get(ServerItem server, int? type, int? state, string name)
		{
			string sqlText = "SELECT * FROM t_activities where `sid`=@p0";
			if (type.HasValue)
			{
				sqlText += " and `type`=@p1";
			}
			if (state.HasValue)
			{
				sqlText += " and `state`=@p2";
			}
			if (!string.IsNullOrEmpty(name))
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p3";
			}
			sqlText += ";";
			return QueryObjects<ActivityInfo>(server, sqlText, server.sid, type, state, name);
		}
		/// <summary>
		/// Concatenates each server's rows in list order.
		/// </summary>
		private List<ActivityInfo> get(List<ServerItem> servers, int? type, int? state, string name)
		{
			List<ActivityInfo> list = new List<ActivityInfo>();
			int count = servers.Count;
			for (int i = 0; i < count; i++)
			{
				List<ActivityInfo> items = get(servers[i], type, state, name);
				list.AddRange(items);
			}
			return list;
		}

		/// <summary>
		/// Throws ServiceException 200 when end is not after start, or when end is already past.
		/// Example: start 10:00 and end 09:00 fails the first test.
		/// </summary>
		private void checkActivityTime(DateTime start, DateTime end)
		{
			if (end <= start)
			{
				Log.Error("invalid time:start:{0},end:{1}", start, end);
				throw new ServiceException(200, "invalid time");
			}
			if (end <= DateTime.Now)
			{
				Log.Error("no longer effective activity:end:{0},now:{1}", end, DateTime.Now);
				throw new ServiceException(200, "no longer effective activity");
			}
		}
		private bool checkNewActivity(ServerItem server, int type, DateTime start, DateTime end, bool throwConflictException = true)
		{
			bool conflict = false;
			string sqlText = "select * from t_activities where sid=@p0 and type=@p1 and start<=@p2 and end>=@p3;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, server.sid, type, end, start);
			if (list.Count != 0)
			{
				conflict = true;
				Log.Error("activity conflict:sid:{0},type:{1},start:{2},exist:{3}", server.sid, type, start, list[0].id);
				if (throwConflictException)
				{
					throw new ServiceException(201, "activity conflict");
				}
			}
			return conflict;
		}
		/// <summary>
		/// Same overlap test as checkNewActivity, but it always throws 201 on conflict.
		/// </summary>
		private void checkNewActivityAsync(ServerItem server, int type, DateTime start, DateTime end)
		{
			string sqlText = "select * from t_activities where sid=@p0 and type=@p1 and start<=@p2 and end>=@p3;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, server.sid, type, end, start);
			if (list.Count != 0)
			{
				Log.Error("activity conflict:sid:{0},type:{1},start:{2},exist:{3}", server.sid, type, start, list[0].id);
				throw new ServiceException(201, "activity conflict");
			}
		}
		/// <summary>
		/// Returns this server's earliest-starting activity of the type whose state is 0 or 1, or
		/// null if there is none. The start and end arguments are not part of the query.
		/// </summary>
		private ActivityInfo queryFirstStartedOrWillStartActivityInfoByType(ServerItem server, int type, DateTime start, DateTime end)
		{
			string sqlText = "select * from t_activities where sid=@p0 and `type`=@p1 and (state=0 or state=1) order by `start` asc;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, server.sid, type);
			ActivityInfo result;
			if (list.Count == 0)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}
		private ActivityInfo queryFirstStartedOrWillStartActivityInfoByTypeAsync(ServerItem server, int type, DateTime start, DateTime end)
		{
			string sqlText = "select * from t_activities where sid=@p0 and `type`=@p1 and (state=0 or state=1) order by `start` asc;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, server.sid, type);
			ActivityInfo result;
			if (list.Count == 0)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}

		/// <summary>
		/// Looks up a single activity by id, without filtering on sid; null if absent.
		/// </summary>
		private ActivityInfo queryActivityInfoById(ServerItem server, int id)
		{
			string sqlText = "select * from t_activities where id=@p0;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, id);
			ActivityInfo result;
			if (list.Count == 0)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}
		private ActivityInfo queryActivityInfoByIdAsync(ServerItem server, int id)
		{
			string sqlText = "select * from t_activities where id=@p0;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, id);
			ActivityInfo result;
			if (list.Count == 0)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}

		/// <summary>
		/// Order matters: the times and the uploaded event data are checked, then the conflict
		/// check throws before anything is inserted.
		/// </summary>
		void IPlayerActivityProtocolImpl.add(WebServiceContext ctx, string session, int sid, int type, string name, int sort, int p0, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = this.parseEventData(ctx, type);
			ServerItem server = getServer(sid);
			checkNewActivity(server, type, start, end, true);
			this.addActivityAsync(server, type, name, sort, p0, start, end, file);
			ctx.SendResult(true);
		}
		void IPlayerActivityProtocolImpl.addActivityAsync(WebServiceContext ctx, string session, int sid, int type, string name, int sort, int p0, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = this.parseEventData(ctx, type);
			ServerItem server = getServer(sid);
			this.checkNewActivity(server, type, start, end, true);
			addActivityAsync(server, type, name, sort, p0, start, end, file);
			ctx.SendResult(true);
		}

		/// <summary>
		/// Every server is checked for conflicts before any insert. A conflict on any listed server
		/// therefore aborts the whole batch with no rows written.
		/// </summary>
		void IPlayerActivityProtocolImpl.addActivityBatchAsync(WebServiceContext ctx, string session, string sids, int type, string name, int sort, int p0, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = this.parseEventData(ctx, type);
			List<ServerItem> servers = this.getServers(sids, ',');
			int i = 0;
			int count = servers.Count;
			while (i < count)
			{
				this.checkNewActivityAsync(servers[i], type, start, end);
				i++;
			}
			int j = 0;
			int count2 = servers.Count;
			while (j < count2)
			{
				this.addActivityAsync(servers[j], type, name, sort, p0, start, end, file);
				j++;
			}
			ctx.SendResult(true);
		}
		/// <summary>
		/// New activities are stored with state 0 and modify 1, and the parsed event data goes into
		/// content.
		/// </summary>
		private void addActivityAsync(ServerItem server, int type, string name, int sort, int p0, DateTime start, DateTime end, string file)
		{
			string sqlText = "insert into t_activities(`sid`,`type`,`name`,`sort`,`p0`,`start`,`end`,`state`,`content`,`modify`) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9);";
			ExecuteSQL(server, sqlText, server.sid, type, name, sort, p0, start, end, 0, file, 1);
		}

		/// <summary>
		/// Event data is parsed only for multipart requests; otherwise file stays null. The target
		/// is the earliest active or pending activity of the type, and false is returned when there
		/// is none.
		/// </summary>
		void IPlayerActivityProtocolImpl.modify(WebServiceContext ctx, string session, int type, int sid, int? sort, int? p0, string name, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			ServerItem server = getServer(sid);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = null;
			if (ctx.RequestFormat == WSMessageFormat.MultipartFormData)
			{
				file = this.parseEventData(ctx, type);
			}
			ActivityInfo item = this.queryFirstStartedOrWillStartActivityInfoByType(server, type, start, end);
			if (item == null)
			{
				ctx.SendResult(false);
			}
			else
			{
				this.modifyActivity(server, item, sort, p0, name, start, end, file);
				ctx.SendResult(true);
			}
		}
	}
}
