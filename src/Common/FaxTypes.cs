/*
 * Enums, callback delegates and data records shared by the fax code.
 */
using System;

namespace GartaRix.Common {
  public enum FaxResult { Success, Pending, Cancelled, NoAnswer, InvalidNumber, FaxSendError }
  public enum FaxReceiveFormat { Native, Fax3, Fax4 }
  public enum FaxReceiveMode { Disabled, Automatic }
  public enum FaxDriverType { Loopback }
  public enum ChannelStatus { Idle, Sending, Receiving }

  /// <summary>
  /// FaxJob is a struct, so the handler gets a copy, and changes it makes are not seen by the
  /// sender.
  /// </summary>
  public delegate void FaxSendEvent(int channel, FaxJob faxJob);
  public delegate bool FaxReceiveEvent(FaxReceiveEventArgs e);
  public delegate void ChannelStatusEvent(int channel, ChannelStatus status);

  /// <summary>
  /// As a value type, a job passed to SendFax by ref lets the call write FaxResult back into the
  /// caller's own variable.
  /// </summary>
  public struct FaxJob {
    public string DialNumber;
    public string SendFile;
    public FaxResult FaxResult;
  }

  public class FaxReceive {
    public FaxResult FaxResult;
    public int PagesReceived;
    public DateTime ConnectTime;
    public int ConnectSpeed;
    public string Encoding;
    public string ReceiveFile;
    public string RemoteId;
    public string CallingNumber;
    public string CalledNumber;
    public string RoutingInfo;
    public string ReferredId;
  }

  /// <summary>
  /// Adds the receiving channel number to the receive details.
  /// </summary>
  public class FaxReceiveEventArgs : FaxReceive {
    public int Channel;
    public int ScanResults;
  }
}
