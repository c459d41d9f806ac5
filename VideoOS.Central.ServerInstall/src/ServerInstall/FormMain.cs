/*
 * Runs a setup wizard with three pages: a license agreement, a page for the license key and
 * options, and an installation that reports its progress. The constructor reads stored registry
 * values (admin account, license key, database path) and checks which parts are already installed.
 * For each part it finds, it clears the matching Install flag and grays the step label. After the
 * user agrees to the license, every edit of the key or change of web site checks the key again
 * through SLCValidator, and Next is enabled only when the key is valid. Next locks the inputs and
 * starts task() on a worker thread. task() runs the database, service and IIS steps in order and
 * stops at the first failure. show and showArrow carry its progress back to the UI thread.
 */
using System;
using System.Collections;
using System.Resources;
using System.Security.Principal;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;

using VideoOS.Central.Util;

namespace VideoOS.Central.ServerInstall
{
	using Util = VideoOS.Central.Util.Util;

	#region Public declarations
	/// <summary>
	/// CheckLicense switches on these values as returned by SLCValidator.CheckSLC. It turns each
	/// failure into its own localized message.
	/// </summary>
	public enum LicenseCheckResult
	{
		/// <summary>
		/// License is valid
		/// </summary>
		OK = 0,
		/// <summary>
		/// Not a valid license (decryption fails, not a license etc.)
		/// </summary>
		InvalidLicense = 1,
		/// <summary>
		/// License is not for this product
		/// </summary>
		InvalidProductCode = 2,
        /// <summary>
        /// Error while checking license
        /// </summary>
        Error = 3
	}
	#endregion

	/// <summary>
	/// Summary description for FormMain.
	/// </summary>
	internal class FormMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the localized message strings used by the license checks and the cancel prompt.
		/// </summary>
		private System.Resources.ResourceManager _resourceManager;

		/// <summary>
		/// Lets show post itself to the UI thread when it is called from the install thread.
		/// </summary>
		private delegate void showDelegate(string tx);

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox _licenseTextBox;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button buttonNext;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.GroupBox groupBox6;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label labelStep0;
		private System.Windows.Forms.Label labelStep1;
		private System.Windows.Forms.Label labelStep2;
		private System.Windows.Forms.Label labelStep3;
		private System.Windows.Forms.Label labelStep4;
		private System.Windows.Forms.Label labelStep5;
		private System.Windows.Forms.TextBox textBoxInfo;
		private System.Windows.Forms.Label Arrow0;
		private System.Windows.Forms.Label Arrow1;
		private System.Windows.Forms.Label Arrow2;
		private System.Windows.Forms.Label Arrow3;
		private System.Windows.Forms.Label Arrow4;
		private System.Windows.Forms.Label Arrow5;
        private System.Windows.Forms.TextBox textBoxLicense;
		private System.Windows.Forms.Button buttonAgree;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox comboBoxWebSites;
		private System.Windows.Forms.TextBox textBoxDBlocation;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Button buttonDBselect;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.GroupBox groupBoxLicense;

		/// <summary>
		/// Starts as the current Windows account, but a stored "admin" registry value takes its
		/// place.
		/// </summary>
		private string userName = "";
		/// <summary>
		/// Holds the license key stored from an earlier run. It fills the key box and is compared
		/// with CentralConstants.sLic to spot an older installation.
		/// </summary>
		private string slc = "";

		private DBInstaller dbInstall = new DBInstaller();
		private ServiceInstall serviceInstall = new ServiceInstall();
		private WebServiceInstall webServiceInstall = new WebServiceInstall();

		/// <summary>
		/// Each flag that is still true means its step runs in task(). The constructor clears a
		/// flag when it finds that component already installed.
		/// </summary>
		private bool InstallDB = true;
		private bool InstallService = true;
		private bool InstallIIS = true;
		/// <summary>
		/// Kept apart from InstallIIS because the ASP.NET registration can be skipped while the IIS
		/// step itself still runs.
		/// </summary>
		private bool InstallIISReg = true;
		/// <summary>
		/// A value of 0 means no SumCheck value was stored, so leaving the agreement page saves the
		/// current ticks. It is set to -1 when the database is already present, which stops that
		/// save.
		/// </summary>
		private long firstTimeInstall = 0;

