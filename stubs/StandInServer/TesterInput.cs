/*
 * What the tester feeds a stand-in mode: lines from standard input, and lines appended to a file that
 * is followed like tail -f (lines already in the file at the start are not taken).
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace StandInServer
{
	internal static class TesterInput
	{
		internal static void Read(TextReader input, Action<string> line)
		{
			string l;
			while ((l = input.ReadLine()) != null)
				line(l);
		}

		internal static void Follow(string path, Action<string> line)
		{
			long position = File.Exists(path) ? new FileInfo(path).Length : 0;
			string partial = "";
			while (true)
			{
				Thread.Sleep(200);
				if (!File.Exists(path))
					continue;
				using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				{
					if (f.Length < position)
						position = 0; // the file was truncated or replaced
					f.Seek(position, SeekOrigin.Begin);
					string added = new StreamReader(f, new UTF8Encoding(false)).ReadToEnd();
					position = f.Length;
					string[] lines = (partial + added).Split('\n');
					partial = lines[lines.Length - 1];
					for (int i = 0; i < lines.Length - 1; i++)
						line(lines[i]);
				}
			}
		}
	}
}
