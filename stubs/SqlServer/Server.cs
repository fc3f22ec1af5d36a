// Stand-in for the SQL Server Express instance MD8DATA, which can't be had here: it registers the
// instance, answers the SQL Server Browser on UDP 1434 and speaks the part of TDS that SqlClient
// needs to log in as sa and run DROP LOGIN on the logins it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
	public class Server
	{
		public readonly List<string> Logins;
		public string Password;
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));

		public Server(string password, IEnumerable<string> logins)
		{
			Password = password;
			Logins = new List<string>(logins);
			Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\MD8DATA").Close();
			listener.Start();
			new Thread(Browse) { IsBackground = true }.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		static void Main(string[] args)
		{
			new Server(args[0], args.Skip(1));
			Thread.Sleep(Timeout.Infinite);
		}

		void Browse()
		{
			byte[] reply = Encoding.ASCII.GetBytes("\x05..ServerName;" + Environment.MachineName
				+ ";InstanceName;MD8DATA;IsClustered;No;Version;14.0.1000.169;tcp;"
				+ ((IPEndPoint)listener.LocalEndpoint).Port + ";;");
			reply[1] = (byte)(reply.Length - 3);
			reply[2] = (byte)((reply.Length - 3) >> 8);
			for (IPEndPoint client = null; ; )
			{
				if (Encoding.ASCII.GetString(browser.Receive(ref client)).ToUpper() == "\x04MD8DATA\0")
					browser.Send(reply, reply.Length, client);
			}
		}

		void Accept()
		{
			while (true)
			{
				NetworkStream stream = listener.AcceptTcpClient().GetStream();
				new Thread(() => Serve(stream)) { IsBackground = true }.Start();
			}
		}

		void Serve(NetworkStream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			MemoryStream message = new MemoryStream();
			try
			{
				// Each packet: type, status (0x01 ends the message), u16 BE length, spid, id, window.
				for (byte[] header; (header = reader.ReadBytes(8)).Length == 8; )
				{
					byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
					message.Write(body, 0, body.Length);
					if ((header[1] & 1) == 0)
						continue;
					byte[] reply = Answer(header[0], message.ToArray());
					message.SetLength(0);
					reply = new byte[] { 4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 }.Concat(reply).ToArray();
					stream.Write(reply, 0, reply.Length);
				}
			}
			catch (IOException)
			{
			}
			stream.Close();
		}

		byte[] Answer(int type, byte[] message)
		{
			if (type == 0x12)
				return new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 };	// PRELOGIN: ENCRYPTION not supported
			MemoryStream tokens = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(tokens);
			string error = null;
			if (type == 0x10)
			{
				// LOGIN7: user name and password at payload offsets 40 and 44, the password scrambled
				int at = Offset(message, 44), length = 2 * Offset(message, 46);
				for (int i = at; i < at + length; i++)
				{
					int b = message[i] ^ 0xA5;
					message[i] = (byte)(b << 4 | b >> 4);
				}
				string user = Encoding.Unicode.GetString(message, Offset(message, 40), 2 * Offset(message, 42));
				if (user == "sa" && Encoding.Unicode.GetString(message, at, length) == Password)
					writer.Write(new byte[] { 0xAD, 0x0A, 0, 1, 0x74, 0, 0, 4, 0, 0x0E, 0, 3, 0xE8 });
				else
					error = Error(writer, 18456, 14, "Login failed for user '" + user + "'.");
			}
			else
			{
				// SQL batch: ALL_HEADERS, whose first u32 is its length, then the statement
				string sql = Encoding.Unicode.GetString(message, 4, message.Length - 4).Substring(BitConverter.ToInt32(message, 0) / 2 - 2);
				Match drop = Regex.Match(sql, @"^DROP LOGIN \[((?:[^\]]|\]\])*)\]$");
				string name = drop.Groups[1].Value.Replace("]]", "]");
				lock (Logins)
				{
					if (!drop.Success)
						error = Error(writer, 102, 15, "Only DROP LOGIN [name] is served.");
					else if (!Logins.Remove(name))
						error = Error(writer, 15151, 16, "Cannot drop the login '" + name + "', because it does not exist or you do not have permission.");
				}
				Console.WriteLine(sql + " -> " + (error ?? "done"));
			}
			// DONE: status (2 after an error), current command, row count
			writer.Write((byte)0xFD);
			writer.Write((short)(error == null ? 0 : 2));
			writer.Write((short)0);
			writer.Write(0L);
			return tokens.ToArray();
		}

		static int Offset(byte[] message, int at)
		{
			return BitConverter.ToUInt16(message, at);
		}

		static string Error(BinaryWriter writer, int number, byte level, string text)
		{
			writer.Write((byte)0xAA);
			writer.Write((short)(14 + 2 * text.Length));
			writer.Write(number);
			writer.Write((byte)1);
			writer.Write(level);
			writer.Write((short)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
			writer.Write(0);	// empty server and procedure names, then line number 0
			writer.Write((short)0);
			return text;
		}
	}
}
