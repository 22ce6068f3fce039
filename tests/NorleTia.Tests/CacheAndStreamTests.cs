/*
 * Tests for the device cache and the buffered logging stream, run against the simulated devices
 * FT1 and FT2 that the test constructor puts in FTDI.Devices. The cache tests refresh the shared
 * singleton before they count or search. The stream tests open FT1 through _ftdi and wrap its
 * BaseStream. Outside bit-bang mode, FT1 sends written bytes straight back to its receive side, so
 * every write is followed by a read of the same bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FTD2XX_NET;
using StreamLib;
using Xunit;

namespace NorleTia.Tests {
  public partial class NorleTiaTests {
    /// <summary>
    /// The first Read sets Failed and throws IOException. Later reads return the bytes given to the
    /// constructor, so a test can see the failure and then read normally.
    /// </summary>
    class FailingOnceStream : MemoryStream {
      public ManualResetEventSlim Failed = new ManualResetEventSlim();

      public FailingOnceStream(byte[] data) : base(data) { }

      public override int Read(byte[] buffer, int offset, int count) {
        if (!Failed.IsSet) { Failed.Set(); throw new IOException("gone"); }
        return base.Read(buffer, offset, count);
      }
    }

    /// <summary>
    /// The 1000 ms ReadTimeout limits how long a read waits for looped-back bytes.
    /// </summary>
    BufferedLoggingStream OpenLoggingStream() {
      _ftdi.OpenBySerialNumber("FT1");
      return new BufferedLoggingStream(_ftdi.BaseStream) { ReadTimeout = 1000 };
    }

    /// <summary>
    /// Only the count that Read returned is decoded, so a short read gives a shorter string.
    /// </summary>
    string ReadText(Stream stream, int count) {
      var buffer = new byte[count];
      return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, count));
    }

    [Fact]
    public void CacheServesItsCopyUntilUsbDeviceAddedOrRemoved() {
      // The cache is one instance shared by every test, so it is refreshed first to drop a copy
      // made from an earlier test's device list.
      var cache = FtdiDevicesCache.Instance;
      cache.UsbDeviceAddedOrRemoved();
      Assert.Equal(2, cache.GetFtdiDevices().Count());
      // FT3 is added without telling the cache, so the count stays at 2 until
      // UsbDeviceAddedOrRemoved is called.
      FTDI.Devices.Add(new SimulatedDevice("FT3", FTDI.FT_DEVICE.FT_DEVICE_232H, "Board C", "COM5"));
      Assert.Equal(2, cache.GetFtdiDevices().Count());
      cache.UsbDeviceAddedOrRemoved();
      Assert.Equal(3, cache.GetFtdiDevices().Count());
    }

    [Fact]
    public void CacheFindsDevicesByDescription() {
      FtdiDevicesCache.Instance.UsbDeviceAddedOrRemoved();
      // "B$" matches only the description "Board B", which belongs to FT2.
      var found = FtdiDevicesCache.Instance.GetFtdiDevicesWhereDescriptionMatches(new Regex("B$"));
      Assert.Equal("FT2", found.Single().SerialNumber);
    }

    [Fact]
    public void CacheFindsDevicesMatchingAnySerialNumberPatternOnce() {
      FtdiDevicesCache.Instance.UsbDeviceAddedOrRemoved();
      // "1" matches FT1, and "^FT" matches both devices. The expected list has FT1 only once, in
      // device order.
      var found = FtdiDevicesCache.Instance.GetFtdiDevicesWhereSerialNumberMatches(new Regex("1"), new Regex("^FT"));
      Assert.Equal(new[] { "FT1", "FT2" }, found.Select(d => d.SerialNumber));
    }

    [Fact]
    public void LoggingStreamPassesWritesOnAndBuffersWhatComesBack() {
      var stream = OpenLoggingStream();
      stream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
      Assert.Equal("ping", ReadText(stream, 4));
      stream.Close();
      Assert.False(_ftdi.IsOpen);
    }

    [Fact]
    public void LoggingStreamLogsEachDirection() {
      var stream = OpenLoggingStream();
      // 0xC8 is outside ASCII, and the expected MessageString shows it as '?'.
      stream.Write(new byte[] { 0x6F, 0x6B, 0xC8 }, 0, 3);
      ReadText(stream, 3);
      var sent = stream.TransmitLog.Single();
      Assert.Equal(MessageLog.MessageDirection.TX, sent.Direction);
      Assert.Equal(new byte[] { 0x6F, 0x6B, 0xC8 }, sent.Message);
      Assert.Equal("ok?", sent.MessageString);
      Assert.Equal(MessageLog.MessageDirection.RX, stream.RecieveLog.Single().Direction);
      Assert.Equal("ok?", stream.RecieveLog.Single().MessageString);
      // The listening thread adds to the log under the log's lock, so this enumeration holds.
      lock (stream.RecieveLog) {
        foreach (var entry in stream.RecieveLog) {
          // This byte is written while the receive log is locked, and the 300 ms sleep gives it
          // time to come back. The final read expects "!" afterwards.
          stream.Write(new byte[] { 0x21 }, 0, 1);
          Thread.Sleep(300);
        }
      }
      Assert.Equal("!", ReadText(stream, 1));
    }

    [Fact]
    public void LoggingStreamReadLeavesTheRestAndFlushDropsIt() {
      var stream = OpenLoggingStream();
      stream.Write(Encoding.ASCII.GetBytes("abcdef"), 0, 6);
      // Two reads of 2 from "abcdef" take "ab" and then "cd", leaving "ef". Flush drops those
      // bytes, so the 50 ms read finds nothing and throws.
      Assert.Equal("ab", ReadText(stream, 2));
      Assert.Equal("cd", ReadText(stream, 2));
      stream.Flush();
      stream.ReadTimeout = 50;
      Assert.Throws<TimeoutException>(() => ReadText(stream, 2));
    }

    [Fact]
    public void LoggingStreamStopsListeningWhenTheDeviceClosesUnderItAndListensAgain() {
      var stream = OpenLoggingStream();
      // The driver handle is closed under the stream, and the 300 ms sleep lets that take effect.
      // After reopening, BeginListen is called so the stream listens again.
      _ftdi.Close();
      Thread.Sleep(300);
      _ftdi.OpenBySerialNumber("FT1");
      stream.BeginListen();
      stream.Write(Encoding.ASCII.GetBytes("again"), 0, 5);
      Assert.Equal("again", ReadText(stream, 5));
    }

    [Fact]
    public void BeginListenListensAgainAfterAnIOException() {
      var failing = new FailingOnceStream(Encoding.ASCII.GetBytes("back"));
      var stream = new BufferedLoggingStream(failing);
      // The first read fails within 5 s, and "back" is then not readable. After BeginListen the
      // same bytes are read.
      Assert.True(failing.Failed.Wait(5000));
      Assert.Throws<TimeoutException>(() => ReadText(stream, 4));
      stream.BeginListen();
      stream.ReadTimeout = 1000;
      Assert.Equal("back", ReadText(stream, 4));
    }
  }
}
