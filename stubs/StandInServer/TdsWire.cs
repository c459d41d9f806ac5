/*
 * Stand-in for SQL Server's wire protocol (TDS 7.4, the version System.Data.SqlClient speaks): packet
 * framing, the reply tokens (login acknowledgement, environment changes, column metadata, rows,
 * errors, done) and the value formats of the column and parameter types that SqlClient uses.
 * SqlServerStandIn.cs drives it; the values come from MariaDB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace StandInServer
{
	/// <summary>One TDS message: its packet type, the status of its first packet and its payload.</summary>
	public class TdsMessage
	{
		public byte Type;
		public byte Status;
		public byte[] Data;
		public bool ResetConnection { get { return (Status & 0x08) != 0; } }
	}

	/// <summary>A result column as SqlClient sees it: TDS type, length, precision and scale.</summary>
	public class TdsColumn
	{
		public string Name;
		public byte Type;
		public int Length;      // INTN/FLTN/BITN/GUID/DATETIMN length, or the max length of a char/binary type (0xFFFF for max)
		public byte Precision;
		public byte Scale;
	}

	/// <summary>Reads and writes the packets of one connection.</summary>
	public class TdsStream
	{
		public const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
		readonly Stream stream;
		public int PacketSize = 4096;

		public TdsStream(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>Reads packets up to the end-of-message flag; null when the client has gone.</summary>
		public TdsMessage Read()
		{
			var data = new MemoryStream();
			var head = new byte[8];
			TdsMessage m = null;
			while (true)
			{
				if (!Fill(head, 8))
					return null;
				int length = (head[2] << 8) | head[3];
				var body = new byte[length - 8];
				if (!Fill(body, body.Length))
					return null;
				if (m == null)
					m = new TdsMessage { Type = head[0], Status = head[1] };
				data.Write(body, 0, body.Length);
				if ((head[1] & 0x01) != 0)
					break;
			}
			m.Data = data.ToArray();
			return m;
		}

		bool Fill(byte[] buf, int count)
		{
			int got = 0;
			while (got < count)
			{
				int n = stream.Read(buf, got, count - got);
				if (n <= 0)
					return false;
				got += n;
			}
			return true;
		}

		/// <summary>Sends a message, cut into packets of the agreed size.</summary>
		public void Send(byte type, byte[] payload)
		{
			int max = PacketSize - 8, pos = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(max, payload.Length - pos);
				bool last = pos + n >= payload.Length;
				var packet = new byte[n + 8];
				packet[0] = type;
				packet[1] = (byte)(last ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				// Bytes 4 and 5 of each packet header, the SPID, stay zero in this stub. SQL
				// Server puts the session's process id there.
				packet[6] = id++;
				Buffer.BlockCopy(payload, pos, packet, 8, n);
				stream.Write(packet, 0, packet.Length);
				pos += n;
			} while (pos < payload.Length);
			stream.Flush();
		}
	}

	/// <summary>Builds the token stream of a reply.</summary>
	public class TdsWriter
	{
		public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
		public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		/// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033, case and accent rules, sort id 52 (code page 1252).</summary>
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		public static readonly Encoding VarcharEncoding = Encoding.GetEncoding(1252);
		static readonly DateTime Day0 = new DateTime(1900, 1, 1);

		readonly MemoryStream ms = new MemoryStream();
		readonly BinaryWriter w;

		public TdsWriter()
		{
			w = new BinaryWriter(ms, Encoding.Unicode);
		}

		public byte[] ToArray()
		{
			w.Flush();
			return ms.ToArray();
		}

		void BVarChar(string s)
		{
			s = s ?? "";
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		void UsVarChar(string s)
		{
			w.Write((ushort)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		public void PreLoginReply()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the terminator and the data.
			byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int offset = data.Length * 5 + 1;
			for (int i = 0; i < data.Length; i++)
			{
				w.Write((byte)i);
				w.Write((byte)(offset >> 8)); w.Write((byte)offset);
				w.Write((byte)0); w.Write((byte)data[i].Length);
				offset += data[i].Length;
			}
			w.Write((byte)0xFF);
			foreach (var d in data)
				w.Write(d);
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			var b = new TdsWriter();
			b.w.Write(type);
			b.BVarChar(newValue);
			b.BVarChar(oldValue);
			Token(0xE3, b);
		}

		public void CollationChange()
		{
			var b = new TdsWriter();
			b.w.Write((byte)7);
			b.w.Write((byte)Collation.Length);
			b.w.Write(Collation);
			b.w.Write((byte)0);
			Token(0xE3, b);
		}

		public void LoginAck(string progName)
		{
			var b = new TdsWriter();
			b.w.Write((byte)1);                                   // interface: T-SQL
			b.w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });    // TDS 7.4
			b.BVarChar(progName);
			b.w.Write(new byte[] { 15, 0, 0x07, 0xD0 });         // version 15.0.2000
			Token(0xAD, b);
		}

		public void Error(int number, byte state, byte cls, string message)
		{
			var b = new TdsWriter();
			b.w.Write(number);
			b.w.Write(state);
			b.w.Write(cls);
			b.UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
			b.BVarChar(Environment.MachineName);
			// The procedure name is always empty here, even for an error raised inside a stored
			// procedure. SQL Server names that procedure in this field.
			b.BVarChar("");
			b.w.Write(1);
			Token(0xAA, b);
		}

		void Token(byte token, TdsWriter body)
		{
			var bytes = body.ToArray();
			w.Write(token);
			w.Write((ushort)bytes.Length);
			w.Write(bytes);
		}

		public void Done(byte token, ushort status, ushort curCmd, long count)
		{
			w.Write(token);
			w.Write(status);
			w.Write(curCmd);
			w.Write(count);
		}

		public void ReturnStatus(int value)
		{
			w.Write((byte)0x79);
			w.Write(value);
		}

		public void ColMetadata(IList<TdsColumn> cols)
		{
			w.Write((byte)0x81);
			w.Write((ushort)cols.Count);
			foreach (var c in cols)
			{
				w.Write(0);                 // user type
				// Every column is flagged nullable here, whatever its definition. SQL Server sets
				// this flag from each column's own nullability.
				w.Write((ushort)0x0009);    // nullable, updatable unknown
				w.Write(c.Type);
				switch (c.Type)
				{
					case 0xA7:
					case 0xE7:
						w.Write((ushort)c.Length);
						w.Write(Collation);
						break;
					case 0xA5:
						w.Write((ushort)c.Length);
						break;
					case 0x6A:
						// Every decimal column declares a 17-byte length here, and each value
						// below is sent in 17 bytes. SQL Server uses 5, 9, 13 or 17 bytes for
						// precision 1–9, 10–19, 20–28 or 29–38.
						w.Write((byte)17);
						w.Write(c.Precision);
						w.Write(c.Scale);
						break;
					case 0x28:
						break;
					case 0x29:
						w.Write(c.Scale);
						break;
					default:
						w.Write((byte)c.Length);
						break;
				}
				BVarChar(c.Name);
			}
		}

		public void Row(IList<TdsColumn> cols, object[] values)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < cols.Count; i++)
				Value(cols[i], values[i]);
		}

		void Value(TdsColumn c, object v)
		{
			bool isNull = v == null || v is DBNull;
			switch (c.Type)
			{
				case 0xA7:
				case 0xE7:
				case 0xA5:
					byte[] bytes = isNull ? null : c.Type == 0xA5 ? (byte[])v
						: (c.Type == 0xA7 ? VarcharEncoding : Encoding.Unicode).GetBytes(System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
					if (c.Length == 0xFFFF)
					{
						if (bytes == null) { w.Write(ulong.MaxValue); return; }
						w.Write((ulong)bytes.Length);
						if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
						w.Write(0);
					}
					else if (bytes == null)
						w.Write((ushort)0xFFFF);
					else
					{
						w.Write((ushort)bytes.Length);
						w.Write(bytes);
					}
					return;
			}
			if (isNull)
			{
				w.Write((byte)0);
				return;
			}
			switch (c.Type)
			{
				case 0x26:
					w.Write((byte)c.Length);
					long l = System.Convert.ToInt64(v);
					if (c.Length == 1) w.Write((byte)l);
					else if (c.Length == 2) w.Write((short)l);
					else if (c.Length == 4) w.Write((int)l);
					else w.Write(l);
					break;
				case 0x68:
					w.Write((byte)1);
					w.Write((byte)(System.Convert.ToBoolean(v) ? 1 : 0));
					break;
				case 0x6D:
					w.Write((byte)c.Length);
					if (c.Length == 4) w.Write(System.Convert.ToSingle(v));
					else w.Write(System.Convert.ToDouble(v));
					break;
				case 0x6A:
					decimal d = Math.Round(System.Convert.ToDecimal(v), c.Scale);
					int[] bits = decimal.GetBits(d);
					var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
					mag *= BigInteger.Pow(10, c.Scale - ((bits[3] >> 16) & 0xFF));
					var mb = new byte[16];
					var raw = mag.ToByteArray();
					Array.Copy(raw, mb, Math.Min(raw.Length, 16));
					w.Write((byte)17);
					w.Write((byte)(d < 0 ? 0 : 1));
					w.Write(mb);
					break;
				case 0x6F:
					DateTime t = (DateTime)v;
					w.Write((byte)8);
					w.Write((int)(t.Date - Day0).TotalDays);
					w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
					break;
				case 0x28:
					w.Write((byte)3);
					Write3((int)(((DateTime)v).Date - DateTime.MinValue).TotalDays);
					break;
				case 0x29:
					w.Write((byte)5);
					long ticks = ((TimeSpan)v).Ticks;
					w.Write((uint)ticks);
					w.Write((byte)(ticks >> 32));
					break;
				case 0x24:
					w.Write((byte)16);
					w.Write(((Guid)v).ToByteArray());
					break;
			}
		}

		void Write3(int v)
		{
			w.Write((byte)v); w.Write((byte)(v >> 8)); w.Write((byte)(v >> 16));
		}
	}

	/// <summary>Reads the request formats: LOGIN7 fields, batch text, RPC names and parameters.</summary>
	public class TdsReader
	{
		static readonly DateTime Day0 = new DateTime(1900, 1, 1);
		readonly byte[] d;
		public int Pos;

		public TdsReader(byte[] data)
		{
			d = data;
		}

		public bool AtEnd { get { return Pos >= d.Length; } }
		public byte Byte() { return d[Pos++]; }
		public ushort UShort() { Pos += 2; return BitConverter.ToUInt16(d, Pos - 2); }
		public int Int() { Pos += 4; return BitConverter.ToInt32(d, Pos - 4); }
		public long Long() { Pos += 8; return BitConverter.ToInt64(d, Pos - 8); }
		public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(d, Pos, b, 0, n); Pos += n; return b; }
		public string Unicode(int chars) { Pos += chars * 2; return Encoding.Unicode.GetString(d, Pos - chars * 2, chars * 2); }

		/// <summary>Skips the ALL_HEADERS block that starts batches and RPCs.</summary>
		public void SkipAllHeaders()
		{
			int total = BitConverter.ToInt32(d, Pos);
			Pos += total;
		}

		/// <summary>A LOGIN7 string field: offset and length in characters at the given place.</summary>
		public string Login7Field(int at)
		{
			int offset = BitConverter.ToUInt16(d, at), length = BitConverter.ToUInt16(d, at + 2);
			return Encoding.Unicode.GetString(d, offset, length * 2);
		}

		/// <summary>The LOGIN7 password: each byte had its nibbles swapped and was XORed with 0xA5.</summary>
		public string Login7Password(int at)
		{
			int offset = BitConverter.ToUInt16(d, at), length = BitConverter.ToUInt16(d, at + 2);
			var b = new byte[length * 2];
			for (int i = 0; i < b.Length; i++)
			{
				int x = d[offset + i] ^ 0xA5;
				b[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
			}
			return Encoding.Unicode.GetString(b);
		}

		/// <summary>One RPC parameter: its name and its value as a .NET object (DBNull for NULL).</summary>
		public KeyValuePair<string, object> Parameter()
		{
			string name = Unicode(Byte());
			Byte();     // status flags (output parameters are not supported)
			byte type = Byte();
			int maxLen = 0;
			byte scale = 0;
			switch (type)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
					maxLen = Byte();
					break;
				case 0x6A: case 0x6C:
					maxLen = Byte(); Byte(); scale = Byte();
					break;
				case 0x28:
					break;
				case 0x29: case 0x2A: case 0x2B:
					scale = Byte();
					break;
				case 0xA7: case 0xAF: case 0xE7: case 0xEF:
					maxLen = UShort(); Bytes(5);
					break;
				case 0xA5: case 0xAD:
					maxLen = UShort();
					break;
				default:
					// Parameter types outside this list, such as money, end the request with an
					// exception here. SQL Server accepts them.
					throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
			}
			return new KeyValuePair<string, object>(name, ParameterValue(type, maxLen, scale));
		}

		object ParameterValue(byte type, int maxLen, byte scale)
		{
			if (type >= 0xA5)
			{
				byte[] raw;
				if (maxLen == 0xFFFF)
				{
					ulong total = (ulong)Long();
					if (total == ulong.MaxValue)
						return DBNull.Value;
					var ms = new MemoryStream();
					for (int n = Int(); n > 0; n = Int())
						ms.Write(Bytes(n), 0, n);
					raw = ms.ToArray();
				}
				else
				{
					int n = UShort();
					if (n == 0xFFFF)
						return DBNull.Value;
					raw = Bytes(n);
				}
				if (type == 0xA5 || type == 0xAD)
					return raw;
				return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : TdsWriter.VarcharEncoding).GetString(raw);
			}
			int len = Byte();
			if (len == 0)
				return DBNull.Value;
			int start = Pos;
			Pos += len;
			switch (type)
			{
				case 0x26:
					return len == 1 ? (object)d[start] : len == 2 ? (object)BitConverter.ToInt16(d, start)
						: len == 4 ? (object)BitConverter.ToInt32(d, start) : BitConverter.ToInt64(d, start);
				case 0x68:
					return d[start] != 0;
				case 0x6D:
					return len == 4 ? (object)BitConverter.ToSingle(d, start) : BitConverter.ToDouble(d, start);
				case 0x6F:
					if (len == 4)
						return Day0.AddDays(BitConverter.ToUInt16(d, start)).AddMinutes(BitConverter.ToUInt16(d, start + 2));
					return Day0.AddDays(BitConverter.ToInt32(d, start)).AddTicks((long)Math.Round(BitConverter.ToUInt32(d, start + 4) * (TimeSpan.TicksPerSecond / 300.0)));
				case 0x24:
					var g = new byte[16];
					Array.Copy(d, start, g, 0, 16);
					return new Guid(g).ToString();
				case 0x6A: case 0x6C:
					var mag = new byte[len];
					Array.Copy(d, start + 1, mag, 0, len - 1);
					var value = (decimal)new BigInteger(mag) / (decimal)BigInteger.Pow(10, scale);
					return d[start] == 1 ? value : -value;
				case 0x28:
					return DateTime.MinValue.AddDays(d[start] | (d[start + 1] << 8) | (d[start + 2] << 16));
				default:
					// time, datetime2, datetimeoffset: the time in units of 10^-scale s, then (not for time) 3 date bytes
					int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
					long units = 0;
					for (int i = timeLen - 1; i >= 0; i--)
						units = (units << 8) | d[start + i];
					var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
					if (type == 0x29)
						return time;
					int days = d[start + timeLen] | (d[start + timeLen + 1] << 8) | (d[start + timeLen + 2] << 16);
					return DateTime.MinValue.AddDays(days) + time;
			}
		}
	}
}
