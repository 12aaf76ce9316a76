/*
 * Console example that starts a FaxServer logging to fax.log, with the current directory as
 * service path and Fax4 as receive format. It prints the server's send, receive and channel status
 * events and lists each module's channels. It then sends every TIFF named on the command line to
 * one number and prints channel load before stopping.
 */
using System;
using System.IO;
using System.Linq;
using GartaRix.Common;
using GartaRix.FaxServer;
using GartaRix.Imaging;

class Program {
  static void Main(string[] args) {
    if (args.Length < 2) {
      Console.WriteLine("usage: FaxExample.exe <dial number> <tiff file>...");
      return;
    }

    FaxServer server = new FaxServer {
      LogFile = "fax.log", ServicePath = Directory.GetCurrentDirectory(), FaxReceiveFormat = FaxReceiveFormat.Fax4
    };
    server.FaxSendEvent += (channel, faxJob) => Console.WriteLine("sent on channel {0}: {1}", channel, faxJob.FaxResult);
    server.FaxReceiveEvent += e => {
      Console.WriteLine("received on channel {0}: {1}, {2}, {3} pages, multi-strip {4}", e.Channel, e.FaxResult,
        e.ReceiveFile, FaxImaging.GetPageCount(e.ReceiveFile), FaxImaging.IsMultiStrip(e.ReceiveFile));
      return true;
    };
    server.ChannelStatusEvent += (channel, status) => Console.WriteLine("channel {0}: {1}", channel, status);

    server.Start();
    Console.WriteLine("driver {0}, emulation {1}, {2} channels", server.FaxDriverType, server.Emulation, server.FaxChannels.Count);
    foreach (FaxModule module in server.FaxModules) {
      // Channels are shown as indexes into the server-wide FaxChannels list.
      Console.WriteLine("{0}: channels {1}", module, string.Join(", ", module.FaxChannels.Select(c => server.FaxChannels.IndexOf(c))));
    }

    // Index 0 holds the dial number, so each later argument is a file sent to that number in turn.
    for (int i = 1; i < args.Length; i++) {
      FaxJob faxJob = new FaxJob { DialNumber = args[0], SendFile = args[i] };
      Console.WriteLine("{0}: {1}", args[i], server.SendFax(ref faxJob, true));
    }
    Console.WriteLine("active channels {0}, utilization {1}%", server.ActiveChannels, server.Utilization);
    server.Stop();
  }
}
