// Stand-in for SQL Server, which cannot run on these machines: a console program that listens on
// 127.0.0.1 (port 14330, or the first argument), speaks TDS 7.4 to System.Data.SqlClient and runs
// the statements on PostgreSQL (Npgsql; PGHOST and PGPORT, else 127.0.0.1:5432), one PostgreSQL
// session for each TDS connection, opened with the user, password and database of the login.
// It answers only what SqlClient 4.8 sends for this library: prelogin without encryption, login,
// SQL batches, sp_executesql, stored procedure RPCs, sp_procedure_params_100_managed and
// begin/commit/rollback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Npgsql;

namespace SqlServer
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>
	/// 一个TDS连接，对应一个PostgreSQL会话
	/// </summary>
	internal class Session
	{
		private const int PacketSize = 4096;

		/// <summary>sp_procedure_params_100_managed的结果：DeriveParameters读取的列，第一行为@RETURN_VALUE</summary>
		private const string ProcParamsSql = @"select ""PARAMETER_NAME"", ""PARAMETER_TYPE"", ""MANAGED_DATA_TYPE"", ""CHARACTER_MAXIMUM_LENGTH"", ""NUMERIC_PRECISION"", ""NUMERIC_SCALE"" from (
	select 0 as ord, '@RETURN_VALUE' as ""PARAMETER_NAME"", 4::int2 as ""PARAMETER_TYPE"", 8::int2 as ""MANAGED_DATA_TYPE"",
		null::int4 as ""CHARACTER_MAXIMUM_LENGTH"", null::int2 as ""NUMERIC_PRECISION"", null::int2 as ""NUMERIC_SCALE""
	where exists (select 1 from information_schema.routines where routine_schema = current_schema() and routine_name = lower(@procedure_name))
	union all
	select p.ordinal_position, '@' || p.parameter_name, (case p.parameter_mode when 'IN' then 1 else 2 end)::int2,
		(case p.data_type when 'integer' then 8 when 'bigint' then 0 when 'smallint' then 16 when 'boolean' then 2 when 'numeric' then 5
			when 'timestamp without time zone' then 4 when 'double precision' then 6 else 12 end)::int2,
		null, (case when p.data_type = 'numeric' then 18 end)::int2, (case when p.data_type = 'numeric' then 2 end)::int2
	from information_schema.parameters p
		join information_schema.routines r on r.specific_schema = p.specific_schema and r.specific_name = p.specific_name
	where r.routine_schema = current_schema() and r.routine_name = lower(@procedure_name) and p.parameter_mode in ('IN', 'INOUT')) x
