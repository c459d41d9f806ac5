/*
 * Reads, creates, updates and deletes an IIS virtual directory through ADSI DirectoryEntry
 * objects. A constructor resolves the target path; if the entry exists, its metabase settings are
 * copied into fields, and otherwise only the name and parent entry are kept. Callers then adjust
 * the properties and call CommitChanges, which creates the entry when needed and writes every
 * field back. Delete removes the child from the parent entry. Errors in CommitChanges are shown in
 * a message box and never rethrown.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.IO;
using System.Windows.Forms;

namespace VideoOS.Installation
{
	/// <summary>
    /// Helper class for working with IIS virtual directories.
    /// 
    /// Example:
    ///     string PathToVirDir = @"IIS://localhost/W3SVC/1/Root/MyVirDir";
    ///     VirtualDirectory VirDir = new VirtualDirectory( PathToVirDir );
    /// 
    ///     Virtual Directory Properties:
    ///     AppFriendlyName, AccessRead, AccessWrite, LogAccess, FrontPageWeb, ...et al
	/// </summary>
	public class VirtualDirectory
	{
		//ex:   string PathToVirDir = @"IIS://localhost/W3SVC/1/Root/MyVirDir";

		private const int ADS_AUTH_FLAG_MD5AUTH = 0x10;

		/// <summary>
		/// Container that holds the virtual directory; Delete and CommitChanges commit their
		/// changes through it.
		/// </summary>
		private DirectoryEntry parent;
		/// <summary>
		/// Stays null when the directory did not exist at construction, which is the signal for
		/// CommitChanges to create it.
		/// </summary>
		private DirectoryEntry virdir;

		/// <summary>
		/// An empty or null value makes CommitChanges clear the stored redirect instead of writing
		/// it.
		/// </summary>
		public string HttpRedirect { get => httpRedirect; set => httpRedirect = value; }
		public string AppPoolId { get => appPoolId; set => appPoolId = value; }

		/// <summary>
		///Sets the password for the anonymous user.
		///Note: By default IIS generates a 16-character random password for the IUSR_computer user account that is used for anonymous access. Setting an empty string to this property permits users who do not have their own user account to log on anonymously. However, Microsoft strongly urges that if this approach is used, the password be changed immediately.
		///
		///STOP! - this is a tricky one - needs to be set very carefully (and before you read the anonymous access setting).  If you dont set it then setting the anonymous access to 'true' will cause a lot of other stuff to stop working!Make sure you know you want this value set in the first place!
		/// </summary>
		public string AnonymousUserPass
		{
			get
			{
				return anonymousUserPass;
			}
			set
			{
				anonymousUserPass = value;
			}
		}

		/// <summary>
		/// File system path for the virtual directory.
		///
		/// * I have also modified this to ensure the directory will exist, otherwise
		/// IIS gets cranky ...*
		/// </summary>
		public string Path
		{
			get
			{
				return path;
			}

			set
			{
				// Any non-empty value, including one read from an existing entry in Init, creates
				// the folder on disk when it is missing.
				path = value; if (path != null && path.Length > 0 && !Directory.Exists(path))
					Directory.CreateDirectory(path);
			}
		}

		/// <summary>
        /// Name of the default Web document. (such as, index.asp). 
		/// </summary>
		public string DefaltDoc
		{
			get
			{
				return defaultDoc;
			}

			set
			{
				defaultDoc = value;
			}
		}

		/// <summary>
		/// These defaults are what a newly created directory gets unless callers override them:
		/// read and script access and NTLM on, everything else off.
		/// </summary>
		private string name = "";
		private string anonymousUserPass = "";		// Password for the anonymous user.
		private string path = "";
		private string defaultDoc = "";
		private bool accessRead = true;
		private bool accessExecute = false;
		private bool accessWrite = false;
		private bool authBasic = false;
		private bool authNTLM = true;
		private bool contentIndexed = false;
		private bool enableDefaultDoc = false;
		private bool enableDirBrowsing = false;
		private bool accessSSL = false;
		private bool accessScript = true;
		private bool authAnonymous = false;    // Allow anonymous access.
		private bool authDigest = false;       // Allow digest authentication.
		private string httpRedirect = "";	// HttpRedirect destination
		/// <summary>
		/// Null means CommitChanges leaves the application pool of the entry untouched.
		/// </summary>
		private string appPoolId = null;

		/// <summary>
		/// Flag indicating read access is permited.
		///        [Read]Access flag in the metabase is 0x00000004
		/// </summary>
		public bool AccessRead
		{
			get
			{
				return accessRead;
			}

			set
			{
				accessRead = value;
			}
		}

		/// <summary>
		/// Allow anonymous access.
		///
		/// The following properties are based on IIS Metabase bit properties (See IIS SDK for more details.)
		/// </summary>
		public bool AuthAnonymous
		{
			get
			{
				return authAnonymous;
			}

			set
			{
				authAnonymous = value;
			}
		}

		/// <summary>
		/// Flag indicating script execute access is permited.
		///        [Execute]Access flag in the metabase is 0x00000200 
		/// </summary>
		public bool AccessExecute
		{
			get
			{
				return accessExecute;
			}

			set
			{
				accessExecute = value;
			}
		}

		/// <summary>
		/// Flag indicating write access is permited.
		///        [Write]Access flag in th metabase is 0x00000008
		/// </summary>
		public bool AccessWrite
		{
			get
			{
				return accessWrite;
			}

			set
			{
				accessWrite = value;
			}
		}

		/// <summary>
		/// Allow basic authentication.
		/// </summary>
		public bool AuthBasic
		{
			get
			{
				return authBasic;
			}

			set
			{
				authBasic = value;
			}
		}

		/// <summary>
		/// Allow Windows NT Challenge/Response authentication.
		/// </summary>
		public bool AuthNTLM
		{
			get
			{
				return authNTLM;
			}

			set
			{
				authNTLM = value;
			}
		}

		/// <summary>
		/// Allow digest authentication.
		/// </summary>
		public bool AuthDigest
		{
			get
			{
				return authDigest;
			}

			set
			{
				authDigest = value;
			}
		}

		/// <summary>
		/// Flag indicating if all files contained in the
		/// virtual directory are to be indexed for content searches.
		/// </summary>
		public bool ContentIndexed
		{
			get
			{
				return contentIndexed;
			}

			set
			{
				contentIndexed = value;
			}
		}

		/// <summary>
		/// Flag indicating if the default Web page is to be enabled
		/// for the resource specified by the IADsWebVirtualDir.Path
		/// property. If this property is TRUE only the default document
		/// indicated by the IADsWebVirtualDir.DefaultDoc property is
		/// returned to the client.
		/// </summary>
		public bool EnableDefaultDoc
		{
			get
			{
				return enableDefaultDoc;
			}

			set
			{
				enableDefaultDoc = value;
			}
		}

		/// <summary>
		/// Flag indicating if the user may view a detailed directory listing if
		/// no default page is present when they browse to the server. If this
		/// property is TRUE, the user will see a directory listing when no default
		/// page is present instead of the 403.14 - Forbidden HTTP error message.
		/// </summary>
		public bool EnableDirBrowsing
		{
			get
			{
				return enableDirBrowsing;
			}

			set
			{
				enableDirBrowsing = value;
			}
		}

		/// <summary>
		/// Flag indicating if SSL access is permited
		/// <br>SslAccessFlags	0xfc000000  </br>
		/// </summary>
		public bool AccessSSL
		{
			get
			{
				return accessSSL;
			}
			set
			{
				accessSSL = value;
			}
		}

		public bool AccessScript
		{
			get
			{
				return accessScript;
			}
			set
			{
				accessScript = value;
			}
		}


		/// <summary>
		/// Keys are file extensions and values are the rest of the mapping after the comma;
		/// StringDictionary keeps its keys in lowercase.
		/// </summary>
		private StringDictionary scriptMapsToAdd = new StringDictionary();
		public StringDictionary ScriptMapsToAdd
		{
			get
			{
				return scriptMapsToAdd;
			}
		}

		/// <summary>
		/// Extensions whose first matching mapping is dropped in CommitChanges, after the additions
		/// are applied.
		/// </summary>
		private StringCollection scriptMapsToRemove = new StringCollection();
		public StringCollection ScriptMapsToRemove
		{
			get
			{
				return scriptMapsToRemove;
			}
		}


		public VirtualDirectory(int WebSiteId, string VirDirName)
		{
			//eg @"IIS://localhost/W3SVC/1/Root/MyVirDir"
			Init("IIS://localhost/W3SVC/" + WebSiteId + "/Root/" + VirDirName);
		}

		public VirtualDirectory(string IISpathToVirDirParent, string VirDirName)
		{
			// TrimEnd strips the trailing slashes of the parent path, so exactly one slash joins it
			// to the name; a leading slash stays, so a metabase path keeps its /LM/ prefix.
			Init(IISpathToVirDirParent.TrimEnd('/') + "/" + VirDirName);
		}

		public VirtualDirectory(DirectoryEntry VirDir)
		{
			Init(VirDir);
		}


		/// <summary>
		/// Takes the name and parent from the entry itself, so the entry must already be bound.
		/// </summary>
		private void Init(DirectoryEntry VirDir)
		{
			parent = VirDir.Parent;
			name = VirDir.Name;
			virdir = VirDir;
		}


		private void Init(string IISpathToVirDir)
		{
			IISpathToVirDir = IISpathToVirDir.Replace("/LM/", "IIS://localhost/");
			string IISpathToVirDirWithoutLastSlash = IISpathToVirDir.TrimEnd('/');

			try
			{
				if (DirectoryEntry.Exists(IISpathToVirDirWithoutLastSlash))
				{
					Init(new DirectoryEntry(IISpathToVirDirWithoutLastSlash));

					// Every property is read at index 0 and cast directly, so a missing value
					// throws and lands in the catch below, with virdir already assigned.
					AnonymousUserPass = virdir.Properties["AnonymousUserPass"][0].ToString();
					Path = this.virdir.Properties["Path"][0].ToString();
					DefaltDoc = virdir.Properties["DefaultDoc"][0].ToString();
					AccessRead = (bool)virdir.Properties["AccessRead"][0];
					AccessExecute = (bool)virdir.Properties["AccessExecute"][0];
					AccessWrite = (bool)virdir.Properties["AccessWrite"][0];
					AuthBasic = (bool)virdir.Properties["AuthBasic"][0];
					AuthNTLM = (bool)virdir.Properties["AuthNTLM"][0];
					AuthAnonymous = (bool)virdir.Properties["AuthAnonymous"][0];
					// AuthDigest is not stored on its own; it comes from the ADS_AUTH_FLAG_MD5AUTH
					// bit of AuthFlags.
					AuthDigest = ((int)virdir.Properties["AuthFlags"][0] & ADS_AUTH_FLAG_MD5AUTH) != 0;
					ContentIndexed = (bool)virdir.Properties["ContentIndexed"][0];
					EnableDefaultDoc = (bool)virdir.Properties["EnableDefaultDoc"][0];
					EnableDirBrowsing = (bool)virdir.Properties["EnableDirBrowsing"][0];
					AccessSSL = (bool)this.virdir.Properties["AccessSSL"][0];
					AccessScript = (bool)this.virdir.Properties["AccessScript"][0];
					HttpRedirect = virdir.Properties["HttpRedirect"][0].ToString();
					// AppPoolId is read only when the entry carries it; otherwise the field stays
					// null.
					if (virdir.Properties.Contains("AppPoolId"))
					{
						AppPoolId = (string)virdir.Properties["AppPoolId"][0];
					}
				}
				else
				{
					name = IISpathToVirDirWithoutLastSlash
						.Split('/').GetValue(IISpathToVirDirWithoutLastSlash.Split('/').GetUpperBound(0)).ToString();
					parent = new DirectoryEntry(IISpathToVirDirWithoutLastSlash.Substring(0,
						IISpathToVirDirWithoutLastSlash.LastIndexOf("/")));
				}
			}
			catch (Exception)
			{
				// Same split as for a missing entry, so a failed lookup still leaves a name and
				// parent to work with.
				name = IISpathToVirDirWithoutLastSlash
					.Split('/').GetValue(IISpathToVirDirWithoutLastSlash.Split('/').GetUpperBound(0)).ToString();
				parent = new DirectoryEntry(IISpathToVirDirWithoutLastSlash.Substring(0,
					IISpathToVirDirWithoutLastSlash.LastIndexOf("/")));
			}

		}


		public void Delete()
		{
			// Finds the child by name and class IIsWebVirtualDir; the removal only takes effect
			// once the parent is committed.
			parent.Children.Remove(parent.Children.Find(name, "IIsWebVirtualDir"));
			parent.CommitChanges();
		}

		public void CommitChanges()
		{
			// Holds the step in progress, so the message box in the outer catch can name the step
			// that failed.
			string part = "Init-0";
			try
			{
				if (virdir == null)
				{
					part = "init-1 " + name + ", Parent=" + parent.Path;
					virdir = parent.Children.Add(name, "IIsWebVirtualDir");
					part = "init-2";
					// Makes the new entry an application, then commits it so the property writes
					// below update an entry that exists.
					virdir.Invoke("AppCreate", true);
					part = "init-3";
					virdir.CommitChanges();
				}

				part = "AnonymousUserPass";
				// An empty password is skipped, which keeps whatever password the entry already
				// stores.
				if (AnonymousUserPass != null && AnonymousUserPass != string.Empty)
					virdir.Properties["AnonymousUserPass"][0] = AnonymousUserPass;
				part = "AuthAnonymous";
				virdir.Properties["AuthAnonymous"][0] = AuthAnonymous;
				// A failure to set the path is reported, and the remaining properties are still
				// written.
				try
				{
					part = "Path";
					virdir.Properties["Path"][0] = Path;
				}
				catch (Exception)
				{
					MessageBox.Show("IIS path may not be correct, please re-check IIS WebSite setup afterwards");
				}
				part = "DefaultDoc";
				virdir.Properties["DefaultDoc"][0] = DefaltDoc;
				part = "AccessRead";
				virdir.Properties["AccessRead"][0] = AccessRead;
				part = "AccessExecute";
				virdir.Properties["AccessExecute"][0] = AccessExecute;
				part = "AccessWrite";
				virdir.Properties["AccessWrite"][0] = AccessWrite;
				part = "AuthBasic";
				virdir.Properties["AuthBasic"][0] = AuthBasic;
				part = "AuthNTLM";
				virdir.Properties["AuthNTLM"][0] = AuthNTLM;
				part = "ContentIndexed";
				virdir.Properties["ContentIndexed"][0] = ContentIndexed;
				part = "EnableDefaultDoc";
				virdir.Properties["EnableDefaultDoc"][0] = EnableDefaultDoc;
				part = "EnableDirBrowsing";
				virdir.Properties["EnableDirBrowsing"][0] = EnableDirBrowsing;
				part = "AccessSSL";
				virdir.Properties["AccessSSL"][0] = AccessSSL;
				part = "AccessScript";
				virdir.Properties["AccessScript"][0] = AccessScript;

				part = "AuthFlags";
				// When AuthDigest is true, the MD5 bit is ORed into the existing AuthFlags;
				// otherwise it is cleared from them.
				virdir.Properties["AuthFlags"][0] = AuthDigest ? (int)virdir.Properties["AuthFlags"][0] | ADS_AUTH_FLAG_MD5AUTH :
						(int)virdir.Properties["AuthFlags"][0] & ~ADS_AUTH_FLAG_MD5AUTH;

				//HttpRedirect - cant just remove the value from the list, it needs to be overwritten
				part = "last-part";
				if (HttpRedirect == null || HttpRedirect.Length == 0)
				{
					try
					{
						// Control code 1 is the ADSI clear operation, which removes the redirect
						// value instead of storing an empty string.
						virdir.Invoke("PutEx", "1", "HttpRedirect", "");
					}
					catch (Exception e)
					{
						MessageBox.Show("VirtualDirectory:  CommitChanges PutEx invoke created:" + e.Message + e.StackTrace);
					}
				}
				else
					virdir.Properties["HttpRedirect"][0] = HttpRedirect;
				// The pool is written only when one was set and the entry already has the
				// property.
				if (AppPoolId != null && virdir.Properties.Contains("AppPoolId"))
				{
					virdir.Properties["AppPoolId"][0] = AppPoolId;
				}

				part = "ScriptMaps";
				// Each mapping is compared by the text before its first comma, with a
				// case-sensitive match against the key.
				PropertyValueCollection vc = virdir.Properties["ScriptMaps"];
				foreach (System.Collections.DictionaryEntry de in scriptMapsToAdd)
				{
					string extension = (string)de.Key;
					// Search for existing extension mapping
					int foundIndex = -1;
					for (int i = 0; i < vc.Count; i++)
					{
						string mapping = vc[i] as string;
						if (mapping != null)
						{
							string ext = mapping.Substring(0, mapping.IndexOf(","));
							if (extension == ext)
							{
								foundIndex = i;
								break;
							}
						}
					}
					// A matching mapping is replaced where it stands; otherwise the new one is
					// appended. For example, key .abc with value handler.dll,1 gives
					// .abc,handler.dll,1.
					if (foundIndex == -1)
						vc.Add(extension + "," + (string)de.Value);
					else
						vc[foundIndex] = extension + "," + (string)de.Value;
				}
				part = "ScriptMaps-2";
				// Only the first mapping for each extension is removed, because the loop breaks
				// after one match.
				foreach (string extension in scriptMapsToRemove)
				{
					// Search for existing extension mapping
					for (int i = 0; i < vc.Count; i++)
					{
						string mapping = (string)vc[i];
						string ext = mapping.Substring(0, mapping.IndexOf(","));
						if (extension == ext)
						{
							vc.RemoveAt(i);
							break;
						}
					}
				}


				// The entry is committed first and then the parent; both are closed afterwards.
				virdir.CommitChanges();
				parent.CommitChanges();
				virdir.Close();
				parent.Close();
			}
			catch (Exception e)
			{
				// The exception is swallowed here, so callers such as Install never see failures
				// from this method.
				MessageBox.Show("Install issue at:" + part + "  " + e.Message);
			}
		}
	}
}
