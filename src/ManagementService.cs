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
		private WebServiceHolder _ws;
		private const string SALT = "YOUR_SALT_HERE";
		#region CDKey
		void ICDKeyProtocolImpl.addCDKeyGift(WebServiceContext ctx, string session, int serial, string name, string desc, string content, int tag)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			OperationLog(info, "添加CDKey礼包", JSON.Serialize(new {
				serial,
				name,
				desc,
				content,
				tag,
				ip = ctx.Request.RemoteEndPoint.Address.ToString(),
			}));

			var result = CheckItemsFormation(content);
			if (!result)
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

			var arg = string.IsNullOrEmpty(name) && string.IsNullOrEmpty(desc) && string.IsNullOrEmpty(content) && !tag.HasValue;
			if (arg)
			{
				ctx.SendResult(false);
			}
			else
			{
				string sqlText = "update t_cdkey_reward set ";
				var flag = !string.IsNullOrEmpty(name);
				if (flag)
				{
					sqlText += "`name`=@p1,";
				}
				var flag2 = !string.IsNullOrEmpty(desc);
				if (flag2)
				{
					sqlText += "`desc`=@p2,";
				}
				var flag3 = !string.IsNullOrEmpty(content);
				if (flag3)
				{
					var result = CheckItemsFormation(content);
					if (!result)
					{
						ctx.SendResult(false);
						return;
					}
					sqlText += "`content`=@p3,";
				}
				var flag4 = tag.HasValue;
				if (flag4)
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

		void ICDKeyProtocolImpl.queryCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			DateTime? startTime = default(DateTime?);
			var flag = !string.IsNullOrEmpty(start);
			if (flag)
			{
				startTime = new DateTime?(DateTime.Parse(start));
			}
			DateTime? endTime = default(DateTime?);
			var flag2 = !string.IsNullOrEmpty(end);
			if (flag2)
			{
				endTime = new DateTime?(DateTime.Parse(end));
			}
			List<CDKeyGiftData> items = this.queryCDKeyGift(serial, name, desc, content, tag, startTime, endTime);
			ctx.SendResult(items);
		}
		private List<CDKeyGiftData> queryCDKeyGift(int? serial, string name, string desc, string content, int? tag, DateTime? start, DateTime? end)
		{
			string sqlText = "select * from t_cdkey_reward where `serial`>0";
			var flag = serial.HasValue;
			if (flag)
			{
				sqlText += " and `serial`=@p0";
			}
			var flag2 = !string.IsNullOrEmpty(name);
			if (flag2)
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p1";
			}
			var flag3 = !string.IsNullOrEmpty(desc);
			if (flag3)
			{
				desc = string.Format("%{0}%", desc);
				sqlText += " and `desc` like @p2";
			}
			var flag4 = !string.IsNullOrEmpty(content);
			if (flag4)
			{
				content = string.Format("%{0}%", content);
				sqlText += " and `content` like @p3";
			}
			var flag5 = tag.HasValue;
			if (flag5)
			{
				sqlText += " and `tag`=@p4";
			}
			var flag6 = start.HasValue;
			if (flag6)
			{
				sqlText += " and `time`>=@p5";
			}
			var flag7 = end.HasValue;
			if (flag7)
			{
				sqlText += " and `time`<=@p6";
			}
			sqlText += ";";
			return DatabaseMysql.QueryObjects<CDKeyGiftData>(sqlText, serial, name, desc, content, tag, start, end);
		}

		void ICDKeyProtocolImpl.exportCDKeyGift(WebServiceContext ctx, string session, int? serial, string name, string desc, string content, int? tag, string start, string end, string fileName)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			DateTime? startTime = default(DateTime?);
			var flag = !string.IsNullOrEmpty(start);
			if (flag)
			{
				startTime = new DateTime?(DateTime.Parse(start));
			}
			DateTime? endTime = default(DateTime?);
			var flag2 = !string.IsNullOrEmpty(end);
			if (flag2)
			{
				endTime = new DateTime?(DateTime.Parse(end));
			}
			List<CDKeyGiftData> list = this.queryCDKeyGift(serial, name, desc, content, tag, startTime, endTime);
			SendCSV<CDKeyGiftData>(ctx, list, fileName);
		}

		void ICDKeyProtocolImpl.uploadCDKey(WebServiceContext ctx, string session)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			var codes = ParseCSV(ctx);
			int serial;
			var v = codes[0];//用于判断csv文件是否有头部注释，只用看第一组数据中的第二个数值是否合法

			var arg = !int.TryParse(v[1], out serial);
			if (arg)
			{
				codes.RemoveAt(0);
			}
			addCDKey(codes, 500);
			ctx.SendResult(true);
		}

		private void addCDKey(List<string[]> codes, ushort step = 500, SetProgressDelegate d = null)
		{
			int iCount = codes.Count;
			bool flag = iCount != 0;
			if (flag)
			{
				int num = 0;
				string format = "insert into t_cd_key(`code`,`type`,`serial`) values";
				StringBuilder sb = new StringBuilder();
				List<object> parameters = new List<object>();
				using (MySqlConnection conn = new MySqlConnection(DatabaseMysql.ConnectionString))
				{
					conn.Open();
					int num2;
					do
					{
						List<string[]> cds = codes.Skip(num).Take(step).ToList<string[]>();
						num += cds.Count<string[]>();
						foreach (string[] lcd in cds)
						{
							int index = parameters.Count;
							sb.AppendFormat("(@p{0},@p{1},@p{2}),", index, index + 1, index + 2);
							parameters.Add(lcd[0]);
							parameters.Add(lcd[1]);
							parameters.Add(lcd[2]);
						}
						sb.Replace(',', ';', sb.Length - 1, 1);
						DatabaseMysql.ExecuteSQL(conn,format + sb.ToString(),parameters.ToArray());
						if (d != null)
						{
							d(num);
						}
						sb.Clear();
						parameters.Clear();
						num2 = num;
					}
					while (num2 < iCount);
				}
			}
		}

		private List<CDKeyData> queryCDKey(int? serial, int? type, string code)
		{
			string sqlText = "select * from t_cd_key where `serial`>0";
			var flag = serial.HasValue;
			if (flag)
			{
				sqlText += " and `serial`=@p0";
			}
			var flag2 = type.HasValue;
			if (flag2)
			{
				sqlText += " and type=@p1";
			}
			var flag3 = !string.IsNullOrEmpty(code);
			if (flag3)
			{
				sqlText += " and code=@p2";
			}
			sqlText += ";";
			return DatabaseMysql.QueryObjects<CDKeyData>(sqlText, serial, type, code);
		}

		void ICDKeyProtocolImpl.deleteCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			code = code.Trim(new char[]
			{
				'"'
			});
			string sqlText = "delete from t_cd_key where `serial`>0";
			bool flag = serial.HasValue;
			if (flag)
			{
				sqlText += " and `serial`=@p0";
			}
			bool flag2 = type.HasValue;
			if (flag2)
			{
				sqlText += " and `type`=@p1";
			}
			bool flag3 = !string.IsNullOrEmpty(code);
			if (flag3)
			{
				sqlText += " and `code`=@p2";
			}
			sqlText += ";";
			int result = DatabaseMysql.ExecuteNonQuery(sqlText, serial, type, code);
			ctx.SendResult(result);
		}

		void ICDKeyProtocolImpl.queryCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code)
		{
			var info = CheckSession(ctx, session, UserType.运维操作, UserType.联运操作);
			List<CDKeyData> list = new List<CDKeyData>();
			bool flag = string.IsNullOrEmpty(code);
			if (flag)
			{
				string sqlText = "select `serial`,`type`,count(code) as `count` from t_cd_key where `serial`>0";
				bool flag2 = serial.HasValue;
				if (flag2)
				{
					sqlText += " and `serial`=@p0";
				}
				bool flag3 = type.HasValue;
				if (flag3)
				{
					sqlText += " and `type`=@p1";
				}
				sqlText += " group by `serial`,`type`;";
				List<CDKeyData> result = DatabaseMysql.QueryObjects<CDKeyData>(sqlText, serial, type, code);
				list.AddRange(result);
			}
			else
			{
				string sqlText2 = "select * from t_cd_key where `code`=@p2";
				bool flag4 = serial.HasValue;
				if (flag4)
				{
					sqlText2 += " and `serial`=@p0";
				}
				bool flag5 = type.HasValue;
				if (flag5)
				{
					sqlText2 += " and `type`=@p1";
				}
				sqlText2 += ";";
				List<CDKeyData> result2 = DatabaseMysql.QueryObjects<CDKeyData>(sqlText2, new object[]
				{
					serial,
					type,
					code
				});
				list.AddRange(result2);
			}
			ctx.SendResult(list);
		}

		void ICDKeyProtocolImpl.exportCDKey(WebServiceContext ctx, string session, int? serial, int? type, string code, string fileName)
		{
			var info = CheckSession(ctx, session, UserType.运维操作,UserType.联运操作);
			List<CDKeyData> items = this.queryCDKey(serial, type, code);
			SendCSV<CDKeyData>(ctx, items, fileName);
		}
		#endregion

		Task ICmdLine.ConnectServiceManager(string uri, int port, string sessionId)
		{
			return base.ConnectServiceManager(uri, port, sessionId, null);
		}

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

		void ICmdLine.SetConnectionString(string connString)
		{
			DatabaseMysql.Initialize(connString);
			loadServers();
		}

		void ICmdLine.LoadServers()
		{
			loadServers();
		}

		private static T ExecuteScalar<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			T result;
			if (flag)
			{
				object obj = DatabaseMysql.ExecuteScalarUseConn(server.connectionString, sqlText, parameters);
				bool flag2 = obj == DBNull.Value;
				if (flag2)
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
				bool flag3 = obj == DBNull.Value;
				if (flag3)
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
		private static async Task<T> ExecuteScalarAsync<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			T result2;
			if (flag)
			{
				object obj = await DatabaseMysql.ExecuteScalarUseConnAsync(server.connectionString, sqlText, parameters);
				object result = obj;
				obj = null;
				if (result == DBNull.Value)
				{
					result2 = default(T);
				}
				else
				{
					result2 = (T)Convert.ChangeType(result, typeof(T));
				}
			}
			else
			{
				object obj2 = await DatabaseMysql.ExecuteScalarAsync(sqlText, parameters);
				object result = obj2;
				obj2 = null;
				if (result == DBNull.Value)
				{
					result2 = default(T);
				}
				else
				{
					result2 = (T)Convert.ChangeType(result, typeof(T));
				}
			}
			return result2;
		}

		private static List<T> QueryObjects<T>(ServerItem server, string sqlText, params object[] parameters) where T : new()
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			List<T> result;
			if (flag)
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
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			List<T> result;
			if (flag)
			{
				result = await DatabaseMysql.QueryObjectsUseConnAsync<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = await DatabaseMysql.QueryObjectsAsync<T>(sqlText, parameters);
			}
			return result;
		}

		private static void ExecuteSQL(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			if (flag)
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
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			if (flag)
			{
				await DatabaseMysql.ExecuteSQLUseConnAsync(server.connectionString, sqlText, parameters);
			}
			else
			{
				await DatabaseMysql.ExecuteSQLAsync(sqlText, parameters);
			}
		}

		private static List<T> QueryValues<T>(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			List<T> result;
			if (flag)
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
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			List<T> result;
			if (flag)
			{
				result = await DatabaseMysql.QueryValuesUseConnAsync<T>(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = await DatabaseMysql.QueryValuesAsync<T>(sqlText, parameters);
			}
			return result;
		}

		private static int ExecuteNonQuery(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			int result;
			if (flag)
			{
				result = DatabaseMysql.ExecuteNonQueryUseConn(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.ExecuteNonQuery(sqlText, parameters);
			}
			return result;
		}
		private static Task<int> ExecuteNonQueryAsync(ServerItem server, string sqlText, params object[] parameters)
		{
			bool flag = !string.IsNullOrEmpty(server.connectionString);
			Task<int> result;
			if (flag)
			{
				result = DatabaseMysql.ExecuteNonQueryUseConnAsync(server.connectionString, sqlText, parameters);
			}
			else
			{
				result = DatabaseMysql.ExecuteNonQueryAsync(sqlText, parameters);
			}
			return result;
		}
		private string GetCondition(int? sid, int? type, int? state)
		{
			string text = "WHERE id>=0";
			bool flag = sid.HasValue;
			if (flag)
			{
				text = text + " AND sid=" + sid.Value.ToString();
			}
			bool flag2 = type.HasValue;
			if (flag2)
			{
				text = text + " AND type=" + type.Value.ToString();
			}
			bool flag3 = state.HasValue;
			if (flag3)
			{
				text = text + " AND state=" + state.Value.ToString();
			}
			return text;
		}

		void IPlayerActivityProtocolImpl.count(WebServiceContext ctx, string session, int? sid, int? type, int? state)
		{
			var info = CheckSession(ctx, session);
			int num;
			if(sid != null && sid > 0)
			{
				var server = getServer(sid.Value);
				num = count(server, type, state);
			}
			else
			{
				num = count(Servers, type, state);
			}
			ctx.SendResult(num);
		}
		private int countAsync(ServerItem server, int? type, int? state)
		{
			string condition = GetCondition(server.sid, type, state);
			string sqlText = string.Format("SELECT count(*) FROM t_activities {0};", condition);
			return ExecuteScalar<int>(server, sqlText, new object[0]);
		}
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
		private int count(ServerItem server, int? type, int? state)
		{
			string condition = GetCondition(server.sid, type, state);
			string sqlText = string.Format("SELECT count(*) FROM t_activities {0};", condition);
			return ExecuteScalar<int>(server, sqlText, new object[0]);
		}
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
		void IPlayerActivityProtocolImpl.getActivityAsync(WebServiceContext ctx, string session, string sids, string name, int? type, int? state)
		{
            var info = CheckSession(ctx, session);
			List<ServerItem> servers = getServers(sids, new char[]
			{
				','
			});
			List<ActivityInfo> items = getAsync(servers, type, state, name);
			ctx.SendResult(items);
		}
		private List<ActivityInfo> getAsync(ServerItem server, int? type, int? state, string name)
		{
			string sqlText = "SELECT * FROM t_activities where `sid`=@p0";
			bool flag = type.HasValue;
			if (flag)
			{
				sqlText += " and `type`=@p1";
			}
			bool flag2 = state.HasValue;
			if (flag2)
			{
				sqlText += " and `state`=@p2";
			}
			bool flag3 = !string.IsNullOrEmpty(name);
			if (flag3)
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p3";
			}
			sqlText += ";";
			return QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type,
				state,
				name
			});
		}

		private List<ActivityInfo> getAsync(List<ServerItem> servers, int? type, int? state, string name)
		{
			List<ActivityInfo> list = new List<ActivityInfo>();
			int count = servers.Count;
            for (int i = 0; i < count; i++)
            {
                List<ActivityInfo> list2 = getAsync(servers[i], type, state, name);
                list.AddRange(list2);
            }
            return list;
		}
		private List<ActivityInfo> get(ServerItem server, int? type, int? state, string name)
		{
			string sqlText = "SELECT * FROM t_activities where `sid`=@p0";
			bool flag = type.HasValue;
			if (flag)
			{
				sqlText += " and `type`=@p1";
			}
			bool flag2 = state.HasValue;
			if (flag2)
			{
				sqlText += " and `state`=@p2";
			}
			bool flag3 = !string.IsNullOrEmpty(name);
			if (flag3)
			{
				name = string.Format("%{0}%", name);
				sqlText += " and `name` like @p3";
			}
			sqlText += ";";
			return QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type,
				state,
				name
			});
		}
		private List<ActivityInfo> get(List<ServerItem> servers, int? type, int? state, string name)
		{
			List<ActivityInfo> list = new List<ActivityInfo>();
			int count = servers.Count;
			for (int i = 0; i < count; i++)
			{
				List<ActivityInfo> list2 = get(servers[i], type, state, name);
				list.AddRange(list2);
			}
			return list;
		}

		private void checkActivityTime(DateTime start, DateTime end)
		{
			bool flag = end <= start;
			if (flag)
			{
				Log.Error("invalid time:start:{0},end:{1}", new object[]
				{
					start,
					end
				});
				throw new ServiceException(200, "invalid time");
			}
			bool flag2 = end <= DateTime.Now;
			if (flag2)
			{
				Log.Error("no longer effective activity:end:{0},now:{1}", new object[]
				{
					end,
					DateTime.Now
				});
				throw new ServiceException(200, "no longer effective activity");
			}
		}
		private bool checkNewActivity(ServerItem server, int type, DateTime start, DateTime end, bool throwConflictException = true)
		{
			bool flag = false;
			string sqlText = "select * from t_activities where sid=@p0 and type=@p1 and start<=@p2 and end>=@p3;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type,
				end,
				start
			});
			bool flag2 = list.Count != 0;
			if (flag2)
			{
				flag = true;
				Log.Error("activity conflict:sid:{0},type:{1},start:{2},exist:{3}", new object[]
				{
					server.sid,
					type,
					start,
					list[0].id
				});
				bool flag3 = throwConflictException;
				if (flag3)
				{
					throw new ServiceException(201, "activity conflict");
				}
			}
			return flag;
		}
		private void checkNewActivityAsync(ServerItem server, int type, DateTime start, DateTime end)
		{
			string sqlText = "select * from t_activities where sid=@p0 and type=@p1 and start<=@p2 and end>=@p3;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type,
				end,
				start
			});
			bool flag = list.Count != 0;
			if (flag)
			{
				Log.Error("activity conflict:sid:{0},type:{1},start:{2},exist:{3}", new object[]
				{
					server.sid,
					type,
					start,
					list[0].id
				});
				throw new ServiceException(201, "activity conflict");
			}
		}
		private ActivityInfo queryFirstStartedOrWillStartActivityInfoByType(ServerItem server, int type, DateTime start, DateTime end)
		{
			string sqlText = "select * from t_activities where sid=@p0 and `type`=@p1 and (state=0 or state=1) order by `start` asc;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type
			});
			bool flag = list.Count == 0;
			ActivityInfo result;
			if (flag)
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
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				server.sid,
				type
			});
			bool flag = list.Count == 0;
			ActivityInfo result;
			if (flag)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}

		private ActivityInfo queryActivityInfoById(ServerItem server, int id)
		{
			string sqlText = "select * from t_activities where id=@p0;";
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				id
			});
			bool flag = list.Count == 0;
			ActivityInfo result;
			if (flag)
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
			List<ActivityInfo> list = QueryObjects<ActivityInfo>(server, sqlText, new object[]
			{
				id
			});
			bool flag = list.Count == 0;
			ActivityInfo result;
			if (flag)
			{
				result = null;
			}
			else
			{
				result = list[0];
			}
			return result;
		}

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

		void IPlayerActivityProtocolImpl.addActivityBatchAsync(WebServiceContext ctx, string session, string sids, int type, string name, int sort, int p0, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = this.parseEventData(ctx, type);
			List<ServerItem> servers = this.getServers(sids, new char[]
			{
				','
			});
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
		private void addActivityAsync(ServerItem server, int type, string name, int sort, int p0, DateTime start, DateTime end, string file)
		{
			string sqlText = "insert into t_activities(`sid`,`type`,`name`,`sort`,`p0`,`start`,`end`,`state`,`content`,`modify`) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9);";
			ExecuteSQL(server, sqlText, new object[]
			{
				server.sid,
				type,
				name,
				sort,
				p0,
				start,
				end,
				0,
				file,
				1
			});
		}

		void IPlayerActivityProtocolImpl.modify(WebServiceContext ctx, string session, int type, int sid, int? sort, int? p0, string name, string startTime, string endTime)
		{
			var info = CheckSession(ctx, session);
			ServerItem server = getServer(sid);
			DateTime start = DateTime.Parse(startTime);
			DateTime end = DateTime.Parse(endTime);
			this.checkActivityTime(start, end);
			string file = null;
			bool flag = ctx.RequestFormat == WSMessageFormat.MultipartFormData;
			if (flag)
			{
				file = this.parseEventData(ctx, type);
			}
			ActivityInfo info2 = this.queryFirstStartedOrWillStartActivityInfoByType(server, type, start, end);
			bool flag2 = info2 == null;
			if (flag2)
			{
				ctx.SendResult(false);
			}
			else
			{
				this.modifyActivity(server, info2, sort, p0, name, start, end, file);
				ctx.SendResult(true);
			}
		}
	}
}
