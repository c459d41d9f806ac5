/*
 * Keeps alarm preview JPEGs on disk, in one folder per day taken from the alarm's own ticks, and
 * reads, lists and deletes them by alarm id or file name. Each alarm id is looked up through
 * AlarmManager to get the record whose ticks pick the folder and whose key names the files. A file
 * is either a plain "alarm{key}.jpg" or a timestamped variant that adds the capture time and
 * camera guid. Storing can redraw the capture time onto the picture through a temporary file. One
 * lock object serializes every write and read that goes through this instance.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Alarm;


namespace VideoOS.Central.Server
{
	/// <summary>
	/// PreviewManager manages access to Alarm Previews stored on the disk.  
	/// Is instantiated as a singleton so only one instance is used for the whole execution of the server.
	/// </summary>
	internal class PreviewManager
	{
		/// <summary>
		/// Singletone instance
		/// </summary>
		static private PreviewManager instance = new PreviewManager();
		/// <summary>
		/// Singleton Instance
		/// </summary>
		static internal PreviewManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Milliseconds from year 1 to the Unix epoch, so that ms-since-1970 image times can be
		/// turned into DateTime ticks.
		/// </summary>
		readonly long epocOffset = new DateTime(1970,1,1).Ticks / TimeSpan.TicksPerMillisecond;

		/// <summary>
		/// Unique lock for ensuring read/write synchronization.
		/// <remarks>
		/// <para>Avoid using 'this' as this itself is public and ohter part of the system may decide to lock this object.</para>
		/// </remarks>
		/// </summary>
		object FileSync = new object();

		internal PreviewManager()
		{
		}

		internal string fullPath(string path,long id)
		{
			return path + @"\alarm" + id + ".jpg";
		}

		/// <summary>
		/// The file is named after the alarm's key, not the id passed in; an unknown alarm gives an
		/// empty string.
		/// </summary>
		internal string ConstructFilename(long id)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return "";
			string path = makeAlarmDir(new DateTime(ai.ticks));
			return fullPath(path, ai.key);
		}

		/// <summary>
		/// Unlike the overload above, this name uses the id argument, and an unknown alarm gives
		/// null.
		/// </summary>
		internal string ConstructFilename(long id, DateTime dt, string cameraGuid)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return null;
			string path = makeAlarmDir(new DateTime(ai.ticks));
			return fullPath(path, id, dt, cameraGuid);
		}

		/// <summary>
		/// Colons in the culture's long time are replaced by dashes; e.g. id 12 at 14:03:07.250
		/// gives "alarm12-14-03-07.250-{guid}.jpg" where the long time is HH:mm:ss.
		/// </summary>
		internal string fullPath(string path,long id,DateTime dt, string cameraGuid)
		{
			return path + @"\alarm" + id + "-" + dt.ToLongTimeString().Replace(':','-') + "." + dt.Millisecond + "-" + cameraGuid + ".jpg";
		}

		internal bool exists(long id)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return false;
			string path = makeAlarmDir(new DateTime(ai.ticks));
			return File.Exists(fullPath(path, ai.key));
		}
		/// <summary>
		/// The day folder is created on demand, so the first preview of a day makes its folder.
		/// </summary>
		internal void store(AlarmInfo ai, byte[] image, int length, bool dateStamp, long imageTime)
		{
			DateTime t = new DateTime(ai.ticks);

			string path = makeAlarmDir(t);

			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);

			string filename = fullPath(path, ai.key);
			store(image, length, dateStamp, imageTime, filename);
		}

		internal void store(AlarmInfo ai, byte[] image, int length, bool dateStamp, long imageTime, DateTime dt, string cameraGuid)
		{
			DateTime t = new DateTime(ai.ticks);

			string path = makeAlarmDir(t);

			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);

			string filename = fullPath(path, ai.key, dt, cameraGuid);
			store(image, length, dateStamp, imageTime, filename);
		}


		/// <summary>
		/// Without a date stamp the bytes go straight to the final name; with one they go to a
		/// ".tmp" file first and are re-encoded with the time drawn on.
		/// </summary>
		private void store(byte[] image, int length, bool dateStamp, long imageTime, string filename)
		{
			string tmpStr = "";
			if (dateStamp)
				tmpStr = ".tmp";

			lock(FileSync)
			{
				FileStream fs = File.Create(filename + tmpStr);
				BinaryWriter bw = new BinaryWriter(fs);
				// A length larger than the buffer is clamped, so only the bytes that exist are
				// written.
				if(length > image.Length)
					length = image.Length;
				bw.Write(image, 0, length);
				bw.Close();
				fs.Close();

				if (dateStamp)
				{
					FileStream fsIn = null;
					Bitmap bitmapIn = null;

					try
					{
						fsIn = new FileStream(filename + tmpStr, FileMode.Open);
						bitmapIn = new Bitmap(fsIn);
						Graphics g = Graphics.FromImage(bitmapIn);

						// e.g. imageTime 0 becomes midnight at the epoch, read as UTC and then
						// shifted to local time.
						DateTime imageDt = new DateTime((imageTime + epocOffset) * TimeSpan.TicksPerMillisecond);
						imageDt = imageDt.ToLocalTime();
						StringFormat stringFormat = new StringFormat();
						Brush brush = new SolidBrush(Color.Red);
						float imageWidth = bitmapIn.Width;
						// Integer division scales the font to the width: a 704-pixel-wide image
						// gives 1 + 20 = 21.
						float fontSize = 1 + bitmapIn.Width / 35;
						Font font = new Font("Arial", fontSize);
						RectangleF rect = new RectangleF(5, 5, imageWidth - 5, 80);
						g.DrawString(imageDt.ToString("yyyy-MM-dd") + " " + imageDt.ToLongTimeString(), font, brush, rect, stringFormat);
						using (FileStream fsOut = File.Create(filename))	// the file layer maps the \ path, the image library would not
							bitmapIn.Save(fsOut, ImageFormat.Jpeg);
						bitmapIn.Dispose();								// Release
						bitmapIn = null;								//  both
						fsIn.Close();									// of
						fsIn = null;									// these
						File.Delete(filename + tmpStr);					// is required to avoid image not saved correctly
					}
					catch (Exception ex)
					{
						Log.Info("ImageLoad", filename + ": File not created - " + ex.Message + ex.StackTrace);
						if (bitmapIn != null)
							bitmapIn.Dispose();

						if (fsIn != null)
							fsIn.Close();

						// If decoding or stamping fails, the unstamped temporary file is renamed
						// to the final name, so the raw image is still kept.
						File.Move(filename + tmpStr, filename);
					}
				}
			}
		}

		/// <summary>
		/// Reads the whole plain preview under the lock; a missing file or unknown alarm gives
		/// null.
		/// </summary>
		internal byte[] getPreview(long id)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return null;
			string path = makeAlarmDir(new DateTime(ai.ticks));
			string filename = fullPath(path, ai.key);

			if(File.Exists(filename))
			{
				lock(FileSync)
				{
					FileStream fs = File.OpenRead(filename);
					BinaryReader br = new BinaryReader(fs);
					// Convert.ToInt32 throws for files of 2 GB or more, so the read is limited to
					// that size.
					byte[] image = br.ReadBytes(Convert.ToInt32(fs.Length));
					br.Close();
					fs.Close();
					return image;
				}
			}
			else
				return null;
		}

		internal string[] getPreviewList(long id)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return null;

			string path = makeAlarmDir(new DateTime(ai.ticks));
			// The plain name and the timestamped variants ("-" after the key) of this key; a wildcard
			// right after the key would also match the files of longer keys that begin with it. Each
			// name is joined to the folder as fullPath joins it, so it equals ConstructFilename's.
			string nameFilter = "alarm" + ai.key;

			try
			{
				if(Directory.Exists(path))
					return Directory.GetFiles(path, nameFilter + ".jpg").Concat(Directory.GetFiles(path, nameFilter + "-*.jpg"))
						.Select(f => path + @"\" + Path.GetFileName(f)).ToArray();
				else
					return null;
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The caller's file name is joined to the alarm's day folder and accepted only if the
		/// resolved path stays inside that folder.
		/// </summary>
		internal byte[] getPreview(long id, string filename)
		{
			AlarmInfo ai = AlarmManager.Instance.getAlarmInfo(id);
			if (ai == null)
				return null;

			string path = makeAlarmDir(new DateTime(ai.ticks));
			string filepath = path + "\\" + filename;

			if(isInDir(path, filepath) && File.Exists(filepath))
			{
				lock(FileSync)
				{
					FileStream fs = File.OpenRead(filepath);
					BinaryReader br = new BinaryReader(fs);
					byte[] image = br.ReadBytes(Convert.ToInt32(fs.Length));
					br.Close();
					fs.Close();
					return image;
				}
			}
			else
				return null;
		}

		internal byte[] getPreview(string fullFilename)
		{
			if(File.Exists(fullFilename))
			{
				lock(FileSync)
				{
					FileStream fs = File.OpenRead(fullFilename);
					BinaryReader br = new BinaryReader(fs);
					byte[] image = br.ReadBytes(Convert.ToInt32(fs.Length));
					br.Close();
					fs.Close();
					return image;
				}
			}
			else
				return null;
		}

		/// <summary>
		/// Removes every preview of the alarm and returns its day folder even when nothing was
		/// found, so the folder can later be passed to deleteDirs.
		/// </summary>
		internal string delete(AlarmInfo ai)
		{
			string path = makeAlarmDir(new DateTime(ai.ticks));

			string nameFilter = "alarm" + ai.key;
			// Handle special case in AlarmManager testing clean delete.
			if(Directory.Exists(path))
			{
				string[] images = Directory.GetFiles(path, nameFilter + ".jpg").Concat(Directory.GetFiles(path, nameFilter + "-*.jpg")).ToArray();
				if(images!=null && images.Length > 0)
				{
					try
					{
						foreach (string image in images)
						{
							// The first failed delete stops the loop and is logged; files after it
							// are left in place.
							File.Delete(image);
						}
					}
					catch (Exception e)
					{
						Log.Error("PreviewManager:delete", "Could not delete file:" + path + "\\" + nameFilter + ", Exception:" + e.Message);
					}
				}
			}
			return path;
		}

		internal string delete(AlarmInfo ai, DateTime dt, string cameraGuid)
		{
			string path = makeAlarmDir(new DateTime(ai.ticks));

			if(Directory.Exists(path))
			{
				string filename = fullPath(path, ai.key, dt, cameraGuid);
				if(File.Exists(filename))
					File.Delete(filename);
			}
			return path;
		}

		internal void delete(AlarmInfo ai, string filename)
		{
			string alarmDir = makeAlarmDir(new DateTime(ai.ticks));
			string filepath = alarmDir + "\\" + filename;

			if(isInDir(alarmDir, filepath) && File.Exists(filepath))
				File.Delete(filepath);
		}

		internal void delete(string filename)
		{
			if(File.Exists(filename))
				File.Delete(filename);
		}

		/// <summary>
		/// Only the keys of the table are used; each folder is removed only when it holds no files,
		/// and any error, such as leftover subfolders, is ignored.
		/// </summary>
		internal void deleteDirs(Hashtable dirs)
		{
			foreach (string path in dirs.Keys)
			{
				if( path != "")
				{
					try
					{
						string[] files = Directory.GetFiles(path);
						if(files.Length == 0)
							Directory.Delete(path);
					}
					catch(Exception)
					{
					}
				}
			}
		}

		internal void close()
		{
		}

		/// <summary>
		/// The folder is normalized to end in exactly one separator, so a sibling folder whose name
		/// only begins with the same text is not taken as inside it.
		/// </summary>
		private static bool isInDir(string dir, string filepath)
		{
			try
			{
				string basePath = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return Path.GetFullPath(filepath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The year is padded to four digits and the month and day to two; RootPath is joined
		/// without a separator, so it must already end with one.
		/// </summary>
		private string makeAlarmDir(DateTime t)
		{
			string adir = string.Format("{0:000#}-{1:0#}-{2:0#}",t.Year,t.Month,t.Day);
			return Server.Instance.RootPath + @"alarms\" + adir;
		}
	}
}