order by ord";

		private readonly TcpClient client;
		private readonly NetworkStream stream;
		private NpgsqlConnection pg;
		private long transactionId;
		private byte packetId;

		public Session(TcpClient client)
		{
			this.client = client;
			stream = client.GetStream();
		}

		/// <summary>
		/// 读请求、答请求，直到客户端断开
		/// </summary>
		public void Run()
		{
			try
			{
				byte type;
				for (byte[] data = Read(out type); data != null; data = Read(out type))
				{
					TdsWriter w = new TdsWriter();
					bool open = true;
					switch (type)
					{
						case 0x12: PreLogin(w); break;
						case 0x10: open = Login(data, w); break;
						case 0x01: Execute(w, Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new List<RpcParam>(), 0xFD); break;
						case 0x03: Rpc(new TdsReader(data), w); break;
						case 0x0E: Transaction(new TdsReader(data), w); break;
						// Any other packet type ends the session, including an attention (cancel)
						// request, which SQL Server answers instead.
						default: throw new InvalidDataException("packet type " + type + " is not supported");
					}
					Send(w.ToArray());
					if (!open) break;
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
			}
			finally
			{
				pg?.Dispose();
				client.Dispose();
			}
		}

		#region 包
		private byte[] Read(out byte type)
		{
			MemoryStream ms = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(header)) return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(body)) return null;
				ms.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			return ms.ToArray();
		}

		private bool ReadFully(byte[] buffer)
		{
			for (int got = 0, n; got < buffer.Length; got += n)
			{
				n = stream.Read(buffer, got, buffer.Length - got);
				if (n == 0) return false;
			}
			return true;
		}

		/// <summary>以表格结果包（类型4）发送，按包大小拆分</summary>
		private void Send(byte[] data)
		{
			int offset = 0;
			do
			{
				int len = Math.Min(PacketSize - 8, data.Length - offset);
				bool last = offset + len == data.Length;
				byte[] packet = new byte[len + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((len + 8) >> 8);
				packet[3] = (byte)(len + 8);
				packet[6] = ++packetId;
				Array.Copy(data, offset, packet, 8, len);
				stream.Write(packet, 0, packet.Length);
				offset += len;
			} while (offset < data.Length);
		}
		#endregion

		#region 登录
		/// <summary>PRELOGIN：版本、不支持加密、实例正确、无MARS</summary>
		private void PreLogin(TdsWriter w)
		{
			byte[][] options = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.Byte((byte)i);
				w.Byte((byte)(offset >> 8));
				w.Byte((byte)offset);
				w.Byte(0);
				w.Byte((byte)options[i].Length);
				offset += options[i].Length;
			}
			w.Byte(0xFF);
			foreach (byte[] o in options) w.Bytes(o);
		}

		/// <summary>LOGIN7：以登录的用户、密码和数据库打开PostgreSQL</summary>
		private bool Login(byte[] d, TdsWriter w)
		{
			string user = Encoding.Unicode.GetString(LoginField(d, 40));
			byte[] password = LoginField(d, 44);
			for (int i = 0; i < password.Length; i++)
			{
				int b = password[i] ^ 0xA5;
				password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
			}
			string database = Encoding.Unicode.GetString(LoginField(d, 68));
			try
			{
				// A login with no database opens the PostgreSQL database named after the user, not
				// the login's default database as SQL Server does.
				pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
				{
					Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
					Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
					Username = user,
					Password = Encoding.Unicode.GetString(password),
					Database = database == "" ? user : database,
					Pooling = false
				}.ConnectionString);
				pg.Open();
			}
			catch (Exception e) when (e is NpgsqlException || e is ArgumentException)
			{
				w.Error(18456, 14, "Login failed for user '" + user + "'.");
				w.Done(0xFD, 0x0002, 0, 0);
				return false;
			}
			w.EnvChange(1, pg.Database, "master");
			w.EnvChange(7, TdsWriter.Collation, new byte[0]);
			w.LoginAck();
			w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
			w.Done(0xFD, 0, 0, 0);
			return true;
		}

		private static byte[] LoginField(byte[] d, int at)
		{
			byte[] b = new byte[BitConverter.ToUInt16(d, at + 2) * 2];
			Array.Copy(d, BitConverter.ToUInt16(d, at), b, 0, b.Length);
			return b;
		}
		#endregion

		#region 请求
		/// <summary>
		/// 在PostgreSQL上执行，结果集逐个发送；出错时发送ERROR令牌
		/// </summary>
		/// <param name="done">批处理为DONE (0xFD)，RPC内为DONEINPROC (0xFF)</param>
		private bool Execute(TdsWriter w, string sql, List<RpcParam> ps, byte done)
		{
			sql = Regex.Replace(sql, @"\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\blen\s*\(", "length(", RegexOptions.IgnoreCase);
			try
			{
				using (NpgsqlCommand cmd = Command(sql, ps))
				using (NpgsqlDataReader r = cmd.ExecuteReader())
				{
					do
					{
						if (r.FieldCount == 0) continue;
						Column[] cols = Column.Of(r);
						w.ColMetadata(cols);
						long rows = 0;
						for (; r.Read(); rows++) w.Row(cols, r);
						w.Done(done, 0x0011, 0xC1, rows);
					} while (r.NextResult());
					w.Done(done, r.RecordsAffected >= 0 ? 0x0010 : 0, 0xC5, Math.Max(r.RecordsAffected, 0));
				}
				return true;
			}
			catch (NpgsqlException e)
			{
				// Every PostgreSQL error is sent as number 50000 with severity 16, so
				// SqlException.Number never shows the specific error number SQL Server would
				// report.
				w.Error(50000, 16, (e as PostgresException)?.MessageText ?? e.Message);
				w.Done(done, 0x0002, 0, 0);
				return false;
			}
		}

		private NpgsqlCommand Command(string sql, IEnumerable<RpcParam> ps)
		{
			NpgsqlCommand cmd = new NpgsqlCommand(sql, pg);
			foreach (RpcParam p in ps) cmd.Parameters.Add(p.ToNpgsql());
			return cmd;
		}

		/// <summary>
		/// RPC：sp_executesql、sp_procedure_params_100_managed或按名称调用的存储过程
		/// </summary>
		private void Rpc(TdsReader r, TdsWriter w)
		{
			ushort nameLength = r.UShort();
			string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Chars(nameLength);
			r.UShort();
			List<RpcParam> ps = new List<RpcParam>();
			while (r.More) ps.Add(r.Param());
			string proc = name.Split('.').Last().Trim('[', ']');
			bool ok;
			if (proc == "sp_executesql")
			{
				ok = Execute(w, (string)ps[0].Value, ps.Skip(2).ToList(), 0xFF);
			}
			else if (proc == "sp_procedure_params_100_managed")
			{
				ok = Execute(w, ProcParamsSql, ps.Where(p => p.Bare == "procedure_name").ToList(), 0xFF);
			}
			else
			{
				ps = ps.Where(p => !p.IsDefault).ToList();
				string args = string.Join(", ", ps.Select(p => p.Bare + " => @" + p.Bare));
				string kind = Regex.IsMatch(proc, @"^\w+$") ? Scalar("select prokind::text from pg_proc where pronamespace = to_regnamespace(current_schema()) and proname = lower(@name)", proc) : null;
				if (kind == "p") ok = Call(w, "call " + proc + "(" + args + ")", ps);
				else if (kind == "f") ok = Execute(w, "select * from " + proc + "(" + args + ")", ps, 0xFF);
				else
				{
					w.Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
					ok = false;
				}
			}
			// No RETURNSTATUS token comes before DONEPROC, unlike a reply from SQL Server, so a
			// return-value parameter on the client is not filled.
			w.Done(0xFE, ok ? 0 : 0x0002, 0, 0);
		}

		private string Scalar(string sql, string name)
		{
			using (NpgsqlCommand cmd = new NpgsqlCommand(sql, pg))
			{
				cmd.Parameters.AddWithValue("name", name);
				return cmd.ExecuteScalar() as string;
			}
		}

		/// <summary>
		/// CALL一个存储过程，其INOUT参数作为输出参数返回
		/// </summary>
		private bool Call(TdsWriter w, string sql, List<RpcParam> ps)
		{
			try
			{
				using (NpgsqlCommand cmd = Command(sql, ps))
				using (NpgsqlDataReader r = cmd.ExecuteReader())
				{
					if (!r.Read()) return true;
					Column[] cols = Column.Of(r);
					for (int i = 0; i < ps.Count; i++)
					{
						if (!ps[i].IsOutput) continue;
						int at = Array.FindIndex(cols, c => string.Equals(c.Name, ps[i].Bare, StringComparison.OrdinalIgnoreCase));
						if (at >= 0) w.ReturnValue(i, ps[i].Name, cols[at], r.GetValue(at));
					}
				}
				return true;
			}
			catch (NpgsqlException e)
			{
				w.Error(50000, 16, (e as PostgresException)?.MessageText ?? e.Message);
				return false;
			}
		}

		/// <summary>
		/// 事务管理请求：开始、提交、回滚
		/// </summary>
		private void Transaction(TdsReader r, TdsWriter w)
		{
			ushort request = r.UShort();
			byte[] current = BitConverter.GetBytes(transactionId);
			// The isolation level and name in a begin request are not read, so transactions run at
			// PostgreSQL's default level rather than the requested one, and any other request,
			// such as a savepoint, ends the session.
			string sql = request == 5 ? "begin" : request == 7 ? "commit" : request == 8 ? "rollback" : null;
			if (sql == null) throw new InvalidDataException("transaction request " + request + " is not supported");
			try
			{
				using (NpgsqlCommand cmd = new NpgsqlCommand(sql, pg)) cmd.ExecuteNonQuery();
			}
			catch (NpgsqlException e)
			{
				w.Error(50000, 16, (e as PostgresException)?.MessageText ?? e.Message);
				w.Done(0xFD, 0x0002, 0, 0);
				return;
			}
			if (request == 5) w.EnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
			else w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], current);
			w.Done(0xFD, 0, 0, 0);
		}
		#endregion
	}
}
