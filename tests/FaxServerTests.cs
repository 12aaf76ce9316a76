/*
 * xUnit tests of FaxServer start and stop, channel and module layout, sending, cancelling, receive
 * formats and modes, channel status events and logging, and of the FaxImaging page and strip
 * helpers. Each test uses its own temporary folder as service path and removes it with its
 * contents on Dispose. Test images come from MakeTiff, and each received file is checked page by
 * page against the sent one. StartRecording's handlers overwrite _sent and _received, so these two
 * fields hold only the latest send and receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using GartaRix.Common;
using GartaRix.FaxServer;
using GartaRix.Imaging;
using Xunit;

public class FaxServerTests : IDisposable {
  private const int Rows = 32;
  /// <summary>
  /// xUnit builds a new instance for each test, so the random name gives each test a separate
  /// folder.
  /// </summary>
  private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

  public FaxServerTests() {
    Directory.CreateDirectory(_dir);
  }

  public void Dispose() {
    Directory.Delete(_dir, true);
  }

  private string _sent, _received;

  private FaxServer NewServer() {
    return new FaxServer { ServicePath = _dir };
  }

  // a started server that records the last send and receive
  private FaxServer StartRecording(FaxReceiveFormat format) {
    FaxServer server = NewServer();
    server.FaxReceiveFormat = format;
    server.FaxSendEvent += (channel, faxJob) => _sent = channel + " " + faxJob.FaxResult;
    server.FaxReceiveEvent += e => { _received = e.ReceiveFile; return true; };
    server.Start();
    return server;
  }

  /// <summary>
  /// Pages are 64 one-bit pixels wide, which is 8 bytes a row and matches the scanline buffer. With
  /// rowsPerStrip 8, a 32-row page has 4 strips; with Rows, it has just one.
  /// </summary>
  private string MakeTiff(string name, int pages, int rowsPerStrip) {
    string file = Path.Combine(_dir, name);
    using (Tiff tiff = Tiff.Open(file, "w")) {
      byte[] scanline = new byte[8];
      for (int page = 0; page < pages; page++) {
        tiff.SetField(TiffTag.IMAGEWIDTH, 64);
        tiff.SetField(TiffTag.IMAGELENGTH, Rows);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
        tiff.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
        for (int row = 0; row < Rows; row++) {
          // Only one byte changes per row, so each row keeps bytes from earlier rows. For example,
          // row 9 of page 1 sets byte 1 to 334 cast to a byte, which is 78.
          scanline[row % 8] = (byte) (row * 37 + page);
          tiff.WriteScanline(scanline, row);
        }
        tiff.WriteDirectory();
      }
    }
    return file;
  }

  private static FaxJob Job(string file) {
    return new FaxJob { DialNumber = "100", SendFile = file };
  }

  // every page of the received file is one strip in the given compression, with the sent rows
  private static void AssertReceived(string sentFile, string receivedFile, Compression compression) {
    using (Tiff sent = Tiff.Open(sentFile, "r"))
    using (Tiff received = Tiff.Open(receivedFile, "r")) {
      // Page counts are compared first because the loop below stops as soon as either file has no
      // next page.
      Assert.Equal(sent.NumberOfDirectories(), received.NumberOfDirectories());
      byte[] sentRow = new byte[8], receivedRow = new byte[8];
      do {
        Assert.Equal(1, received.NumberOfStrips());
        Assert.Equal(compression, (Compression) received.GetField(TiffTag.COMPRESSION)[0].ToInt());
        for (int row = 0; row < Rows; row++) {
          sent.ReadScanline(sentRow, row);
          received.ReadScanline(receivedRow, row);
          Assert.Equal(sentRow, receivedRow);
        }
      } while (sent.ReadDirectory() && received.ReadDirectory());
    }
  }

  private static void AssertModules(FaxServer server) {
    Assert.Equal(4, server.FaxChannels.Count);
    // Expects two modules of two channels each.
    Assert.Equal(new[] { 2, 2 }, server.FaxModules.Select(m => m.FaxChannels.Count));
    // Joining the module channel lists must reproduce the server's list exactly, so every channel
    // sits in one module and in order.
    Assert.Equal(server.FaxChannels, server.FaxModules.SelectMany(m => m.FaxChannels));
  }

  [Fact]
  public void StartAndStop() {
    FaxServer server = NewServer();
    // Update and Commit are expected to fail before Start, as are a second Start and a second Stop
    // below.
    Assert.False(server.Update());
    Assert.False(server.Commit());
    Assert.True(server.Start());
    Assert.True(server.IsStarted);
    AssertModules(server);
    Assert.False(server.Start());
    Assert.True(server.Stop());
    Assert.False(server.Stop());
  }

  [Fact]
  public void Restart() {
    FaxServer server = NewServer();
    server.Start();
    string servicePath = server.ServicePath;
    server.Stop();
    Assert.True(server.Start());
    AssertModules(server);
    Assert.Equal(servicePath, server.ServicePath);
  }

  [Fact]
  public void SendAndReceive() {
    FaxServer server = StartRecording(FaxReceiveFormat.Fax4);
    FaxJob job = Job(MakeTiff("send.tif", 2, 8));
    Assert.Equal(FaxResult.Success, server.SendFax(ref job, true));
    Assert.Equal("0 Success", _sent);
    Assert.Equal(server.ServicePath, Path.GetDirectoryName(_received));
    AssertReceived(job.SendFile, _received, Compression.CCITTFAX4);

    // Only the number is emptied, so the file stays valid and the empty number is the one thing
    // under test.
    job.DialNumber = "";
    Assert.Equal(FaxResult.InvalidNumber, server.SendFax(ref job, true));
    job = Job(Path.Combine(_dir, "missing.tif"));
    Assert.Equal(FaxResult.FaxSendError, server.SendFax(ref job, true));
  }

  [Fact]
  public void CancelFax() {
    FaxServer server = NewServer();
    ManualResetEvent sent = new ManualResetEvent(false);
    FaxResult result = FaxResult.Success;
    server.FaxSendEvent += (channel, faxJob) => { result = faxJob.FaxResult; sent.Set(); };
    server.Start();

    // Three pages and a send that does not wait leave time to cancel before the send finishes.
    FaxJob job = Job(MakeTiff("cancel.tif", 3, Rows));
    Assert.Equal(FaxResult.Pending, server.SendFax(ref job, false));
    // Both the sender and the answering channel are busy: 2 of 4 channels, and 2 * 100 / 4 = 50
    // percent.
    Assert.Equal(2, server.ActiveChannels);
    Assert.Equal(50, server.Utilization);
    // Status is refreshed only by FaxChannel.Update, so the server is updated before Status is
    // read.
    server.Update();
    Assert.Equal(ChannelStatus.Sending, server.FaxChannels[0].Status);
    Assert.Equal(FaxResult.Cancelled, server.CancelFax(0));
    Assert.True(sent.WaitOne(5000));
    Assert.Equal(FaxResult.Cancelled, result);
  }

  [Fact]
  public void ReceiveSettings() {
    FaxServer server = StartRecording(FaxReceiveFormat.Fax3);
    FaxJob job = Job(MakeTiff("fax3.tif", 1, 8));
    server.SendFax(ref job, true);
    AssertReceived(job.SendFile, _received, Compression.CCITTFAX3);

    _received = null;
    server.FaxReceiveMode = FaxReceiveMode.Disabled;
    Assert.Equal(FaxResult.NoAnswer, server.SendFax(ref job, true));
    Assert.Null(_received);
  }

  [Fact]
  public void NativeReceive() {
    FaxServer server = StartRecording(FaxReceiveFormat.Native);
    FaxJob job = Job(MakeTiff("multi.tif", 2, 8));
    server.SendFax(ref job, true);
    // A multi-strip file received in Native format is expected back as single-strip CCITT Group 4
    // pages.
    AssertReceived(job.SendFile, _received, Compression.CCITTFAX4);

    job = Job(MakeTiff("single.tif", 1, Rows));
    server.SendFax(ref job, true);
    // A single-strip file is expected to be kept byte for byte.
    Assert.Equal(File.ReadAllBytes(job.SendFile), File.ReadAllBytes(_received));
  }

  [Fact]
  public void ChannelStatusEvents() {
    FaxServer server = NewServer();
    List<string> seen = new List<string>();
    server.ChannelStatusEvent += (channel, status) => seen.Add(channel + " " + status);
    server.Start();

    FaxJob job = Job(MakeTiff("status.tif", 1, Rows));
    server.SendFax(ref job, true);
    Assert.Equal(new[] { "0 Sending", "1 Receiving", "0 Idle", "1 Idle" }, seen);

    seen.Clear();
    // A handler set on one channel reaches the driver only after Commit; channel 0 keeps the
    // server-wide handler.
    server.FaxChannels[1].ChannelStatusEvent = (channel, status) => seen.Add("new " + channel + " " + status);
    server.Commit();
    // This time channel 1 is chosen to send, so the expected receiver is channel 0.
    server.SendFax(ref job, 1, true);
    Assert.Equal(new[] { "new 1 Sending", "0 Receiving", "new 1 Idle", "0 Idle" }, seen);
  }

  [Fact]
  public void Logging() {
    FaxServer server = NewServer();
    server.LogFile = Path.Combine(_dir, "fax.log");
    server.Start();
    Assert.Contains("fax service has been started", File.ReadAllText(server.LogFile));
  }

  [Fact]
  public void PagesAndStrips() {
    Assert.Equal(3, FaxImaging.GetPageCount(MakeTiff("pages.tif", 3, Rows)));
    File.WriteAllText(Path.Combine(_dir, "text.txt"), "no image");
    Assert.Equal(0, FaxImaging.GetPageCount(Path.Combine(_dir, "text.txt")));
    // 8 rows per strip gives 4 strips on a 32-row page, so the file is multi-strip; Rows per strip
    // gives a single strip.
    Assert.True(FaxImaging.IsMultiStrip(MakeTiff("strips.tif", 1, 8)));
    Assert.False(FaxImaging.IsMultiStrip(MakeTiff("strip.tif", 1, Rows)));
  }
}
