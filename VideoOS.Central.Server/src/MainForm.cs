/*
 * A small control window for the server. It starts the service when it loads and stops it when it
 * closes if it is still running. One button toggles the service, and its caption always names the
 * next action. The label shows the command address, which is built once when the window is
 * created.
 */
using System;
using System.Drawing;
using VideoOS.Central.ServerAPI;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using System.Windows.Forms;
using VideoOS.Central.Server.Managers;
using System.Net;
using System.Net.Sockets;

namespace VideoOS.Central.Server
{
	public class MainForm : System.Windows.Forms.Form
	{
		internal MainForm(Server service)
		{
			_service = service;
			InitializeComponent();
            // The address is resolved only here, so a later change of host name is not shown until
            // the window is created again.
            label1.Text = LiveFeedUri;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button StartStopButton;
        private Server _service;
        private System.ComponentModel.Container components;
    
        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.StartStopButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // StartStopButton
            // 
            this.StartStopButton.Location = new System.Drawing.Point(16, 72);
            this.StartStopButton.Name = "StartStopButton";
            this.StartStopButton.Size = new System.Drawing.Size(75, 23);
            this.StartStopButton.TabIndex = 1;
            this.StartStopButton.Text = "Stop";
            this.StartStopButton.Click += new System.EventHandler(this.StartStopButton_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(264, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "System ID";
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(296, 126);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.StartStopButton);
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);

        }
		#endregion

        public string LiveFeedUri
        {
            get
            {
                string hostName = "localhost";
                try
                {
                    // Resolves the machine's full host name; if DNS fails for any reason, the
                    // exception is swallowed and "localhost" is kept.
                    hostName = Dns.GetHostByName(Dns.GetHostName()).HostName;
                }
                catch (Exception)
                {

                }

                return "http://" + hostName + ":" + ServerProxy.TcpRemotingPort + "/Command";

            }
        }
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// The caption is chosen from running after the start attempt, so a start that did not
			// take (StartService has shown its error) leaves the window open, the button reading "Start".
			try
			{
				_service.StartService();
			}
			catch (Exception)
			{
			}
			if (_service.running)
				StartStopButton.Text = "Stop";
			if (!_service.running)
				StartStopButton.Text = "Start";
		}
	
		private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (_service.running)
				_service.StopService();
		}

		private void StartStopButton_Click(object sender, System.EventArgs e)
		{
			if (_service.running)
			{
				// The button is disabled during the call so a second click cannot re-enter it. The
				// finally block re-enables it even if the call throws, and the caption then stays
				// unchanged.
				StartStopButton.Enabled = false;
				try
				{
					_service.StopService();
					StartStopButton.Text = "Start";
				}
				finally
				{
					StartStopButton.Enabled = true;
				}
			}
			else
			{
				StartStopButton.Enabled = false;
				try
				{
                    _service.StartService();
					StartStopButton.Text = _service.running ? "Stop" : "Start";
				}
				catch (Exception)
				{
					// StartService has shown its error; the window stays open, the button reading "Start".
				}
				finally
				{
					StartStopButton.Enabled = true;
				}
			}
		}
	}
}
