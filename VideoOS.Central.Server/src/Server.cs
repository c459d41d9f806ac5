/*
 * Hosts the central server process and controls its lifetime. Main picks the run mode and root
 * folder, makes sure the working subfolders exist, and initializes the decoding library. It then
 * either runs as a service under the service control manager or shows MainForm, and terminates the
 * library when either returns. OnStart builds every manager, loads the XML configuration, runs
 * each manager's AfterLoad step in a fixed order, and starts a thread that saves configuration
 * changes periodically; OnStop and CloseAll take everything down again. Other classes reach these
 * managers through the static Instance and read ShuttingDown to end their own loops.
 */
using System;
using System.Configuration.Install;
using System.Data;
using System.ServiceProcess;
using System.ComponentModel;
using System.Windows.Forms;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Server;


namespace VideoOS.Central.Server
{
    /// <summary>
    /// Is used for the Windows Service.
    ///
    /// This is the application it self when App.-x is passed.
    /// </summary>
    public class Server : ServiceBase
    {
        /// <summary>
        /// Name used as the log source in LogInit and in the start and stop messages.
        /// </summary>
        private static string me = "Central";
        public Server()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
        /// <summary>
        /// Locks taken through SyncRoot lock the Server instance itself.
        /// </summary>
        private object SyncRoot { get { return this; } }


        /// <summary>
        /// Static and read by session threads. It is set for the duration of OnStop and reset in
        /// that method's finally block.
        /// </summary>
        internal static bool ShuttingDown = false;

        internal string _domainName = "";
        internal string _machineName = "";

        private string configXMLfilename = VideoOS.Central.Util.CentralConstants.ConfigFileName + ".xml";

        private string serviceName = "CentralServer";

