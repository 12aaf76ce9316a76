/*
 * Thin wrappers over a FaxDriver. A FaxChannel pushes its ChannelStatusEvent field to the driver
 * on Commit and pulls the driver's status into Status on Update. A FaxModule asks the driver how
 * many channels its module has.
 */
using System.Collections.Generic;

namespace GartaRix.Common {
  public class FaxChannel {
    private FaxDriver _faxDriver;
    private int _channelId;

    public ChannelStatusEvent ChannelStatusEvent;
    public ChannelStatus Status;

    public FaxChannel(FaxDriver faxDriver, int channelId) {
      _faxDriver = faxDriver;
      _channelId = channelId;
    }

    /// <summary>
    /// Assigning ChannelStatusEvent has no effect on the driver until this runs.
    /// </summary>
    public void Commit() {
      _faxDriver.SetChannelStatusEvent(_channelId, ChannelStatusEvent);
    }

    public void Update() {
      Status = _faxDriver.GetChannelStatus(_channelId);
    }
  }

  public class FaxModule {
    private int _moduleId;

    public int Channels;
    public List<FaxChannel> FaxChannels = new List<FaxChannel>();

    public FaxModule(FaxDriver faxDriver, int moduleId) {
      _moduleId = moduleId;
      Channels = faxDriver.GetModuleChannelCount(moduleId);
    }

    public override string ToString() {
      return "module " + _moduleId;
    }
  }
}
