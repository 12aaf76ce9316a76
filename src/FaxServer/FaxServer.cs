/*
 * Runs a fax service on top of a FaxDriver: Start sets up logging, prepares a workspace folder,
 * starts any Windows services the driver depends on, starts the driver and then builds the channel
 * and module lists from the counts the driver reports. Received faxes reach callers through
 * ReceiveEventManaged, which first re-encodes the TIFF in the configured receive format and then
 * raises FaxReceiveEvent. Sending and cancelling go straight to the driver. Stop clears the lists
 * and the started flag, so Start can be called again on the same instance. Settings such as paths,
 * logging values and receive format are read only during Start or on each receive, so set them
 * before calling Start.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Drawing.Imaging;

using System.Xml;
using log4net;
using log4net.Config;

using BitMiracle.LibTiff.Classic;
using BitMiracle.TiffCP;

using GartaRix.Common;
using GartaRix.Imaging;

namespace GartaRix.FaxServer {
  public class FaxServer {

    // log4net repository base
    private static readonly ILog _log = LogManager.GetLogger(typeof(FaxServer));

    // logging configuration
    private string _logLevel = "INFO";
    private string _logFile = string.Empty;

    private string _configPath = string.Empty;
    private  string _servicePath = string.Empty;

    /// <summary>
    /// Size of one log file in kilobytes; InitializeLogServices writes it with a "KB" suffix, so
    /// 4096 becomes "4096KB".
    /// </summary>
    private int   _logFileSize = 4096;
    private int   _logFileBackups = 2;

    // internal reference to the fax driver
    private FaxDriver _faxDriver;

    private bool _started;
    private bool _autoScan;
    private FaxReceiveFormat _receiveFormat;

    public List<FaxChannel> FaxChannels = new List<FaxChannel>();
    public List<FaxModule> FaxModules = new List<FaxModule>();

    public event FaxSendEvent          FaxSendEvent;
    public event FaxReceiveEvent       FaxReceiveEvent;
    public event ChannelStatusEvent    ChannelStatusEvent;

    public FaxServer () {
      _faxDriver = new FaxDriver();
    }

    #region [Public Properties]

    public string ConfigurationPath {
      get {
        return _configPath;
      }
      set {
        _configPath = value;
      }
    }

    public string ServicePath {
      get {
        return _servicePath;
      }
      set {
        _servicePath = value;
      }
    }

    public string LogLevel {
      get {
        return _logLevel;
      }
      set {
        _logLevel = value;
      }
    }

    public string LogFile {
      get {
        return _logFile;
      }
      set {
        _logFile = value;
      }
    }

    public int LogFileMaxSize {
      get {
        return _logFileSize;
      }
      set {
        _logFileSize = value;
      }
    }

    public int LogFileMaxBackups {
      get {
        return _logFileBackups;
      }
      set {
        _logFileBackups = value;
      }
    }


    public int Emulation {
      get {
        return _faxDriver.Emulation;
      }
    }

    public bool AutoScan {
      get {
        return _autoScan;
      }
      set {
        _autoScan = value;
      }
    }

    public FaxReceiveMode FaxReceiveMode {
      get {
        return _faxDriver.FaxReceiveMode;
      }
      set {
        _faxDriver.FaxReceiveMode = value;
      }
    }

    public FaxReceiveFormat FaxReceiveFormat {
      get {
        return _receiveFormat;
      }
      set {
        _receiveFormat = value;
      }
    }

    public FaxDriverType FaxDriverType {
      get {
        return _faxDriver.FaxDriverType;
      }
    }

    public bool IsStarted {
      get {
        return _started;
      }
    }

    public int ActiveChannels {
      get {
        return _faxDriver.GetActiveChannelCount();
      }
    }

    public int Utilization {
      get {
        return _faxDriver.GetDriverUtilization();
      }
    }
    
    #endregion

    #region [Service Management]

    public bool Start() {
      return Start(string.Empty, string.Empty, string.Empty, string.Empty);
    }
    
    public bool Start (string serviceAddress, string account, string user, string password) {
      // A second Start without Stop returns false and leaves the running driver untouched.
      if (_started) return false;

      // Logging is configured before anything else so that the following steps can log; with no
      // LogFile set, log4net is not configured at all.
      InitializeLogServices();
      _log.Info("fax services starting (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")");

      if (!InitializeDriverEnvironment()) {
        return false;
      }

      // make sure all service dependencies are running
      StartServiceDependencies();

      // start the driver
      _log.Info("initializing driver: " + _faxDriver.FaxDriverType.ToString());
      // The event fields are read here, once: handlers added to FaxSendEvent or ChannelStatusEvent
      // after Start do not reach the driver or the channels. Receive goes through
      // ReceiveEventManaged instead, so it always sees the current FaxReceiveEvent subscribers.
      _faxDriver.SendEvent = FaxSendEvent;
      _faxDriver.ReceiveEvent = new FaxReceiveEvent(ReceiveEventManaged);
      _faxDriver.ServicePath = _servicePath;

      // The driver signals success only with 1; any other value aborts Start with _started still
      // false.
      int startStatus = _faxDriver.Start (serviceAddress, account, user, password);
      if (startStatus != 1) {
        _log.Error("fax driver could not be initialized");
        return false;
      }

      int channelCount = _faxDriver.GetChannelCount();
      for (int channelId = 0; channelId < channelCount; channelId++) {
        FaxChannel faxChannel = new FaxChannel(_faxDriver, channelId);
        faxChannel.ChannelStatusEvent = ChannelStatusEvent;

        faxChannel.Commit();
        FaxChannels.Add(faxChannel);
      }

      // Channels are handed to modules in order: with two modules of 4 channels and 8 channels in
      // total, module 0 gets channels 0 to 3 and module 1 gets 4 to 7. If modules claim more
      // channels than the driver reported, each extra slot logs an error and stays empty.
      int moduleCount = _faxDriver.GetModuleCount();

      int channelIndex = 0;
      for  (int moduleId = 0; moduleId < moduleCount; moduleId++) {
        FaxModule faxModule = new FaxModule(_faxDriver, moduleId);
        FaxModules.Add(faxModule);

          for (int moduleChannelId = 0; moduleChannelId < faxModule.Channels; moduleChannelId++) {

          if (channelIndex < channelCount) {
            faxModule.FaxChannels.Add(FaxChannels[channelIndex++]);
          } else {
            _log.Error("inconsistent fax channels reported from module " + faxModule.ToString());
          }
        }
      }
      _log.Info("fax service has been started");

      // Sets the flag and returns true in one step.
      return (_started = true);
    }

    public bool Stop () {

      if (!_started) return false;

      // stop the driver services
      _log.Info("fax service stop requested");

      // FaxChannels and FaxModules are cleared so a later Start builds them anew.
      _faxDriver.Stop();
      FaxChannels.Clear();
      FaxModules.Clear();
      _started = false;

      _log.Info("fax services have been stopped");

      return true;
    }

    private void StartServiceDependencies () {
      _log.Info("checking service dependencies");

      // Expects a comma-separated list of service names; null means there are no dependencies.
      string serviceList = _faxDriver.GetServiceDependencies();
      if (serviceList == null) return;

      string[] serviceNames = serviceList.Split(',');
      foreach (string serviceName in serviceNames) {

        // Each service is tried on its own, so an error with one is logged and the rest are still
        // checked.
        try {
          using ServiceController sc = new ServiceController(serviceName);

          if (sc.Status == ServiceControllerStatus.Stopped) {
            _log.Info("starting service " + serviceName);
            sc.Start();

            // Waits at most one minute for the service to report Running.
            TimeSpan timeout = new TimeSpan(0, 1, 0);
            sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

            if (sc.Status == ServiceControllerStatus.Running) {
              _log.Info("service " + serviceName + " has been started");
              // Gives the freshly started service two more seconds before the driver is started.
              Thread.Sleep(2000);
            } else {
              _log.Error("service " + serviceName + " could not be started");
            }
          } else {
            _log.Info("service " + serviceName + " is running");
          }
        } catch (Exception ex) {
          _log.Error(ex.Message);
        }
      }
    }
    #endregion

    //
    // private methods
    //
    private void InitializeLogServices () {
      if (string.IsNullOrEmpty(_logFile)) return;
      if (string.IsNullOrEmpty(_logLevel)) _logLevel = "INFO";

      // The log4net settings come from an embedded XML template; the file path, size limit, backup
      // count and root level are written into it and only the log4net element is passed to the
      // configurator.
      XmlDocument xmlConfig = new XmlDocument();
      xmlConfig.LoadXml(Server.Properties.Resources.str_XmlConfiguration);

      XmlNode faxAppender = xmlConfig.SelectSingleNode("//log4net/appender[attribute::name = \"FileAppender\"]");

      XmlElement logSetting = (XmlElement) faxAppender.SelectSingleNode("file");
      if (logSetting != null)
        logSetting.SetAttribute("value", _logFile);

      logSetting = (XmlElement) faxAppender.SelectSingleNode("maximumFileSize");
      if (logSetting != null)
        logSetting.SetAttribute("value", _logFileSize.ToString() + "KB");

      logSetting = (XmlElement) faxAppender.SelectSingleNode("maxSizeRollBackups");
      if (logSetting != null)
        logSetting.SetAttribute("value", _logFileBackups.ToString());

      logSetting = (XmlElement) xmlConfig.SelectSingleNode("//log4net/root/level");
      // The level is upper-cased, so "debug" becomes "DEBUG".
      if (logSetting != null)
        logSetting.SetAttribute("value", _logLevel.ToUpper());

      logSetting = (XmlElement) xmlConfig.SelectSingleNode("log4net");
      XmlConfigurator.Configure(logSetting);
    }


    private bool InitializeDriverEnvironment () {
      //
      // validate service directory contents
      //
      if (_servicePath == null || _servicePath.Length == 0) {
        // An empty service path falls back to the system temp folder; either way a gartaRix
        // subfolder is used.
        _servicePath = Path.GetTempPath();
      }
      // The subfolder is appended once, so a second Start on the same instance keeps the path.
      if (Path.GetFileName(_servicePath) != "gartaRix") _servicePath = Path.Combine(_servicePath, "gartaRix");
      Directory.CreateDirectory(_servicePath);

      _log.Info("workspace path: " + _servicePath);

      // load the service driver module
      string fileName = _faxDriver.DriverModuleName;
      FileVersionInfo fv = null;

      try {
        // First tries the module name as given, which a relative name resolves against the current
        // directory.
        fv = FileVersionInfo.GetVersionInfo(fileName);
      } catch {
        // attempt to load from the directory of the current application
        try {
          // Then retries beside the executing assembly; if both fail, the module is logged without
          // a version.
          string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          fileName = Path.Combine (currentPath, fileName);

          fv = FileVersionInfo.GetVersionInfo(fileName);
        } catch {
        }
      }

      if (fv != null ) {
        _log.Info("loading driver module: " + _faxDriver.DriverModuleName + " (" + fv.FileVersion + ")");
      } else {
        _log.Info("loading driver module: " + _faxDriver.DriverModuleName);
      }

      // The version lookup only affects the log message, so this method reports success in every
      // case.
      return true;
    }


    /// <summary>
    /// Copies the driver's receive record into event arguments with ScanResults set to 0 and raises
    /// FaxReceiveEvent; handler exceptions are logged with the channel number and not rethrown.
    /// </summary>
    private void ReceiveEvent (int channel, FaxReceive faxReceive) {

      try {
        if (FaxReceiveEvent == null) return;

        FaxReceiveEventArgs e = new FaxReceiveEventArgs();
        
        e.Channel       = channel;
        e.FaxResult     = faxReceive.FaxResult;
        e.PagesReceived = faxReceive.PagesReceived;
        e.ConnectTime   = faxReceive.ConnectTime;
        e.ConnectSpeed  = faxReceive.ConnectSpeed;
        e.Encoding      = faxReceive.Encoding;
        e.ReceiveFile   = faxReceive.ReceiveFile;
        e.RemoteId      = faxReceive.RemoteId;
        e.CallingNumber = faxReceive.CallingNumber;
        e.CalledNumber  = faxReceive.CalledNumber;
        e.RoutingInfo   = faxReceive.RoutingInfo;
        e.ReferredId    = faxReceive.ReferredId;
        e.ScanResults   = 0;

        FaxReceiveEvent.Invoke (e);
      
      } catch (Exception ex) {
        _log.Error(string.Format("[{0}] exception in ReceiveEvent: {1}", channel, ex.Message));
      }
    }

    private bool ConvertImage (string imageFile) {
      // Native format skips conversion only for single-strip files; a multi-strip Native file is
      // still rewritten, and as the format is not Fax3 it gets CCITT Group 4 compression.
      if (_receiveFormat == FaxReceiveFormat.Native && 
          FaxImaging.IsMultiStrip(imageFile) == false) return false;

      try {
        // replace with single-strip version
        string tempFile = imageFile + ".$$$";

        // Every page is copied into a temporary file next to the original, which is then copied
        // over the original and deleted; if anything throws, the original file is left as it was
        // and false is returned.
        using (Tiff sourceTiff = Tiff.Open(imageFile, "r")) {  
          Copier copier = new Copier();
          copier.m_compression = _receiveFormat == FaxReceiveFormat.Fax3 ? Compression.CCITTFAX3 : Compression.CCITTFAX4;
          copier.m_fillorder   = FillOrder.MSB2LSB;
          copier.m_g3opts      = 0;

          using (Tiff destinationTiff = Tiff.Open(tempFile, "w")) {
            int pageCount = sourceTiff.NumberOfDirectories();

            for (int pageNumber = 0; pageNumber < pageCount; pageNumber++) {
              
              if (sourceTiff.SetDirectory((short) pageNumber)) {
                // Set anew for each page so every directory is copied with the same rows-per-strip
                // setting.
                copier.m_rowsperstrip = -1;
                copier.Copy(sourceTiff, destinationTiff);
                // Writing the directory closes the current page so the next copy starts a new one.
                destinationTiff.WriteDirectory();
              }
            }

            destinationTiff.Close();
          }

          sourceTiff.Close();
        }

        if (File.Exists(tempFile)) {
          File.Copy(tempFile, imageFile, true);
          File.Delete(tempFile); 
        }
      } catch (Exception ex) {
        _log.Error("error converting image: " + ex.Message);
        return false;
      }

      return true;
    }


    /// <summary>
    /// Wraps the caller's FaxReceiveEvent for the driver: with no subscribers it returns true
    /// without touching the file; otherwise it converts the received file first, so handlers see
    /// the converted image, and returns the handler's result, or false when the handler throws.
    /// </summary>
    private bool ReceiveEventManaged (FaxReceiveEventArgs e) {
      if (FaxReceiveEvent == null) return true;

      // The result of the conversion is not checked; a failed conversion still delivers the
      // original file.
      ConvertImage (e.ReceiveFile);

      try {
        return FaxReceiveEvent.Invoke (e);
      
      } catch (Exception ex) {
        _log.Error(string.Format("[{0}] exception in ReceiveEvent: {1}", e.Channel, ex.Message));
      }

      return false;
    }
    
    public bool Update () {
      // Before Start or after Stop there are no channels, so Update and Commit return false.
      if (FaxChannels.Count == 0) return false;

      foreach (FaxChannel faxChannel in FaxChannels) {
        faxChannel.Update();
      }

      return true;
    }

    public bool Commit () {
      if (FaxChannels.Count == 0) return false;

      foreach (FaxChannel faxChannel in FaxChannels) {
        faxChannel.Commit();
      }

      return true;
    }

    public FaxResult SendFax (ref FaxJob faxJob, int channel, bool wait) {

      // validations
      if (string.IsNullOrEmpty(faxJob.DialNumber)) {
        return faxJob.FaxResult = FaxResult.InvalidNumber;
      }

      if (string.IsNullOrEmpty(faxJob.SendFile) || File.Exists(faxJob.SendFile) == false) {
        return faxJob.FaxResult = FaxResult.FaxSendError;
      }

      return _faxDriver.SendFax (channel, ref faxJob, wait);
    }

    public FaxResult SendFax (ref FaxJob faxJob, bool wait) {
      // Passes -1 as the channel number to the main overload.
      return SendFax (ref faxJob, -1, wait);
    }

    public FaxResult CancelFax (int channel) {
      // The driver's integer result is cast straight to FaxResult.
      return (FaxResult) _faxDriver.CancelFax (channel);
    }
  }
}
