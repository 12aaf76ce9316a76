// Stand-in for the fax board and its driver module, a device these machines lack: an emulated
// loopback board of 4 channels in 2 modules of 2, where each fax sent is answered by another idle
// channel of the same board.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BitMiracle.LibTiff.Classic;

namespace GartaRix.Common {
  public class FaxDriver {
    private const int ChannelCount = 4;
    private const int ModuleChannels = 2;
    private const int PageTime = 300;

    private ChannelStatus[] _status = new ChannelStatus[ChannelCount];
    private ChannelStatusEvent[] _statusEvents = new ChannelStatusEvent[ChannelCount];
    private bool[] _cancel = new bool[ChannelCount];
    private bool _started;

    public FaxSendEvent SendEvent;
    public FaxReceiveEvent ReceiveEvent;
    public string ServicePath;
    public FaxReceiveMode FaxReceiveMode = FaxReceiveMode.Automatic;

    public int Emulation {
      get { return 1; }
    }

    public FaxDriverType FaxDriverType {
      get { return FaxDriverType.Loopback; }
    }

    public string DriverModuleName {
      get { return Path.GetFileName(typeof(FaxDriver).Assembly.Location); }
    }

    public string GetServiceDependencies() {
      return null;
    }

    public int Start(string serviceAddress, string account, string user, string password) {
      _started = true;
      return 1;
    }

    public void Stop() {
      _started = false;
    }

    public int GetChannelCount() {
      return ChannelCount;
    }

    public int GetModuleCount() {
      return ChannelCount / ModuleChannels;
    }

    public int GetModuleChannelCount(int moduleId) {
      return ModuleChannels;
    }

    public ChannelStatus GetChannelStatus(int channel) {
      return _status[channel];
    }

    public void SetChannelStatusEvent(int channel, ChannelStatusEvent handler) {
      _statusEvents[channel] = handler;
    }

    public int GetActiveChannelCount() {
      return _status.Count(s => s != ChannelStatus.Idle);
    }

    public int GetDriverUtilization() {
      return GetActiveChannelCount() * 100 / ChannelCount;
    }

    public FaxResult SendFax(int channel, ref FaxJob faxJob, bool wait) {
      int pages, receiver = -1;
      try {
        using (Tiff tiff = Tiff.Open(faxJob.SendFile, "r")) {
          pages = tiff.NumberOfDirectories();
        }
      } catch {
        return faxJob.FaxResult = FaxResult.FaxSendError;
      }

      lock (_status) {
        if (channel == -1) channel = Array.IndexOf(_status, ChannelStatus.Idle);
        if (!_started || !HasStatus(channel, ChannelStatus.Idle)) return faxJob.FaxResult = FaxResult.FaxSendError;

        _cancel[channel] = false;
        SetStatus(channel, ChannelStatus.Sending);
        if (FaxReceiveMode != FaxReceiveMode.Disabled) {
          receiver = Array.IndexOf(_status, ChannelStatus.Idle);
          if (receiver >= 0) SetStatus(receiver, ChannelStatus.Receiving);
        }
      }

      FaxJob job = faxJob;
      if (wait) return faxJob.FaxResult = Transmit(channel, receiver, pages, job);

      new Thread(() => Transmit(channel, receiver, pages, job)).Start();
      return faxJob.FaxResult = FaxResult.Pending;
    }

    public int CancelFax(int channel) {
      if (!HasStatus(channel, ChannelStatus.Sending)) return (int) FaxResult.FaxSendError;

      _cancel[channel] = true;
      return (int) FaxResult.Cancelled;
    }

    private FaxResult Transmit(int channel, int receiver, int pages, FaxJob faxJob) {
      DateTime connectTime = DateTime.Now;
      FaxResult result = receiver < 0 ? FaxResult.NoAnswer : FaxResult.Success;

      // a cancel is honoured after each page
      for (int page = 0; page < pages && result == FaxResult.Success; page++) {
        Thread.Sleep(PageTime);
        if (_cancel[channel]) result = FaxResult.Cancelled;
      }

      if (result == FaxResult.Success) {
        FaxReceiveEventArgs e = new FaxReceiveEventArgs {
          Channel = receiver, FaxResult = result, PagesReceived = pages, CalledNumber = faxJob.DialNumber,
          ConnectTime = connectTime, ReceiveFile = Path.Combine(ServicePath, Guid.NewGuid().ToString("N") + ".tif")
        };
        File.Copy(faxJob.SendFile, e.ReceiveFile);
        if (ReceiveEvent != null) ReceiveEvent(e);
      }

      faxJob.FaxResult = result;
      if (SendEvent != null) SendEvent(channel, faxJob);

      SetStatus(channel, ChannelStatus.Idle);
      if (receiver >= 0) SetStatus(receiver, ChannelStatus.Idle);
      return result;
    }

    private bool HasStatus(int channel, ChannelStatus status) {
      return channel >= 0 && channel < ChannelCount && _status[channel] == status;
    }

    private void SetStatus(int channel, ChannelStatus status) {
      _status[channel] = status;
      ChannelStatusEvent handler = _statusEvents[channel];
      if (handler != null) handler(channel, status);
    }
  }
}
