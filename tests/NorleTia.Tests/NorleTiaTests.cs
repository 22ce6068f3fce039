/*
 * Tests for NorleTia, its streams and pins, the FtdiGpio base, and the registry latency setting,
 * run against the simulated devices in FTDI.Devices. Each test gets a fresh class instance: the
 * constructor resets the list to FT1 (a 232H on COM3) and FT2 (a 232R on COM4), and Dispose
 * disposes _ftdi. Most checks read back the fields that the driver calls wrote on the
 * SimulatedDevice, such as _board.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using Microsoft.Win32;
using Xunit;

// The tests share the stand-in's static device list and the cache's singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleTia.Tests {
  public partial class NorleTiaTests : IDisposable {
    /// <summary>
    /// _board is kept as a field so tests can set its Cts and InputLevels and read what NorleTia
    /// sent to it.
    /// </summary>
    SimulatedDevice _board = new SimulatedDevice("FT1", FTDI.FT_DEVICE.FT_DEVICE_232H, "Board A", "COM3");
    /// <summary>
    /// The 9600 given here is the baud rate the open tests expect on the device.
    /// </summary>
    NorleTia _ftdi = new NorleTia(9600);

    public NorleTiaTests() {
      // Devices is static and tests add to it, so it is cleared before each test.
      FTDI.Devices.Clear();
      FTDI.Devices.Add(_board);
      FTDI.Devices.Add(new SimulatedDevice("FT2", FTDI.FT_DEVICE.FT_DEVICE_232R, "Board B", "COM4"));
    }

    public void Dispose() {
      _ftdi.Dispose();
    }

    class Experiment : FtdiGpio { }

    [Fact]
    public void GetDeviceListCopiesEachDeviceAndIsEmptyWithNone() {
      // FT_DEVICE_232R is expected to come back as FtDevice.FT232R. Once the list is cleared, the
      // result is empty.
      var devices = NorleTia.GetDeviceList();
      Assert.Equal(new[] { "FT1", "FT2" }, devices.Select(d => d.SerialNumber));
      Assert.Equal("Board B", devices[1].Description);
      Assert.Equal(FtDevice.FT232R, devices[1].Type);
      FTDI.Devices.Clear();
      Assert.Empty(NorleTia.GetDeviceList());
    }

    [Fact]
    public void OpenBySerialNumberSetsDefaultsAndReplaysLineSettings() {
      // Handshake is set before Open and then found on the device, so Open applies it. The other
      // expected defaults are latency 5, 8 data bits, stop and parity codes 0, RTS low and DTR
      // high.
      _ftdi.Handshake = System.IO.Ports.Handshake.RequestToSend;
      _ftdi.SerialNumber = "FT1";
      _ftdi.Open();
      Assert.True(_ftdi.IsOpen);
      Assert.Equal(5, _board.Latency);
      Assert.Equal(new byte[] { 8, 0, 0 }, new[] { _board.DataBits, _board.StopBits, _board.Parity });
      Assert.Equal(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, _board.FlowControl);
      Assert.False(_board.Rts);
      Assert.True(_board.Dtr);
      Assert.Equal(9600u, _board.BaudRate);
    }

    [Fact]
    public void OpenFailsWithoutSerialNumberOrDevice() {
      // With no SerialNumber set, Open throws ArgumentNullException. FT9 is not in the list, so
      // the driver answers DeviceNotFound.
      Assert.Throws<ArgumentNullException>(() => _ftdi.Open());
      var ex = Assert.Throws<NorleTiaException>(() => _ftdi.OpenBySerialNumber("FT9"));
      Assert.Equal(FtStatus.DeviceNotFound, ex.FtStatus);
      Assert.False(_ftdi.IsOpen);
    }

    [Fact]
    public void OpenByDescriptionOpensThatDeviceAndReplaysLineSettings() {
      _ftdi.Handshake = System.IO.Ports.Handshake.RequestToSend;
      // "Board B" is FT2, which is Devices[1] on COM4.
      _ftdi.OpenByDescription("Board B");
      Assert.Equal("COM4", _ftdi.ComPortName);
      var boardB = FTDI.Devices[1];
      Assert.Equal(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, boardB.FlowControl);
      Assert.True(boardB.Dtr);
      Assert.Equal(9600u, boardB.BaudRate);
    }

    [Fact]
    public void DeviceFactsComeFromTheOpenDevice() {
      _ftdi.OpenBySerialNumber("FT1");
      Assert.Equal(FtDevice.FT232H, _ftdi.DeviceType);
      Assert.Equal("COM3", _ftdi.ComPortName);
    }

    [Fact]
    public void CloseGoesBackToUartAndDisposeClosesTheDevice() {
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Mode = FtdiMode.GPIO;
      // Close(true) is expected to put the board back in reset (UART) bit mode before releasing
      // it.
      _ftdi.Close(true);
      Assert.Equal(FTDI.FT_BIT_MODES.FT_BIT_MODE_RESET, _board.BitMode);
      Assert.False(_board.IsOpen);
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Dispose();
      Assert.False(_ftdi.IsOpen);
      Assert.False(_board.IsOpen);
    }

    [Fact]
    public void WriteSendsBytesInUartModesOnlyAndReportsWhatIsNotSent() {
      // Before Open, the error carries DeviceNotOpened. Write(array, 1, 2) sends 2 and 3, and
      // UART_CBUS mode still sends bytes, giving 0x41, 2, 3, 0x42. GPIO mode refuses to write.
      // With RTS/CTS and CTS low, the driver writes 0 of 1 bytes and returns OK, yet NorleTia is
      // expected to throw.
      Assert.Equal(FtStatus.DeviceNotOpened, Assert.Throws<NorleTiaException>(() => _ftdi.Write(0x41)).FtStatus);
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Write(0x41);
      _ftdi.Write(new byte[] { 1, 2, 3, 4 }, 1, 2);
      _ftdi.Mode = FtdiMode.UART_CBUS;
      _ftdi.Write(0x42);
      Assert.Equal(new byte[] { 0x41, 2, 3, 0x42 }, _board.Received);
      _ftdi.Mode = FtdiMode.GPIO;
      Assert.Throws<InvalidOperationException>(() => _ftdi.Write(0x41));
      _ftdi.Mode = FtdiMode.UART;
      _ftdi.Handshake = System.IO.Ports.Handshake.RequestToSend;
      _board.Cts = false;
      Assert.Throws<NorleTiaException>(() => _ftdi.Write(0x41));
    }

    [Fact]
    public void BaseStreamWritesReadsAndFlushes() {
      _ftdi.OpenBySerialNumber("FT1");
      var stream = _ftdi.BaseStream;
      // Offset 1 and count 5 skip the 'x'.
      stream.Write(Encoding.ASCII.GetBytes("xhello"), 1, 5);
      var buffer = new byte[5];
      Assert.Equal(5, stream.Read(buffer, 0, 5));
      Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
      stream.Write(Encoding.ASCII.GetBytes("again"), 0, 5);
      // The bytes received before Flush are still read after it.
      stream.Flush();
      Assert.Equal(5, stream.Read(buffer, 0, 5));
      Assert.Equal("again", Encoding.ASCII.GetString(buffer));
    }

    [Fact]
    public void BlockingReadWaitsForTheCountAndNonBlockingDoesNot() {
      _ftdi.OpenBySerialNumber("FT1");
      var stream = _ftdi.BaseStream;
      stream.ReadTimeout = 300;
      var buffer = new byte[10];
      // Three bytes are written and ten are asked for. With blocking reads on, Read waits the full
      // 300 ms before returning 3; with them off, it returns 3 at once.
      stream.Write(buffer, 0, 3);
      var watch = System.Diagnostics.Stopwatch.StartNew();
      Assert.Equal(3, stream.Read(buffer, 0, 10));
      Assert.True(watch.ElapsedMilliseconds >= 300);
      stream.BackwardsCompatibleBlockingReadEnabled = false;
      stream.Write(buffer, 0, 3);
      watch.Restart();
      Assert.Equal(3, stream.Read(buffer, 0, 10));
      Assert.True(watch.ElapsedMilliseconds < 300);
    }

    [Fact]
    public void BaseStreamRefusesWhenClosedAndTurnsDriverErrorsIntoIOException() {
      var buffer = new byte[1];
      // While closed, reads and writes throw UnauthorizedAccessException, and a failing line
      // setting throws IOException. A write held back by CTS also throws IOException.
      Assert.Throws<UnauthorizedAccessException>(() => _ftdi.BaseStream.Write(buffer, 0, 1));
      Assert.Throws<UnauthorizedAccessException>(() => _ftdi.BaseStream.Read(buffer, 0, 1));
      Assert.Throws<IOException>(() => _ftdi.BaseStream.RtsEnable = true);
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Handshake = System.IO.Ports.Handshake.RequestToSend;
      _board.Cts = false;
      Assert.Throws<IOException>(() => _ftdi.BaseStream.Write(buffer, 0, 1));
    }

    [Fact]
    public void LineSettingsReachTheDevice() {
      _ftdi.OpenBySerialNumber("FT1");
      // Each setting made after opening is expected on the board at once.
      _ftdi.Baudrate = 57600;
      _ftdi.BaseStream.RtsEnable = false;
      _ftdi.BaseStream.DtrEnable = false;
      _ftdi.BaseStream.ReadTimeout = 20;
      _ftdi.BaseStream.WriteTimeout = 30;
      _ftdi.SetLatency(16);
      Assert.Equal(57600u, _board.BaudRate);
      Assert.False(_board.Rts || _board.Dtr);
      Assert.Equal(new uint[] { 20, 30 }, new[] { _board.ReadTimeout, _board.WriteTimeout });
      Assert.Equal(16, _board.Latency);
    }

    [Fact]
    public void ModeSwitchesTheBitModeOfAnOpenDevice() {
      // Setting Mode before Open throws. After opening, GPIO maps to async bit-bang, UART_CBUS to
      // CBUS bit-bang and UART to reset.
      Assert.Throws<InvalidOperationException>(() => _ftdi.Mode = FtdiMode.GPIO);
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Mode = FtdiMode.GPIO;
      Assert.Equal(FTDI.FT_BIT_MODES.FT_BIT_MODE_ASYNC_BITBANG, _board.BitMode);
      _ftdi.Mode = FtdiMode.UART_CBUS;
      Assert.Equal(FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG, _board.BitMode);
      _ftdi.Mode = FtdiMode.UART;
      Assert.Equal(FTDI.FT_BIT_MODES.FT_BIT_MODE_RESET, _board.BitMode);
    }

    [Fact]
    public void GpioPinsSetDirectionsAndOutputsAndReadInputs() {
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Mode = FtdiMode.GPIO;
      var gpio = _ftdi.GPIO;
      // D0 and D1 as outputs give directions 0x03. D7 is an input, so bit 7 of 0x81 is the 0x80
      // set on the board.
      gpio.D0.IsOutput = true;
      gpio.D1.IsOutput = true;
      gpio.D1.State = false;
      _board.InputLevels = 0x80;
      Assert.Equal(0x03, _board.Directions);
      Assert.Equal(0x81UL, gpio.GetInputs(0));
      Assert.True(gpio.D7.State);
      Assert.False(gpio.D1.State);
    }

    [Fact]
    public void CbusPinsKeepDirectionsAndLevelsInTheirNibbles() {
      _ftdi.OpenBySerialNumber("FT1");
      _ftdi.Mode = FtdiMode.UART_CBUS;
      var cbus = _ftdi.CBUS;
      // Switching to CBUS leaves every pin an input. C0 as an output gives directions 0x01. With
      // C0 low and 0x02 on the board, the pin states are (0 & 0x01) | (0x02 & ~0x01) = 0x02, so C1
      // reads high.
      Assert.Equal(0x00, _board.Directions);
      cbus.C0.IsOutput = true;
      cbus.C0.State = false;
      _board.InputLevels = 0x02;
      Assert.Equal(0x01, _board.Directions);
      Assert.Equal(0x02UL, cbus.GetInputs(0));
      Assert.True(cbus.C1.State);
    }

    [Fact]
    public void GpioExperimentOpensInGpioModeAndCloses() {
      // Open with a serial number is expected to leave Ftdi open in GPIO mode.
      var experiment = new Experiment();
      experiment.Open("FT1");
      Assert.True(experiment.IsOpen);
      Assert.Equal(FtdiMode.GPIO, experiment.Ftdi.Mode);
      experiment.Close();
      Assert.False(experiment.IsOpen);
    }

    [Fact]
    public void SetComPortLatencyWritesTheDeviceRegistryKey() {
      // Mono's registry keeps key names in lower case, so the serial number is in lower case here.
      const string deviceKey = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_0403+PID_6014+ft1";
      // The key is created with LatencyTimer 16 so the test can see SetComPortLatency change it to
      // 2. The finally block deletes the key tree so later runs start without it.
      using (var key = Registry.LocalMachine.CreateSubKey(deviceKey + @"\0000\Device Parameters")) {
        key.SetValue("LatencyTimer", 16);
      }
      try {
        NorleTia.SetComPortLatency("ft1", 2);
        using (var key = Registry.LocalMachine.OpenSubKey(deviceKey + @"\0000\Device Parameters")) {
          Assert.Equal(2, key.GetValue("LatencyTimer"));
        }
      } finally {
        Registry.LocalMachine.DeleteSubKeyTree(deviceKey);
      }
    }
  }
}