		private System.ComponentModel.Container components = null;

		internal FormMain()
		{
			_resourceManager = new ResourceManager("VideoOS.Central.ServerInstall.src.Strings", Assembly.GetExecutingAssembly());

			//
			// Required for Windows Form Designer support
			//
            InitializeComponent();

			userName = "";

			try
			{
				if (WindowsIdentity.GetCurrent() != null)
					userName = WindowsIdentity.GetCurrent().Name;
			}
			catch(Exception)
			{
				MessageBox.Show( "Notice: This install program will only perform correctly when running from your local disk.");
				Environment.Exit(0);
			}
			// The stored value wins and is written back, so the account from the first run stays
			// in place on later runs.
			string admin = Util.ReadRegistryValue("admin");
			if(admin != null)
				userName = admin;

			Util.WriteRegistryValue("admin", userName);
            

			slc = Util.ReadRegistryValue("SLClicense");
			if(slc != string.Empty)
				_licenseTextBox.Text = slc;
			string sumCheck = Util.LoadAndDecryptParameter("SumCheck");
			if(sumCheck != null && sumCheck != string.Empty)
				firstTimeInstall = Convert.ToInt64(sumCheck);
			else
				firstTimeInstall = 0; // new install probably
		    textBoxDBlocation.Text = Util.ReadRegistryValue("DBpath");

			// Sets Next's state from the key that was filled in. The combo box is still empty here
			// and InstallIIS is still true, so Next stays disabled.
			_licenseTextBox_TextChanged(null, null);

			// With the database already present, the password and location inputs are turned off
			// and step 2 is skipped.
			if(dbInstall.IsMSDEInstalled())
			{
				labelStep2.ForeColor = Color.Gray;
				InstallDB = false;
				textBox1.Enabled = false;
				textBoxDBlocation.Enabled = false;
				buttonDBselect.Enabled = false;
				firstTimeInstall = -1;
			}

			if(serviceInstall.IsServiceInstalled())
			{
				labelStep3.ForeColor = Color.Gray;
				InstallService = false;
			}

			ArrayList webSites = null;

			webSites = webServiceInstall.WebSites;

			// Without web sites the user either drops both IIS steps or ends the process at once.
			if(webSites == null || webSites.Count == 0)
			{
				if(MessageBox.Show("IIS not installed, no Web Sites found, or you are installing on Vista.  "
					+ "Do you wish to continue installing all other " + CentralConstants.ProductNameShort + " components?", 
					"Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					labelStep4.ForeColor = Color.Gray;
					InstallIISReg = false;
					InstallIIS = false;
					comboBoxWebSites.Enabled = false;
				}
				else
				{
					Environment.Exit(0);
				}
			}

			if(webSites != null)
			{
				foreach(SiteInfo info in webSites)
				{
					comboBoxWebSites.Items.Add(info);
					// Setting SelectedItem raises SelectedIndexChanged, so picking the stored site
					// id also runs the license check again.
					if(webServiceInstall.WebSiteID == info.id)
						comboBoxWebSites.SelectedItem = info;
				}
			}

			if(InstallIIS)
			{
				// If the web service is present, only the ASP.NET registration is skipped. If the
				// service is installed but the web service is not, the service step is turned back
				// on.
				if(webServiceInstall.IsWebServiceInstalled())
				{
					labelStep4.ForeColor = Color.Gray;
					InstallIISReg = false;
					comboBoxWebSites.Enabled = false;
				}
				else
				{
					if(!InstallService)
					{
                        MessageBox.Show("Incorrect installation at present: " + CentralConstants.ProductNameShort + " is installed but IIS registration is not.  Installation will proceed.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						labelStep3.ForeColor = Color.Black;
						InstallService = true;
					}
				}
			}

			Arrow0.Visible = true;
			SetLicenseView(true);
			// license.txt is read from the current working directory.
			StreamReader sr = new StreamReader("license.txt");
			textBoxLicense.Text = sr.ReadToEnd();
			sr.Close();

			// A stored key that lacks the current prefix, together with an installed service,
			// counts as an older version. Answering No ends the process.
			if( (slc != null)  && slc.StartsWith(CentralConstants.sLic) == false && InstallService == false)
			{
				if(MessageBox.Show( "A previous version of " + CentralConstants.ProductNameShort + " appear to be installed. You should uninstall previous version before installing this one.  Do you wish to continue anyway?", 
					"Warning", MessageBoxButtons.YesNo)==DialogResult.No)
				{
					Environment.Exit(0);
				}
			}



        }

		/// <summary>
		/// Switches between the agreement page (true) and the key and options page (false). Only
		/// the false branch records the first-install timestamp.
		/// </summary>
		private void SetLicenseView(bool showLicense)
		{
			if(showLicense)
			{
				this.Arrow0.Visible = true;
				this.buttonAgree.Show();
				this.groupBoxLicense.Show();
				this.groupBox1.Hide();
				this.buttonNext.Hide();
			}
			else
			{
				this.Arrow0.Visible = false;
				this.Arrow1.Visible = true;
				this.labelStep0.ForeColor = Color.Gray;
				this.buttonAgree.Hide();
				this.groupBoxLicense.Hide();
				this.groupBox1.Show();
				this.buttonNext.Show();
				// Saves SumCheck only when no value was stored and no database was found. Example:
				// a fresh machine reads no SumCheck, so it saves DateTime.Now.Ticks here.
				if(firstTimeInstall == 0)
					Util.SaveAndEncryptParameter("SumCheck", DateTime.Now.Ticks.ToString());
				_licenseTextBox.Focus();
			}
		}

		/// <summary>
		/// Builds the controls from the form's resources. The web-site combo box shares
		/// _licenseTextBox_TextChanged, so changing the site also checks the key again.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.label1 = new System.Windows.Forms.Label();
            this._licenseTextBox = new System.Windows.Forms.TextBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonNext = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonDBselect = new System.Windows.Forms.Button();
            this.textBoxDBlocation = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBoxWebSites = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxInfo = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonClose = new System.Windows.Forms.Button();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.Arrow0 = new System.Windows.Forms.Label();
            this.labelStep0 = new System.Windows.Forms.Label();
            this.Arrow5 = new System.Windows.Forms.Label();
            this.Arrow4 = new System.Windows.Forms.Label();
            this.Arrow3 = new System.Windows.Forms.Label();
            this.Arrow2 = new System.Windows.Forms.Label();
            this.Arrow1 = new System.Windows.Forms.Label();
            this.labelStep5 = new System.Windows.Forms.Label();
            this.labelStep4 = new System.Windows.Forms.Label();
            this.labelStep3 = new System.Windows.Forms.Label();
            this.labelStep2 = new System.Windows.Forms.Label();
            this.labelStep1 = new System.Windows.Forms.Label();
            this.groupBoxLicense = new System.Windows.Forms.GroupBox();
            this.textBoxLicense = new System.Windows.Forms.TextBox();
            this.buttonAgree = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.groupBoxLicense.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // _licenseTextBox
            // 
            resources.ApplyResources(this._licenseTextBox, "_licenseTextBox");
            this._licenseTextBox.Name = "_licenseTextBox";
            this._licenseTextBox.TextChanged += new System.EventHandler(this._licenseTextBox_TextChanged);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Click += new System.EventHandler(this._cancelButton_Click);
            // 
            // buttonNext
            // 
            resources.ApplyResources(this.buttonNext, "buttonNext");
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Click += new System.EventHandler(this._nextButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonDBselect);
            this.groupBox1.Controls.Add(this.textBoxDBlocation);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.comboBoxWebSites);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.textBoxInfo);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this._licenseTextBox);
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Controls.Add(this.label3);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // buttonDBselect
            // 
            resources.ApplyResources(this.buttonDBselect, "buttonDBselect");
            this.buttonDBselect.Name = "buttonDBselect";
            this.buttonDBselect.Click += new System.EventHandler(this.clickLocation);
            // 
            // textBoxDBlocation
            // 
            resources.ApplyResources(this.textBoxDBlocation, "textBoxDBlocation");
            this.textBoxDBlocation.Name = "textBoxDBlocation";
            this.textBoxDBlocation.ReadOnly = true;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // comboBoxWebSites
            // 
            resources.ApplyResources(this.comboBoxWebSites, "comboBoxWebSites");
            this.comboBoxWebSites.Name = "comboBoxWebSites";
            this.comboBoxWebSites.SelectedIndexChanged += new System.EventHandler(this._licenseTextBox_TextChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // textBoxInfo
            // 
            resources.ApplyResources(this.textBoxInfo, "textBoxInfo");
            this.textBoxInfo.Name = "textBoxInfo";
            this.textBoxInfo.ReadOnly = true;
            this.textBoxInfo.TabStop = false;
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // textBox1
            // 
            resources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // buttonClose
            // 
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Click += new System.EventHandler(this._closeButton_Click);
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.Arrow0);
            this.groupBox6.Controls.Add(this.labelStep0);
            this.groupBox6.Controls.Add(this.Arrow5);
            this.groupBox6.Controls.Add(this.Arrow4);
            this.groupBox6.Controls.Add(this.Arrow3);
            this.groupBox6.Controls.Add(this.Arrow2);
            this.groupBox6.Controls.Add(this.Arrow1);
            this.groupBox6.Controls.Add(this.labelStep5);
            this.groupBox6.Controls.Add(this.labelStep4);
            this.groupBox6.Controls.Add(this.labelStep3);
            this.groupBox6.Controls.Add(this.labelStep2);
            this.groupBox6.Controls.Add(this.labelStep1);
            resources.ApplyResources(this.groupBox6, "groupBox6");
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.TabStop = false;
            // 
            // Arrow0
            // 
            resources.ApplyResources(this.Arrow0, "Arrow0");
            this.Arrow0.Name = "Arrow0";
            // 
            // labelStep0
            // 
            resources.ApplyResources(this.labelStep0, "labelStep0");
            this.labelStep0.Name = "labelStep0";
            // 
            // Arrow5
            // 
            resources.ApplyResources(this.Arrow5, "Arrow5");
            this.Arrow5.Name = "Arrow5";
            // 
            // Arrow4
            // 
            resources.ApplyResources(this.Arrow4, "Arrow4");
            this.Arrow4.Name = "Arrow4";
            // 
            // Arrow3
            // 
            resources.ApplyResources(this.Arrow3, "Arrow3");
            this.Arrow3.Name = "Arrow3";
            // 
            // Arrow2
            // 
            resources.ApplyResources(this.Arrow2, "Arrow2");
            this.Arrow2.Name = "Arrow2";
            // 
            // Arrow1
            // 
            resources.ApplyResources(this.Arrow1, "Arrow1");
            this.Arrow1.Name = "Arrow1";
            // 
            // labelStep5
            // 
            resources.ApplyResources(this.labelStep5, "labelStep5");
            this.labelStep5.Name = "labelStep5";
            // 
            // labelStep4
            // 
            resources.ApplyResources(this.labelStep4, "labelStep4");
            this.labelStep4.Name = "labelStep4";
            // 
            // labelStep3
            // 
            resources.ApplyResources(this.labelStep3, "labelStep3");
            this.labelStep3.Name = "labelStep3";
            // 
            // labelStep2
            // 
            resources.ApplyResources(this.labelStep2, "labelStep2");
            this.labelStep2.Name = "labelStep2";
            // 
            // labelStep1
            // 
            resources.ApplyResources(this.labelStep1, "labelStep1");
            this.labelStep1.Name = "labelStep1";
            // 
            // groupBoxLicense
            // 
            this.groupBoxLicense.Controls.Add(this.textBoxLicense);
            resources.ApplyResources(this.groupBoxLicense, "groupBoxLicense");
            this.groupBoxLicense.Name = "groupBoxLicense";
            this.groupBoxLicense.TabStop = false;
            // 
            // textBoxLicense
            // 
            resources.ApplyResources(this.textBoxLicense, "textBoxLicense");
            this.textBoxLicense.Name = "textBoxLicense";
            this.textBoxLicense.ReadOnly = true;
            // 
            // buttonAgree
            // 
            resources.ApplyResources(this.buttonAgree, "buttonAgree");
            this.buttonAgree.Name = "buttonAgree";
            this.buttonAgree.Click += new System.EventHandler(this.click_Agree);
            // 
            // button1
            // 
            this.button1.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.ViewSQLlicense);
            // 
            // FormMain
            // 
            this.AcceptButton = this.buttonNext;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBoxLicense);
            this.Controls.Add(this.groupBox6);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonAgree);
            this.Name = "FormMain";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBoxLicense.ResumeLayout(false);
            this.groupBoxLicense.PerformLayout();
            this.ResumeLayout(false);

        }

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Only a SecurityException is caught, and it is shown with its stack trace.
			try
			{
				Application.Run(new FormMain());
			}
			catch (System.Security.SecurityException e)
			{
				MessageBox.Show("Application exit:" + e.Message + e.StackTrace);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Stores the key under the "SLClicense" registry value. On a write error it shows the
		/// localized error with the exception text and returns false.
		/// </summary>
		private bool SetIniFileValues(string slc)
		{
			bool result = true;
			try
			{
				Util.WriteRegistryValue("SLClicense", slc);
			}
			catch(Exception ex)
			{
				string message = _resourceManager.GetString("CentralLicense.IniFileError");
				message +=  Environment.NewLine + ex.Message;
				MessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Returns false for Error, InvalidLicense and InvalidProductCode, and for any exception.
		/// OK returns true. On failure, focus goes back to the key box.
		/// </summary>
		private bool CheckLicense(string SLCtxt)
		{
			bool status = true;
			string message = "";
			string statusMessage = "";
			try
			{
				switch( SLCValidator.CheckSLC( SLCtxt, CentralConstants.sLic, ref message))
				{
					case LicenseCheckResult.Error:
						statusMessage = _resourceManager.GetString("CentralLicense.GeneralError");
						statusMessage +=  Environment.NewLine + message;
						status = false;
						break;
					case LicenseCheckResult.InvalidLicense:
						string invalidLicenseMessage = _resourceManager.GetString("CentralLicense.InvalidLicense");
						// The resource text takes the line break as its {0} placeholder.
						statusMessage = String.Format(invalidLicenseMessage, Environment.NewLine);
						status = false;
						break;
					case LicenseCheckResult.InvalidProductCode:
						statusMessage = _resourceManager.GetString("CentralLicense.InvalidProductCode");
						status = false;
						break;
				}
			}
			catch(Exception ex)
			{
				statusMessage = _resourceManager.GetString("CentralLicense.GeneralError");
				statusMessage +=  Environment.NewLine + ex.Message;
				status = false;
			}
			if (!status)
			{
				_licenseTextBox.Focus();
			}
			return status;
		}
		/// <summary>
		/// Checks the current key box text and stores it only when it passes. Any exception becomes
		/// false. Both key edits and Next call this method.
		/// </summary>
		private bool HandleLicense()
		{
			bool status = true;
			try
			{
				string SLCtxt = _licenseTextBox.Text;
				status = CheckLicense(SLCtxt);

				if (status) // SLCtxt is valid
				{
					SetIniFileValues(SLCtxt);
				}
			}
			catch( Exception )
			{
				status = false;
			}
			return status;
		}

		/// <summary>
		/// Reads "forceguest" under the LSA key. A nonzero value means the user is warned about
		/// Simple File Sharing.
		/// </summary>
		private void CheckForSimpleFileSharing()
		{
			try
			{
				Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Lsa");
				int forceguest = (int)reg.GetValue("forceguest");

				if(forceguest != 0)
				{
					MessageBox.Show("If you plan to use local users or WorkGroup users, " +
						"you will need to remove the tick mark for 'Simple file sharing' under the explorer, Tools, Folder options, View " +
                        "- and reboot this server." , "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch(NullReferenceException)
			{
				// if we are run on Workstation XP version, the registry key or value doesn't exist, so reg or the value is null
				// this can be ignored
			}
		}

		/// <summary>
		/// Passes the form so the installer can report through show. An exception is shown and
		/// turned into false, which stops the later steps.
		/// </summary>
		private bool CallDBInstaller(string password, string location)
		{
			try
			{
				return dbInstall.Installdatabase(password, this, location);
			}
			catch(Exception ex)
			{
                show(ex.Message + this.Text);
				return false;
			}
		}

		private void _licenseTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// Checks the key only after the cheap tests pass. Example: a typed key with the IIS
			// step pending and no site selected leaves Next disabled without running the
			// validator.
			if(_licenseTextBox.Text.Trim() == "" || (comboBoxWebSites.SelectedItem == null && InstallIIS))
				buttonNext.Enabled = false;
			else
				buttonNext.Enabled = HandleLicense();
		}

		// delegate for cross thread calls
		internal void show(string tx)
		{
			// From another thread the call is queued with BeginInvoke and returns at once. Queued
			// calls run in order, so lines keep their sequence.
			if(this.InvokeRequired == true)
			{
				showDelegate dd = new showDelegate(show);
				this.BeginInvoke(dd, new object[]{tx});
			}
			else
			{

				// Marks the new text as selected so ScrollToCaret brings it into view. Example:
				// with "abc\r\n" (5 chars) and tx "ok", the selection is 5..7.
				int oldLength = textBoxInfo.Text.Length;

				textBoxInfo.Text = textBoxInfo.Text + tx + "\r\n";
				textBoxInfo.SelectionStart = oldLength;
				textBoxInfo.SelectionLength = tx.Length;
				textBoxInfo.ScrollToCaret();
				base.Show();
			}
		}

		/// <summary>
		/// Set when the form is closed through Cancel or Close.
		/// </summary>
		internal bool AppExit = false;
		// tell next arrow to show
		private delegate bool ShowArrow(int step);

		/// <summary>
		/// Hides arrows 1–5, shows the arrow of step and grays every earlier step. Example: 4 shows Arrow4
		/// and grays steps 1–3. 5 enables Close and disables Next. Other values leave every arrow
		/// hidden. A call from another thread returns true before the display changes.
		/// </summary>
		private bool showArrow(int step)
		{
			if(this.InvokeRequired == true)
			{
				ShowArrow dd = new ShowArrow(showArrow);
				this.BeginInvoke(dd, new object[]{step});
			}
			else
			{
				Arrow1.Visible = false;
				Arrow2.Visible = false;
				Arrow3.Visible = false;
				Arrow4.Visible = false;
				Arrow5.Visible = false;
				switch (step)
				{
					case 1:
						Arrow1.Visible = true;
						break;
					case 2:
						Arrow2.Visible = true;
						labelStep1.ForeColor = Color.Gray;
						break;
					case 3:
						Arrow3.Visible = true;
						labelStep1.ForeColor = Color.Gray;
						labelStep2.ForeColor = Color.Gray;
						break;
					case 4:
						Arrow4.Visible = true;
						labelStep1.ForeColor = Color.Gray;
						labelStep2.ForeColor = Color.Gray;
						labelStep3.ForeColor = Color.Gray;
						break;
					case 5:
						Arrow5.Visible = true;
						labelStep1.ForeColor = Color.Gray;
						labelStep2.ForeColor = Color.Gray;
						labelStep3.ForeColor = Color.Gray;
						labelStep4.ForeColor = Color.Gray;
						buttonClose.Enabled = true;
						buttonNext.Enabled = false;//can't use cancel button because it also closes main dialog
						break;
				}
			}
			return true;
		}

        /// <summary>
        /// Runs on the install thread. Each step runs only when its flag is set and every earlier
        /// step succeeded. showArrow(5) always runs at the end, so Close is enabled even after a
        /// failure.
        /// </summary>
        private void task()
        {
            bool bResult = true;

			if(InstallDB == true)
			{
				showArrow(2);
				bResult = CallDBInstaller(textBox1.Text, textBoxDBlocation.Text);
			}
			if(bResult && InstallService == true)
			{
				showArrow(3);
				bResult = serviceInstall.InstallServerService(this);
			}
            if (bResult && InstallIIS == true)
			{
				showArrow(4);
				// This step installs nothing itself. It checks that the web service exists and
				// then, when InstallIISReg is set, registers ASP.NET on IIS.
				if(webServiceInstall.IsWebServiceInstalled())
				{
					if(InstallIISReg == true)
					{
						show("Calling AspNet_RegIIS to register .NET on IIS");
						bResult = IISRegistration.DoIt(this);
					}

					if(bResult)
						show("Installation completed successful");
				}
				else
					show("Service not installed");
			}
			showArrow(5);
        }

		private void _nextButton_Click(object sender, System.EventArgs e)
		{
			// Checks and stores the key again, because the current text is what gets installed.
			bool bResult = HandleLicense();
			if(!bResult)
				return;
			// Checking the IIS entries agains an SLC entries
			if(InstallIIS)
			{
                if(comboBoxWebSites.SelectedItem == null)
				    return;
				// Passes the chosen site to the web service installer before the thread starts,
				// since the thread reads it from there.
				webServiceInstall.WebSiteID = ((SiteInfo)comboBoxWebSites.SelectedItem).id;
			}

			Util.WriteRegistryValue("DBpath", this.textBoxDBlocation.Text);

			// Locks every input and Cancel so nothing changes while task() is running.
			buttonNext.Enabled = false;
			_licenseTextBox.Enabled = false;
			comboBoxWebSites.Enabled = false;
			textBox1.Enabled = false;
			buttonDBselect.Enabled = false;
			textBoxDBlocation.Enabled = false;
			buttonCancel.Enabled = false;

			Arrow1.Visible = false;
			labelStep1.ForeColor = Color.Gray;
            // The thread is a foreground thread, so the process stays alive until task() finishes
            // even if the form closes.
            Thread t = new Thread(task);
            t.Name = "Install task";
            t.Start();
		}

		private void _cancelButton_Click(object sender, System.EventArgs e)
		{
			string message = _resourceManager.GetString("CentralInstall.WantToTerminate");
			DialogResult res = MessageBox.Show(this, message, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
			// Closes only after the user confirms.
			if (res == DialogResult.Yes)
			{
				this.Close();
				this.AppExit = true;
			}
		}


		private void _closeButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
			this.AppExit = true;
		}

		private void click_Agree(object sender, System.EventArgs e)
		{
			this.SetLicenseView(false);
			CheckForSimpleFileSharing();
		}

		private void clickLocation(object sender, System.EventArgs e)
		{
            // Each click creates a new dialog that allows new folders.
            folderBrowserDialog1 = new FolderBrowserDialog();
			folderBrowserDialog1.ShowNewFolderButton = true;
			if(folderBrowserDialog1.ShowDialog() == DialogResult.OK)
			{
				textBoxDBlocation.Text = folderBrowserDialog1.SelectedPath;
				// Ensures the path ends with a backslash. Example: "D:\Data" becomes "D:\Data\",
				// while "C:\" stays as it is.
				if(!textBoxDBlocation.Text.EndsWith("\\"))
					textBoxDBlocation.Text += "\\";
			}
		}

		private void ViewSQLlicense(object sender, EventArgs e)
		{
			string licFile = "SQLExpressEULA.rtf";
			// Process.Start with a file name opens it with its associated program, looked up from
			// the current working directory.
			Process.Start(licFile);
		}

    }

	internal enum DatabaseExistResults
	{
		LoginError = 0,
		ServerNotFound = 1,
		DatabaseNotFound = 2,
		OK = 3
	}
}