        public static void Main(string[] args)
        {
            ServiceBase[] serviceBase;
            bool runAsApp = false;

            if (args.Length > 0)
            {
                for (int index = 0; index < args.Length; index++)
                {
                    // Both flags are compared case-insensitively, and either one switches to
                    // window mode.
                    if ((string.Compare(args[index], "-window", true) == 0) ||
                        (string.Compare(args[index], "-x", true) == 0))
                    {
                        runAsApp = true;
                    }
                    // "/ROOTPATH=" is matched case-insensitively, and the value keeps its original
                    // case. A path that does not exist is stored as empty, which later falls back
                    // to the executable's folder. The registry is written before it is read back
                    // below, so a root path given once is reused on later runs without the
                    // argument.
                    if (args[index].ToUpper().StartsWith("/ROOTPATH="))
                    {
                        _RootPath = args[index].Substring("/ROOTPATH=".Length);
                        if (!System.IO.Directory.Exists(_RootPath))
                            _RootPath = "";
                        VideoOS.Central.Util.Util.WriteRegistryValue("rootpath", _RootPath);
                    }
                }
            }
            // Precedence is the registry value, possibly just written, then the folder of the
            // executing assembly.
            _RootPath = VideoOS.Central.Util.Util.ReadRegistryValue("rootpath", null);
            if (_RootPath == null || _RootPath.Length == 0)
                _RootPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // A trailing backslash is guaranteed so that plain concatenation works: "D:\Central"
            // becomes "D:\Central\", and the images folder resolves to "D:\Central\images".
            if (!_RootPath.EndsWith(@"\"))
                _RootPath = _RootPath + @"\";
            if (!System.IO.Directory.Exists(_RootPath + @"images"))
                System.IO.Directory.CreateDirectory(_RootPath + @"images");
            if (!System.IO.Directory.Exists(_RootPath + @"sounds"))
                System.IO.Directory.CreateDirectory(_RootPath + @"sounds");
            if (!System.IO.Directory.Exists(_RootPath + @"config"))
                System.IO.Directory.CreateDirectory(_RootPath + @"config");
            if (!System.IO.Directory.Exists(_RootPath + @"logs"))
                System.IO.Directory.CreateDirectory(_RootPath + @"logs");
            if (!System.IO.Directory.Exists(_RootPath + @"alarms"))
                System.IO.Directory.CreateDirectory(_RootPath + @"alarms");
            if (!System.IO.Directory.Exists(_RootPath + @"displaydata"))
                System.IO.Directory.CreateDirectory(_RootPath + @"displaydata");

            _server = new Server();

            serviceBase = new ServiceBase[1];
            serviceBase[0] = _server;
            // The library is initialized once before either mode runs and terminated after it
            // returns, so it spans the whole run.
            DecodeManaged.ManagedWrapper.minitialize();

            // Only logs unhandled exceptions from any thread; it does not keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Unhandeled);


            if (runAsApp)
            {
                try
                {
                    // Exceptions escaping the window are logged and go no further, so that mterminate
                    // still runs.
                    main = new MainForm(_server);
                    main.ShowDialog();
                }
                catch (Exception e)
                {
                    Log.Error("Server", "Window exception: " + e);
                    // With the server not running no log thread writes the entry (the window may have
                    // failed before any start), so one is started for it and closed again.
                    if (!_server.running)
                    {
                        Log.getInstance().LogInit(me, _RootPath);
                        Log.getInstance().close();
                    }
                }
            }
            else
                ServiceBase.Run(serviceBase);

            DecodeManaged.ManagedWrapper.mterminate();
        }
        private static void Unhandeled(object sender, UnhandledExceptionEventArgs events)
        {
            Log.Error("Unhandled", string.Format("Unhandeled exception {0}", events.ExceptionObject.ToString()));
        }
        /// <summary>
        /// Null until Main has created the instance.
        /// </summary>
        internal static Server Instance
        {
            get
            {
                return _server;
            }
        }


        /// <summary>
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = serviceName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Closes the log only when disposing is true.
            if (disposing)
            {
                Log.getInstance().close();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        internal ISQLmanager getSQLmanager()
        {
            return _SQLmanager;
        }
        internal Config.Config getConfig()
        {
            return _config;
        }
        internal ItemStatus GetItemStatus()
        {
            return _itemStatus;
        }
        internal IPacketHandler getPacketHandler(VideoOS.Central.Shared.Command.ConfigHost.ServerType serverType)
        {
            // Only event servers get the packet handler; every other server type gets the status
            // API handler.
            if (serverType == VideoOS.Central.Shared.Command.ConfigHost.ServerType.ImageServer)
                return _packetHandler;
            else
                return _statusAPIHandler;
        }
        internal ServerController getServerController()
        {
            return _serverController;
        }
        internal SecurityManagerDto getSecurityManagerDto()
        {
            // Blocks, polling every 100 ms with no timeout, until the Active Directory thread has
            // produced its data. It needs _ADupdateThread to be set, which holds between OnStart
            // and CloseAll.
            while (_ADupdateThread.securityManagerDto == null)
            {
                System.Threading.Thread.Sleep(100);
            }
            return _ADupdateThread.securityManagerDto;
        }
        public WebService GetWebService()
        {
            return _webService;
        }
        internal void securityManagerDtoRefresh()
        {
            // Under SyncRoot, asks the AD thread for a new update and drops the cached
            // SecurityManager, so the next getSecurityManager call builds one from the refreshed
            // data.
            lock (SyncRoot)
            {
                _ADupdateThread.update(UserSelectionManager.Instance.getUserSelection());
                _SecurityManagerCached = null;
            }
        }

        internal VideoOS.Shared.ActiveDirectory.SecurityManager getSecurityManager()
        {
            // Built lazily on first use. That first call may wait in getSecurityManagerDto until
            // the AD data is ready.
            if (_SecurityManagerCached == null)
            {
                _SecurityManagerCached = new VideoOS.Shared.ActiveDirectory.SecurityManager(this.getSecurityManagerDto().DataSet);
            }
            return _SecurityManagerCached;
        }
        internal AlarmManager getAlarmManager()
        {
            return _alarmManager;
        }
        internal ActiveDirectoryUpdateThread getADupdate()
        {
            return _ADupdateThread;
        }
        #region Control methods
        public void StartService()
        {
            try
            {
                // Runs the start sequence in this process with null arguments. Errors are shown in
                // a message box and then rethrown.
                this.OnStart(null);
            }
            catch (Exception x)
            {
                MessageBox.Show("Server could not start: " + x.Message + "\r\n" + x.StackTrace);
                throw;
            }
        }

        public void StopService()
        {
            try
            {
                // Looks up the installed service by its name. When the service control manager can
                // stop it, stopping goes through the manager; otherwise OnStop runs directly in
                // this process. If no such service is installed, ServiceController throws and the
                // message box path is taken.
                ServiceController sc = new ServiceController(Util.CentralConstants.CentralServiceName);

                if (sc.CanStop)
                {
                    sc.Stop();
                }
                else
                    this.OnStop();
            }
            catch (Exception x)
            {
                MessageBox.Show("Server could not stop: " + x.Message + "\r\n" + x.StackTrace);
                throw;
            }
        }

        protected override void OnStart(string[] args)
        {
            // A second start while running does nothing.
            if (_running)
                return;
            Log.Info("Server", me + " is starting");
            _starting = true;
            try
            {
                try
                {
                    Log.getInstance().LogInit(me, _RootPath);

                    _machineName = System.Environment.MachineName;
                    // The domain name is taken from the DNS host entry for "LocalHost" and logged
                    // next to the machine name.
                    _domainName = System.Net.Dns.GetHostEntry("LocalHost").HostName;
                    Log.Info("Server", "Server machinename:" + _machineName + ", Server domainname:" + _domainName);

                    // All managers are constructed before the configuration is loaded, and
                    // AfterLoad then runs in the order below once data is present.
                    _mapManager = new MapManager();
                    _alarmManager = new AlarmManager(this);
                    _serverController = new ServerController(this);
                    _config = new Config.Config(this);
                    _SQLmanager = new SQLmanager(this);
                    _ADupdateThread = new ActiveDirectoryUpdateThread();
                    _itemStatus = new ItemStatus(this);
                    _videoActivator = new VideoActivator(_config);
                    _packetHandler = new PacketHandler(this);
                    _statusAPIHandler = new StatusAPIHandler(this);
                    _roleAccessManager = new RoleAccessManager();
                    _visualElementManager = new VisualElementManager(_RootPath);
                    _webService = new WebService(_visualElementManager);

                    _config.load(_RootPath + @"config\" + configXMLfilename);
                    _SQLmanager.AfterLoad();
                    _alarmManager.AfterLoad();
                    _itemStatus.AfterLoad();
                    _serverController.AfterLoad();
                    PlugIn.PluginManager.Instance.AfterLoad();

                    _ADupdateThread.update(UserSelectionManager.Instance.getUserSelection());
                    Managers.RoleManager.Instance.checkForDefaultCreate();

                    _command = new Command(_RootPath);
                    _remoteService = new RemoteService(_command);
                    _webService.Open();
                    // _running is set before the save thread starts, because that thread loops
                    // only while _running is true.
                    _running = true;
                    _XPCconfigSaveThread = new System.Threading.Thread(this.XPCconfigSaveThreadFunction);
                    _XPCconfigSaveThread.Name = "ConfigSaveThread";
                    _XPCconfigSaveThread.Start();
                    Log.Info("Server", me + " start completed");
                }
                catch (System.Data.SqlClient.SqlException sqlEx)
                {
                    Log.Error("Server", "Terminating, fatal error: " + sqlEx.Message);

                    _running = false;
                    CloseAll();
                    Log.getInstance().close();
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error("Server", "Terminating, fatal error: " + ex.Message + ex.StackTrace);

                    _running = false;
                    CloseAll();
                    Log.getInstance().close();
                    throw;
                }
            }
            finally
            {
                // _starting is cleared on every path, including failures.
                _starting = false;
            }
        }
        private void XPCconfigSaveThreadFunction()
        {
            string file = _RootPath + @"config\" + configXMLfilename;
            try
            {
                // Counts down once per 100 ms sleep and saves when the count reaches zero before
                // decrement. That is after 101 sleeps, about 10.1 seconds between checks.
                int sec = 100; // ten secounds
                while (_running)
                {
                    System.Threading.Thread.Sleep(100);
                    if (sec-- <= 0)
                    {
                        _config.checkSave(file);
                        sec = 100;
                    }

                }
                // One last save runs after _running turns false, and also when the thread is
                // aborted, so changes made just before a stop are written.
                _config.checkSave(file);
            }
            catch (System.Threading.ThreadAbortException)
            {
                _config.checkSave(file);
            }
            catch (Exception e)
            {
                Log.Error("Server", "configSave thread exception: " + e);
            }
            Log.Error("Server", "Configuration save thread now stopped");
        }
        protected override void OnStop()
        {
            if (!_running)
                return;
            // Set first so that session threads stop while the managers are being closed.
            ShuttingDown = true;
            try
            {
                Log.Info("Server", me + " is stopping");
                _running = false;
                CloseAll();
                // Join waits for the save thread's last checkSave. _config is cleared only
                // afterwards because that save still uses it.
                if (_XPCconfigSaveThread != null && _XPCconfigSaveThread.IsAlive)
                {
                    _XPCconfigSaveThread.Join(); // need to wait for last write of XMLconfig
                }
                _XPCconfigSaveThread = null;
                _config = null;
                if (_SQLmanager != null) _SQLmanager.closeDB();
                PreviewManager.Instance.close();
                Log.Info("Server", me + " stop completed");
                Log.getInstance().close();
                // Gives pending log output time to finish after the log is closed.
                System.Threading.Thread.Sleep(500); // wait for last logging
            }
            finally
            {
                ShuttingDown = false;
            }
        }
        /// <summary>
        /// Also runs after a failed start, so each manager is null-checked because it may not exist
        /// yet. After closing, the references are cleared so a later OnStart builds fresh ones.
        /// _SQLmanager and _config are left alone here; OnStop handles them.
        /// </summary>
        private void CloseAll()
        {
            if (_webService != null)
                _webService.Close();
            if (_command != null)
                _command.close();
            if (_remoteService != null)
                _remoteService.Stop();
            if (_alarmManager != null)
                _alarmManager.close();
            PlugIn.PluginManager.Instance.Close();
            if (_itemStatus != null)
                _itemStatus.close();
            if (_packetHandler != null)
                _packetHandler.close();
            if (_statusAPIHandler != null)
                _statusAPIHandler.close();
            if (_roleAccessManager != null)
                _roleAccessManager.stop();
            if (_serverController != null)
                _serverController.close();
            if (_videoActivator != null)
                _videoActivator.stop();
            if (_ADupdateThread != null)
                _ADupdateThread.stop();

            _command = null;
            _remoteService = null;
            _alarmManager = null;
            _itemStatus = null;
            _packetHandler = null;
            _roleAccessManager = null;
            _serverController = null;
            _videoActivator = null;
            _ADupdateThread = null;
            _mapManager = null;
            _visualElementManager = null;
            EventLogManager.Instance.close();
        }

        public bool running
        {
            get { return _running; }
            set { _running = value; }
        }

        public bool starting
        {
            get { return _starting; }
            set { _starting = value; }
        }

        public string RootPath { get { return _RootPath; } set { _RootPath = value; } }

        #endregion


        private System.Threading.Thread _XPCconfigSaveThread;
        private RemoteService _remoteService;
        private Config.Config _config;
        private Command _command;
        private PacketHandler _packetHandler;
        private StatusAPIHandler _statusAPIHandler;
        private ServerController _serverController;
        private ItemStatus _itemStatus;
        private ISQLmanager _SQLmanager;
        private VideoOS.Shared.ActiveDirectory.SecurityManager _SecurityManagerCached;
        private AlarmManager _alarmManager;
        private RoleAccessManager _roleAccessManager;
        private VideoActivator _videoActivator;
        private ActiveDirectoryUpdateThread _ADupdateThread;
        /// <summary>
        /// Static so that Main can set it before any Server instance exists. The instance RootPath
        /// property reads and writes this same shared value.
        /// </summary>
        private static string _RootPath;
        private WebService _webService;
        private MapManager _mapManager;
        private IVisualElementManager _visualElementManager;
        private bool _running = false;
        private bool _starting = false;
        private static Server _server;
        private System.ComponentModel.Container components;

        /// <summary>
        /// Holds the window shown when the process runs with -window or -x.
        /// </summary>
        private static MainForm main = null;

    }
}
