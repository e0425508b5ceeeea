// Part of the stand-in for SQL Server (see Program.cs): the TDS 7.4 tokens and value encodings
// that System.Data.SqlClient 4.8 sends and reads.
using System;
using System.Data;
using System.IO;
using System.Numerics;
using System.Text;

using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
	/// <summary>
	/// 一个RPC参数
	/// </summary>
	internal class RpcParam
	{
		public string Name;
		public byte Status;
		public NpgsqlDbType Type;
		public object Value;

		/// <summary>不带@的参数名，只允许字母、数字和下划线</summary>
		public string Bare
		{
			get
			{
				string bare = Name.TrimStart('@');
				foreach (char c in bare)
				{
					if (!char.IsLetterOrDigit(c) && c != '_') throw new InvalidDataException("bad parameter name " + Name);
				}
				return bare;
			}
		}

		public bool IsOutput { get { return (Status & 0x01) != 0; } }

		public bool IsDefault { get { return (Status & 0x02) != 0; } }

		public NpgsqlParameter ToNpgsql()
		{
			return new NpgsqlParameter(Bare, Type) { Value = Value ?? DBNull.Value };
		}
	}

	/// <summary>
	/// 读取客户端发来的TDS消息
	/// </summary>
	internal class TdsReader
	{
		private readonly byte[] data;
		private int pos;

		/// <summary>从ALL_HEADERS之后开始读</summary>
		public TdsReader(byte[] data)
		{
			this.data = data;
			pos = BitConverter.ToInt32(data, 0);
		}

		public bool More { get { return pos < data.Length; } }

		#region 基本类型
		public byte Byte() { return data[pos++]; }

		public ushort UShort() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }

		public int Int() { pos += 4; return BitConverter.ToInt32(data, pos - 4); }

		public byte[] Bytes(int count)
		{
			byte[] b = new byte[count];
			Array.Copy(data, pos, b, 0, count);
			pos += count;
			return b;
		}

		public string Chars(int count) { return Encoding.Unicode.GetString(Bytes(count * 2)); }

		private ulong Unsigned(int count)
		{
			ulong v = 0;
			for (int i = count - 1; i >= 0; i--) v = (v << 8) | data[pos + i];
			pos += count;
			return v;
		}
		#endregion

		/// <summary>
		/// 读一个RPC参数：名称、状态、TYPE_INFO和值
		/// </summary>
		public RpcParam Param()
		{
			RpcParam p = new RpcParam { Name = Chars(Byte()), Status = Byte() };
			byte type = Byte();
			switch (type)
			{
				case 0x26: // INTN
					{
						byte max = Byte();
						p.Type = max == 8 ? NpgsqlDbType.Bigint : max == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
						byte len = Byte();
						long v = (long)Unsigned(len);
						if (len == 1 || len == 2) p.Value = (short)v;
						else if (len == 4) p.Value = (int)v;
						else if (len == 8) p.Value = v;
						break;
					}
				case 0x68: // BITN
					Byte();
					p.Type = NpgsqlDbType.Boolean;
					if (Byte() == 1) p.Value = Byte() != 0;
					break;
				case 0x6A: // DECIMALN
				case 0x6C: // NUMERICN
					{
						Byte();
						Byte();
						byte scale = Byte();
						p.Type = NpgsqlDbType.Numeric;
						byte len = Byte();
						if (len > 0)
						{
							bool positive = Byte() == 1;
							byte[] mag = new byte[16];
							Array.Copy(Bytes(len - 1), mag, len - 1);
							p.Value = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !positive, scale);
						}
						break;
					}
				case 0x6E: // MONEYN
					{
						Byte();
						p.Type = NpgsqlDbType.Numeric;
						byte len = Byte();
						if (len == 4) p.Value = Int() / 10000m;
						else if (len == 8) p.Value = (((long)Int() << 32) | (uint)Int()) / 10000m;
						break;
					}
				case 0x6D: // FLTN
					{
						Byte();
						p.Type = NpgsqlDbType.Double;
						byte len = Byte();
						if (len == 4) p.Value = (double)BitConverter.ToSingle(Bytes(4), 0);
						else if (len == 8) p.Value = BitConverter.ToDouble(Bytes(8), 0);
						break;
					}
				case 0x6F: // DATETIMN
					{
						Byte();
						p.Type = NpgsqlDbType.Timestamp;
						byte len = Byte();
						if (len == 4) p.Value = Epoch1900.AddDays(UShort()).AddMinutes(UShort());
						else if (len == 8) p.Value = Epoch1900.AddDays(Int()).AddTicks((long)(uint)Int() * 100000 / 3);
						break;
					}
				case 0x2A: // DATETIME2N
					{
						byte scale = Byte();
						p.Type = NpgsqlDbType.Timestamp;
						byte len = Byte();
						if (len > 0)
						{
							long time = (long)Unsigned(len - 3) * (long)Math.Pow(10, 7 - scale);
							p.Value = DateTime.MinValue.AddDays(Unsigned(3)).AddTicks(time);
						}
						break;
					}
				case 0xE7: // NVARCHAR
				case 0xA7: // BIGVARCHAR
					{
						ushort max = UShort();
						// The five collation bytes are skipped, so varchar values are always
						// decoded as Latin-1, where SQL Server uses the code page of the collation
						// that is sent.
						Bytes(5);
						p.Type = NpgsqlDbType.Text;
						byte[] raw = max == 0xFFFF ? Plp() : Short();
						if (raw != null) p.Value = type == 0xE7 ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
						break;
					}
				default:
					// Any other parameter type, such as varbinary or uniqueidentifier, throws here
					// and ends the session, while SQL Server accepts them.
					throw new InvalidDataException("parameter type 0x" + type.ToString("X2") + " is not supported");
			}
			return p;
		}

		private byte[] Short()
		{
			ushort len = UShort();
			return len == 0xFFFF ? null : Bytes(len);
		}

		private byte[] Plp()
		{
			if (Unsigned(8) == ulong.MaxValue) return null;
			MemoryStream ms = new MemoryStream();
			for (int len = Int(); len != 0; len = Int()) ms.Write(Bytes(len), 0, len);
			return ms.ToArray();
		}

		internal static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
	}

	/// <summary>
	/// 结果集的一列：TDS类型、长度、精度和小数位
	/// </summary>
	internal class Column
	{
		public string Name;
		public byte Type;
		public byte Length;
		public byte Precision;
		public byte Scale;

		/// <summary>按PostgreSQL结果的列类型选TDS类型</summary>
		public static Column[] Of(NpgsqlDataReader r)
		{
			var schema = r.GetColumnSchema();
			Column[] cols = new Column[r.FieldCount];
			for (int i = 0; i < cols.Length; i++)
			{
				Type t = r.GetFieldType(i);
				// Columns of any type not matched below, such as double precision, go to the
				// client as nvarchar(max) text made by Convert.ToString, where SQL Server would
				// send float and its other native types.
				Column c = new Column { Name = r.GetName(i), Type = 0xE7 };
				if (t == typeof(short)) { c.Type = 0x26; c.Length = 2; }
				else if (t == typeof(int)) { c.Type = 0x26; c.Length = 4; }
				else if (t == typeof(long)) { c.Type = 0x26; c.Length = 8; }
				else if (t == typeof(bool)) { c.Type = 0x68; c.Length = 1; }
				else if (t == typeof(DateTime)) { c.Type = 0x6F; c.Length = 8; }
				else if (t == typeof(decimal))
				{
					c.Type = 0x6A;
					c.Precision = (byte)(schema[i].NumericPrecision ?? 38);
					c.Scale = (byte)(schema[i].NumericScale ?? 6);
					c.Length = (byte)(c.Precision <= 9 ? 5 : c.Precision <= 19 ? 9 : c.Precision <= 28 ? 13 : 17);
				}
				cols[i] = c;
			}
			return cols;
		}
	}

	/// <summary>
	/// 写服务器发给客户端的TDS令牌
	/// </summary>
	internal class TdsWriter
	{
		/// <summary>SQL_Latin1_General_CP1_CI_AS</summary>
		internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private MemoryStream ms = new MemoryStream();

		public byte[] ToArray() { return ms.ToArray(); }

		#region 基本类型
		public void Byte(byte b) { ms.WriteByte(b); }

		public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }

		public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }

		public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }

		public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }

		public void BVarChar(string s)
		{
			Byte((byte)s.Length);
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void BVarByte(byte[] b)
		{
			Byte((byte)b.Length);
			Bytes(b);
		}

		/// <summary>令牌，后跟USHORT长度和内容</summary>
		private void Token(byte token, Action<TdsWriter> body)
		{
			TdsWriter inner = new TdsWriter();
			body(inner);
			byte[] b = inner.ToArray();
			Byte(token);
			UShort(b.Length);
			Bytes(b);
		}
		#endregion

		#region 令牌
		public void EnvChange(byte type, string newValue, string oldValue)
		{
			Token(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
		}

		public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			Token(0xE3, w => { w.Byte(type); w.BVarByte(newValue); w.BVarByte(oldValue); });
		}

		/// <summary>LOGINACK，TDS 7.4</summary>
		public void LoginAck()
		{
			Token(0xAD, w =>
			{
				w.Byte(1);
				w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				w.BVarChar("Microsoft SQL Server");
				w.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
			});
		}

		public void Error(int number, byte severity, string message)
		{
			Token(0xAA, w =>
			{
				w.Int(number);
				w.Byte(1);
				w.Byte(severity);
				w.UShort(message.Length);
				w.Bytes(Encoding.Unicode.GetBytes(message));
				// Server and procedure names stay empty and the line number is 1 for every error,
				// where SQL Server sends its own name, the procedure and the failing line.
				w.BVarChar("");
				w.BVarChar("");
				w.Int(1);
			});
		}

		/// <summary>DONE (0xFD)、DONEPROC (0xFE)或DONEINPROC (0xFF)</summary>
		public void Done(byte token, int status, int command, long count)
		{
			Byte(token);
			UShort(status);
			UShort(command);
			Long(count);
		}

		public void ColMetadata(Column[] cols)
		{
			Byte(0x81);
			UShort(cols.Length);
			foreach (Column c in cols)
			{
				Int(0);
				UShort(0x0001);
				TypeInfo(c);
				BVarChar(c.Name);
			}
		}

		public void Row(Column[] cols, NpgsqlDataReader r)
		{
			Byte(0xD1);
			for (int i = 0; i < cols.Length; i++) Value(cols[i], r.GetValue(i));
		}

		/// <summary>存储过程的输出参数</summary>
		public void ReturnValue(int ordinal, string name, Column c, object value)
		{
			Byte(0xAC);
			UShort(ordinal);
			BVarChar(name);
			Byte(0x01);
			Int(0);
			UShort(0);
			TypeInfo(c);
			Value(c, value);
		}
		#endregion

		#region 类型与值
		private void TypeInfo(Column c)
		{
			Byte(c.Type);
			if (c.Type == 0xE7)
			{
				UShort(0xFFFF);
				Bytes(Collation);
				return;
			}
			Byte(c.Length);
			if (c.Type == 0x6A)
			{
				Byte(c.Precision);
				Byte(c.Scale);
			}
		}

		private void Value(Column c, object v)
		{
			bool isNull = v == null || v == DBNull.Value;
			if (c.Type == 0xE7)
			{
				if (isNull) { Long(-1); return; }
				byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v));
				Long(b.Length);
				if (b.Length > 0) { Int(b.Length); Bytes(b); }
				Int(0);
				return;
			}
			if (isNull) { Byte(0); return; }
			Byte(c.Length);
			switch (c.Type)
			{
				case 0x26:
					long n = Convert.ToInt64(v);
					Bytes(BitConverter.GetBytes(n).AsSpan(0, c.Length).ToArray());
					break;
				case 0x68:
					Byte((bool)v ? (byte)1 : (byte)0);
					break;
				case 0x6F:
					DateTime d = (DateTime)v;
					uint ticks = (uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0);
					int days = (d.Date - TdsReader.Epoch1900).Days;
					if (ticks >= 25920000) { days++; ticks = 0; }
					Int(days);
					Int((int)ticks);
					break;
				case 0x6A:
					decimal m = Math.Round((decimal)v, c.Scale);
					Byte(m < 0 ? (byte)0 : (byte)1);
					BigInteger mag = BigInteger.Abs(new BigInteger(m * (decimal)Math.Pow(10, c.Scale)));
					byte[] mb = new byte[c.Length - 1];
					byte[] raw = mag.ToByteArray(true);
					Array.Copy(raw, mb, Math.Min(raw.Length, mb.Length));
					Bytes(mb);
					break;
			}
		}
		#endregion
	}
}
