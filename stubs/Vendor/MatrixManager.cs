/*
 * Stand-in for the maker's video matrix client MatrixManager (VideoActivator shows cameras on a
 * matrix / video wall destination with it). A plain line protocol over TCP to the destination's
 * address and port, one line of tab-separated text each way:
 *   on construction   sends  hello<TAB>{password}
 *                     the peer's answer line sets connected (any line not starting with ERR) and
 *                     SmartMatrix (the line contains the word "smart")
 *   connect(...)      sends  connect<TAB>{guid}<TAB>{devType}<TAB>{address}<TAB>{password}<TAB>{dvrPort}<TAB>{frameRate}<TAB>{resolution}<TAB>{name}
 *                     and gives true when the peer answers a line not starting with ERR.
 * No answer within 5 seconds, or a closed connection, counts as a refusal.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace VideoOS.Central.Shared.Util
{
	public class MatrixManager
	{
		TcpClient client;
		StreamReader reader;
		StreamWriter writer;

		public bool connected;
		public bool SmartMatrix;

		public MatrixManager(string address, string port, string password)
		{
			try
			{
				client = new TcpClient(address, Int32.Parse(port));
				client.ReceiveTimeout = 5000;
				NetworkStream stream = client.GetStream();
				reader = new StreamReader(stream, Encoding.UTF8);
				writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
				string answer = Send("hello", password);
				connected = answer != null;
				SmartMatrix = connected && answer.IndexOf("smart", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			catch (Exception)
			{
				connected = false;
			}
		}

		public bool connect(Guid guid, string devType, string address, string password, string dvrPort, string frameRate, string resolution, string name)
		{
			return connected && Send("connect", guid.ToString(), devType, address, password, dvrPort, frameRate, resolution, name) != null;
		}

		/// <summary>The peer's answer line, or null when it refuses (ERR...), closes or stays silent.</summary>
		string Send(params string[] fields)
		{
			try
			{
				writer.WriteLine(String.Join("\t", Array.ConvertAll(fields, f => (f ?? "").Replace('\t', ' ').Replace('\n', ' '))));
				string answer = reader.ReadLine();
				return answer == null || answer.StartsWith("ERR", StringComparison.OrdinalIgnoreCase) ? null : answer;
			}
			catch (IOException)
			{
				return null;
			}
		}
	}
}
