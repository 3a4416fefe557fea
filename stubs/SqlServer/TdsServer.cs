/*
 * Stand-in for the intranet SQL Server, which can't be had here and which no registry serves. A
 * small TDS server on 127.0.0.1 that speaks just enough of the protocol for the SqlClient here:
 * pre-login (no encryption offered), login (accepted, naming the database), SQL batches and
 * sp_executesql calls with their parameters. Tables live in memory. It runs only what the intranet
 * upload sends: CREATE TABLE with datetime and nvarchar(n) columns, DELETE and SELECT * with
 * AND-joined comparisons against parameters, INSERT of parameter values, SET FMTONLY and
 * SET NO_BROWSETABLE (browse mode adds the table-name and column-info tokens that
 * SqlCommandBuilder needs).
 *
 * Start: SqlServer.exe <port> [script.sql ...]   (scripts such as src/Lunch.sql run at start)
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
	class Column
	{
		public string Name;
		/// <summary>datetime, else nvarchar(Length)</summary>
		public bool IsDateTime;
		public int Length;
		public bool Nullable;
		public bool Key;
	}

	class Table
	{
		public string Name;
		public List<Column> Columns = new List<Column>();
		public List<object[]> Rows = new List<object[]>();
	}

	/// <summary>What one statement gives: a result set (Table and Rows), a count, or neither.</summary>
	class Result
	{
		public Table Table;
		public List<object[]> Rows;
		public int Count = -1;
		public byte CurCmd;
	}

	public class TdsServer : IDisposable
	{
		private TcpListener m_Listener;
		internal Dictionary<string, Table> m_Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

		public TdsServer(int p_Port)
		{
			m_Listener = new TcpListener(IPAddress.Loopback, p_Port);
		}

		public void Start()
		{
			m_Listener.Start();
			Thread thread = new Thread(() =>
			{
				try
				{
					while (true)
					{
						Session session = new Session(this, m_Listener.AcceptTcpClient());
						Thread client = new Thread(session.Run);
						client.IsBackground = true;
						client.Start();
					}
				}
				catch (Exception)
				{
					// Listener beendet
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>Runs the statements of a script, as a batch would.</summary>
		public void RunScript(string p_Sql)
		{
			Session session = new Session(this, null);
			foreach (string statement in Session.Split(p_Sql))
				session.Execute(statement, new Dictionary<string, object>());
		}

		public void Dispose()
		{
			m_Listener.Stop();
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Aufruf: SqlServer.exe <Port> [Skript.sql ...]");
				return;
			}
			using (TdsServer server = new TdsServer(int.Parse(args[0])))
			{
				foreach (string script in args.Skip(1))
					server.RunScript(File.ReadAllText(script));
				server.Start();
				Console.WriteLine("SQL-Server-Stand-in auf 127.0.0.1," + args[0] + " - Ende mit Enter");
				Console.ReadLine();
			}
		}
	}

	class TdsWriter : BinaryWriter
	{
		public TdsWriter() : base(new MemoryStream(), Encoding.Unicode)
		{
		}

		public void BVarChar(string p_Value)
		{
			Write((byte)p_Value.Length);
			Write(Encoding.Unicode.GetBytes(p_Value));
		}

		public void Done(byte p_Token, int p_Status, byte p_CurCmd, int p_Count)
		{
			Write(p_Token);
			Write((ushort)p_Status);
			Write((ushort)p_CurCmd);
			Write((long)p_Count);
		}

		public byte[] ToArray()
		{
			Flush();
			return ((MemoryStream)BaseStream).ToArray();
		}
	}

	class TdsReader
	{
		private byte[] m_Data;
		public int Pos;

		public TdsReader(byte[] p_Data)
		{
			m_Data = p_Data;
			// ALL_HEADERS: its length counts itself
			Pos = BitConverter.ToInt32(p_Data, 0);
		}

		public bool AtEnd { get { return Pos >= m_Data.Length; } }
		public byte Byte() { return m_Data[Pos++]; }
		public ushort UShort() { Pos += 2; return BitConverter.ToUInt16(m_Data, Pos - 2); }
		public int Int() { Pos += 4; return BitConverter.ToInt32(m_Data, Pos - 4); }
		public string Chars(int p_Count) { Pos += p_Count * 2; return Encoding.Unicode.GetString(m_Data, Pos - p_Count * 2, p_Count * 2); }

		/// <summary>TYPE_INFO and value of an RPC parameter.</summary>
		public object Value()
		{
			// Only datetime and nvarchar parameters are read here. An int, bit, nvarchar(max) or
			// any other type gives an error, while SQL Server accepts them all.
			byte type = Byte();
			switch (type)
			{
				case 0x6F: // DATETIMN
					Byte();
					if (Byte() == 0)
						return null;
					int days = Int();
					uint ticks = (uint)Int();
					return Session.BaseDate.AddDays(days).AddTicks(ticks * 100000L / 3);
				case 0xE7: // NVARCHAR
					ushort maxLength = UShort();
					Pos += 5; // Collation
					if (maxLength == 0xFFFF)
						throw new NotSupportedException("nvarchar(max) wird nicht unterstützt");
					ushort length = UShort();
					return length == 0xFFFF ? null : Chars(length / 2);
				default:
					throw new NotSupportedException("Datentyp 0x" + type.ToString("X2") + " wird nicht unterstützt");
			}
		}
	}

	class Session
	{
		public static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
		private static readonly byte[] m_Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

		private const int DONE_MORE = 0x01;
		private const int DONE_ERROR = 0x02;
		private const int DONE_COUNT = 0x10;

		private TdsServer m_Server;
		private TcpClient m_Client;
		private Stream m_Stream;
		private byte m_PacketId;
		private bool m_FmtOnly;
		private bool m_Browse;

		public Session(TdsServer p_Server, TcpClient p_Client)
		{
			m_Server = p_Server;
			m_Client = p_Client;
		}

		public void Run()
		{
			try
			{
				m_Stream = m_Client.GetStream();
				byte type;
				byte[] message;
				while (ReadMessage(out type, out message))
				{
					switch (type)
					{
						case 0x12: Send(PreLogin()); break;
						case 0x10: Send(Login(message)); break;
						case 0x01: Send(Batch(message)); break;
						case 0x03: Send(Rpc(message)); break;
						// Any other message type, such as an attention (0x06) or a transaction
						// manager request (0x0E), closes the connection here, while SQL Server
						// answers both.
						default: return;
					}
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				m_Client.Close();
			}
		}

		private bool ReadMessage(out byte p_Type, out byte[] p_Message)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			p_Type = 0;
			p_Message = null;
			do
			{
				if (!ReadFull(header))
					return false;
				p_Type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFull(body))
					return false;
				message.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0); // bis End of Message
			p_Message = message.ToArray();
			return true;
		}

		private bool ReadFull(byte[] p_Buffer)
		{
			for (int pos = 0; pos < p_Buffer.Length; )
			{
				int read = m_Stream.Read(p_Buffer, pos, p_Buffer.Length - pos);
				if (read == 0)
					return false;
				pos += read;
			}
			return true;
		}

		/// <summary>Sends a reply as tabular result packets of at most 4096 bytes.</summary>
		private void Send(byte[] p_Data)
		{
			int pos = 0;
			do
			{
				int chunk = Math.Min(4096 - 8, p_Data.Length - pos);
				bool last = pos + chunk >= p_Data.Length;
				// Kopf und Daten in einem Stück, damit der Client das Paket mit einem Lesen erhält
				byte[] packet = new byte[chunk + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 1 : 0);
				packet[2] = (byte)((chunk + 8) >> 8);
				packet[3] = (byte)(chunk + 8);
				packet[6] = m_PacketId++;
				Array.Copy(p_Data, pos, packet, 8, chunk);
				m_Stream.Write(packet, 0, packet.Length);
				pos += chunk;
			} while (pos < p_Data.Length);
			m_Stream.Flush();
		}

		private static byte[] PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off); offsets big-endian
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
			MemoryStream reply = new MemoryStream();
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
				offset += options[i].Length;
			}
			reply.WriteByte(0xFF);
			foreach (byte[] option in options)
				reply.Write(option, 0, option.Length);
			return reply.ToArray();
		}

		/// <summary>
		/// Any login is accepted here without checking user or password, unlike SQL Server, which
		/// authenticates it.
		/// </summary>
		private static byte[] Login(byte[] p_Login7)
		{
			int dbOffset = BitConverter.ToUInt16(p_Login7, 68);
			int dbLength = BitConverter.ToUInt16(p_Login7, 70);
			// Without a database in the login this always names master, where SQL Server uses the
			// login's default database.
			string database = dbLength > 0 ? Encoding.Unicode.GetString(p_Login7, dbOffset, dbLength * 2) : "master";

			TdsWriter w = new TdsWriter();
			w.Write((byte)0xE3); // ENVCHANGE database
			w.Write((ushort)(3 + database.Length * 2));
			w.Write((byte)1);
			w.BVarChar(database);
			w.Write((byte)0);
			w.Write((byte)0xE3); // ENVCHANGE collation
			w.Write((ushort)8);
			w.Write((byte)7);
			w.Write((byte)5);
			w.Write(m_Collation);
			w.Write((byte)0);
			string program = "SqlServerStub";
			w.Write((byte)0xAD); // LOGINACK, TDS 7.4
			w.Write((ushort)(10 + program.Length * 2));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.BVarChar(program);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			w.Done(0xFD, 0, 0, 0);
			return w.ToArray();
		}

		private byte[] Batch(byte[] p_Message)
		{
			int start = BitConverter.ToInt32(p_Message, 0);
			TdsWriter w = new TdsWriter();
			RunStatements(w, Encoding.Unicode.GetString(p_Message, start, p_Message.Length - start), new Dictionary<string, object>(), 0xFD, 0);
			return w.ToArray();
		}

		/// <summary>
		/// Runs each statement of the text; each ends with a DONE token of the given kind, all but the
		/// last with DONE_MORE, the last with p_LastMore.
		/// </summary>
		private void RunStatements(TdsWriter w, string p_Sql, Dictionary<string, object> p_Params, byte p_DoneToken, int p_LastMore)
		{
			List<string> statements = Split(p_Sql);
			if (statements.Count == 0)
				w.Done(p_DoneToken, p_LastMore, 0, 0);
			for (int i = 0; i < statements.Count; i++)
			{
				int more = i < statements.Count - 1 ? DONE_MORE : p_LastMore;
				try
				{
					WriteResult(w, Execute(statements[i], p_Params), p_DoneToken, more);
				}
				catch (Exception ex)
				{
					WriteError(w, ex.Message);
					w.Done(p_DoneToken, more | DONE_ERROR, 0, 0);
				}
			}
		}

		private byte[] Rpc(byte[] p_Message)
		{
			TdsWriter w = new TdsWriter();
			try
			{
				TdsReader r = new TdsReader(p_Message);
				ushort nameLength = r.UShort();
				string proc = nameLength == 0xFFFF ? "#" + r.UShort() : r.Chars(nameLength);
				r.UShort(); // OptionFlags
				List<string> names = new List<string>();
				List<object> values = new List<object>();
				while (!r.AtEnd)
				{
					names.Add(r.Chars(r.Byte()));
					r.Byte(); // StatusFlags
					values.Add(r.Value());
				}
				if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
					throw new Exception("Prozedur " + proc + " wird nicht unterstützt");
				// @stmt, @params, dann die Parameter selbst
				Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				for (int i = 2; i < names.Count; i++)
					parameters[names[i]] = values[i];
				// SET-Optionen in sp_executesql gelten, wie bei SQL Server, nur bis zu seinem Ende
				bool fmtOnly = m_FmtOnly, browse = m_Browse;
				RunStatements(w, (string)values[0], parameters, 0xFF, DONE_MORE);
				m_FmtOnly = fmtOnly;
				m_Browse = browse;
				w.Write((byte)0x79); // RETURNSTATUS
				w.Write(0);
				w.Done(0xFE, 0, 0, 0);
			}
			catch (Exception ex)
			{
				w = new TdsWriter();
				WriteError(w, ex.Message);
				w.Done(0xFE, DONE_ERROR, 0, 0);
			}
			return w.ToArray();
		}

		private static void WriteError(TdsWriter w, string p_Message)
		{
			string server = "SqlServerStub";
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + p_Message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			w.Write(50000);
			w.Write((byte)1);  // State
			w.Write((byte)16); // Class
			w.Write((ushort)p_Message.Length);
			w.Write(Encoding.Unicode.GetBytes(p_Message));
			w.BVarChar(server);
			w.Write((byte)0);
			w.Write(1);
		}

		private void WriteResult(TdsWriter w, Result p_Result, byte p_DoneToken, int p_More)
		{
			Table t = p_Result.Table;
			if (t != null)
			{
				w.Write((byte)0x81); // COLMETADATA
				w.Write((ushort)t.Columns.Count);
				foreach (Column col in t.Columns)
				{
					w.Write(0); // UserType
					w.Write((ushort)(0x08 | (col.Nullable ? 0x01 : 0))); // updateable (unknown), nullable
					// wie SQL Server: NOT NULL als DATETIME fester Länge, sonst DATETIMN
					if (col.IsDateTime && !col.Nullable)
						w.Write((byte)0x3D);
					else if (col.IsDateTime)
					{
						w.Write((byte)0x6F);
						w.Write((byte)8);
					}
					else
					{
						w.Write((byte)0xE7);
						w.Write((ushort)(col.Length * 2));
						w.Write(m_Collation);
					}
					w.BVarChar(col.Name);
				}
				if (m_Browse)
				{
					w.Write((byte)0xA4); // TABNAME: one table, one part
					w.Write((ushort)(3 + t.Name.Length * 2));
					w.Write((byte)1);
					w.Write((ushort)t.Name.Length);
					w.Write(Encoding.Unicode.GetBytes(t.Name));
					w.Write((byte)0xA5); // COLINFO: column, table 1, key
					w.Write((ushort)(t.Columns.Count * 3));
					for (int i = 0; i < t.Columns.Count; i++)
						w.Write(new byte[] { (byte)(i + 1), 1, (byte)(t.Columns[i].Key ? 0x08 : 0) });
				}
				foreach (object[] row in p_Result.Rows ?? new List<object[]>())
				{
					w.Write((byte)0xD1); // ROW
					for (int i = 0; i < t.Columns.Count; i++)
					{
						if (t.Columns[i].IsDateTime)
						{
							if (row[i] == null)
							{
								w.Write((byte)0);
								continue;
							}
							DateTime value = (DateTime)row[i];
							if (t.Columns[i].Nullable)
								w.Write((byte)8);
							w.Write((value.Date - BaseDate).Days);
							w.Write((uint)Math.Round(value.TimeOfDay.Ticks * 3 / 100000.0));
						}
						else if (row[i] == null)
							w.Write((ushort)0xFFFF);
						else
						{
							byte[] text = Encoding.Unicode.GetBytes((string)row[i]);
							w.Write((ushort)text.Length);
							w.Write(text);
						}
					}
				}
			}
			w.Done(p_DoneToken, p_More | (p_Result.Count >= 0 ? DONE_COUNT : 0), p_Result.CurCmd, Math.Max(p_Result.Count, 0));
		}

		public static List<string> Split(string p_Sql)
		{
			// Statements are told apart only by semicolons, even one inside a quoted string. SQL
			// Server instead parses the batch and needs no semicolon between statements.
			return p_Sql.Split(';').Select(s => s.Trim()).Where(s => s != "").ToList();
		}

		private static string Unquote(string p_Name)
		{
			string name = p_Name.Trim();
			// Database and schema parts are dropped, so dbo.Lunch and x.Lunch name the same table
			// here, unlike SQL Server, where each schema holds its own tables.
			return name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
		}

		private Table GetTable(string p_Name)
		{
			Table t;
			if (!m_Server.m_Tables.TryGetValue(Unquote(p_Name), out t))
				throw new Exception("Ungültiger Objektname '" + Unquote(p_Name) + "'.");
			return t;
		}

		private static int ColumnIndex(Table p_Table, string p_Name)
		{
			int i = p_Table.Columns.FindIndex(c => c.Name.Equals(Unquote(p_Name), StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				throw new Exception("Ungültiger Spaltenname '" + Unquote(p_Name) + "'.");
			return i;
		}

		private static object Parameter(Dictionary<string, object> p_Params, string p_Name)
		{
			object value;
			if (!p_Params.TryGetValue(p_Name.Trim(), out value))
				throw new Exception("Die Skalarvariable \"" + p_Name.Trim() + "\" muss deklariert werden.");
			return value;
		}

		/// <summary>Comparisons of a column with a parameter, joined by AND.</summary>
		private static Func<object[], bool> Where(Table p_Table, string p_Where, Dictionary<string, object> p_Params)
		{
			List<Func<object[], bool>> conditions = new List<Func<object[], bool>>();
			foreach (string part in Regex.Split(p_Where, @"\s+AND\s+", RegexOptions.IgnoreCase).Where(s => s.Trim() != ""))
			{
				Match m = Regex.Match(part.Trim(), @"^(\S+?)\s*(>=|<=|<>|=|<|>)\s*(@\w+)$");
				if (!m.Success)
					throw new Exception("Bedingung wird nicht unterstützt: " + part.Trim());
				int col = ColumnIndex(p_Table, m.Groups[1].Value);
				string op = m.Groups[2].Value;
				object value = Parameter(p_Params, m.Groups[3].Value);
				conditions.Add(row =>
				{
					if (row[col] == null || value == null)
						return false;
					// Strings compare case-sensitively in the current culture, so 'a' = 'A' is
					// false here, while SQL Server under a case-insensitive collation treats them
					// as equal.
					int c = Comparer.Default.Compare(row[col], value);
					return op == "=" ? c == 0 : op == "<>" ? c != 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
				});
			}
			return row => conditions.All(c => c(row));
		}

		public Result Execute(string p_Sql, Dictionary<string, object> p_Params)
		{
			const RegexOptions opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			string sql = p_Sql.Trim();
			Result result = new Result();
			Match m;
			lock (m_Server.m_Tables)
			{
				if ((m = Regex.Match(sql, @"^SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)$", opt)).Success)
				{
					bool on = m.Groups[2].Value.ToUpperInvariant() == "ON";
					if (m.Groups[1].Value.ToUpperInvariant() == "FMTONLY")
						m_FmtOnly = on;
					else
						m_Browse = on;
				}
				else if ((m = Regex.Match(sql, @"^CREATE\s+TABLE\s+(\S+)\s*\((.*)\)$", opt)).Success)
				{
					Table t = new Table();
					t.Name = Unquote(m.Groups[1].Value);
					foreach (string definition in m.Groups[2].Value.Split(','))
					{
						Match c = Regex.Match(definition.Trim(), @"^(\S+)\s+(datetime|nvarchar\s*\(\s*(\d+)\s*\))(.*)$", opt);
						if (!c.Success)
							throw new Exception("Spaltendefinition wird nicht unterstützt: " + definition.Trim());
						Column col = new Column();
						col.Name = Unquote(c.Groups[1].Value);
						col.IsDateTime = c.Groups[3].Value == "";
						col.Length = col.IsDateTime ? 0 : int.Parse(c.Groups[3].Value);
						string constraints = c.Groups[4].Value.ToUpperInvariant();
						col.Key = constraints.Contains("PRIMARY KEY");
						col.Nullable = !col.Key && !constraints.Contains("NOT NULL");
						t.Columns.Add(col);
					}
					if (m_Server.m_Tables.ContainsKey(t.Name))
						throw new Exception("Es ist bereits ein Objekt mit dem Namen '" + t.Name + "' in der Datenbank vorhanden.");
					m_Server.m_Tables[t.Name] = t;
				}
				else if ((m = Regex.Match(sql, @"^DELETE\s+(?:FROM\s+)?(\S+)(?:\s+WHERE\s+(.+))?$", opt)).Success)
				{
					Table t = GetTable(m.Groups[1].Value);
					Func<object[], bool> where = Where(t, m.Groups[2].Value, p_Params);
					result.Count = m_FmtOnly ? 0 : t.Rows.RemoveAll(row => where(row));
					result.CurCmd = 0xC4;
				}
				else if ((m = Regex.Match(sql, @"^SELECT\s+\*\s+FROM\s+(\S+)(?:\s+WHERE\s+(.+))?$", opt)).Success)
				{
					result.Table = GetTable(m.Groups[1].Value);
					result.CurCmd = 0xC1;
					if (!m_FmtOnly)
					{
						result.Rows = result.Table.Rows.Where(Where(result.Table, m.Groups[2].Value, p_Params)).ToList();
						result.Count = result.Rows.Count;
					}
				}
				else if ((m = Regex.Match(sql, @"^INSERT\s+INTO\s+(\S+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)$", opt)).Success)
				{
					Table t = GetTable(m.Groups[1].Value);
					string[] columns = m.Groups[2].Value.Split(',');
					string[] values = m.Groups[3].Value.Split(',');
					if (columns.Length != values.Length)
						throw new Exception("Die Anzahl der Spalten und Werte stimmt nicht überein.");
					// Values are stored as the parameters bring them, with no conversion to the
					// column type and no check of NOT NULL, primary key uniqueness or nvarchar
					// length, unlike SQL Server, which converts such values or rejects the row
					// with an error.
					object[] row = new object[t.Columns.Count];
					for (int i = 0; i < columns.Length; i++)
						row[ColumnIndex(t, columns[i])] = Parameter(p_Params, values[i]);
					result.CurCmd = 0xC3;
					result.Count = 0;
					if (!m_FmtOnly)
					{
						t.Rows.Add(row);
						result.Count = 1;
					}
				}
				else
					throw new Exception("Anweisung wird nicht unterstützt: " + sql);
			}
			return result;
		}
	}
}
