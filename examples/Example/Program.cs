/*
 * Finds attached FTDI devices whose description matches the regular expression in the first
 * argument, prints them, and works with the first match. It opens that device by serial number,
 * switches to GPIO mode to drive D0 to D3, then to UART_CBUS mode to drive C0, then back to UART
 * before sending the text. The ASCII text goes through a BufferedLoggingStream over the device's
 * base stream, and the reply and both logs are printed. Exit code 2 means too few arguments, 1
 * means no match, and 0 means the run finished.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorleTia;
using StreamLib;

namespace Example {
  /// <summary>
  /// Lists the attached FTDI devices whose description matches a pattern, drives the pins of the
  /// first of them and sends a text through its serial stream.
  /// </summary>
  class Program {
    static int Main(string[] args) {
      // Extra arguments beyond the pattern and the text are ignored.
      if (args.Length < 2) {
        Console.WriteLine("Usage: mono Example.exe <description pattern> <text>");
        return 2;
      }

      var devices = FtdiDevicesCache.Instance.GetFtdiDevicesWhereDescriptionMatches(new Regex(args[0])).ToArray();
      if (devices.Length == 0) {
        Console.WriteLine("No attached device's description matches \"{0}\".", args[0]);
        return 1;
      }
      foreach (var device in devices) {
        Console.WriteLine("{0}  {1}  {2}", device.SerialNumber, device.Description, device.Type);
      }

      var ftdi = new NorleTia.NorleTia();
      ftdi.OpenBySerialNumber(devices[0].SerialNumber);
      Console.WriteLine("Opened {0}: {1} on {2}", devices[0].SerialNumber, ftdi.DeviceType, ftdi.ComPortName);

      // D0 and D2 high, D1 and D3 low
      ftdi.Mode = FtdiMode.GPIO;
      var gpio = ftdi.GPIO;
      gpio.D0.IsOutput = gpio.D1.IsOutput = gpio.D2.IsOutput = gpio.D3.IsOutput = true;
      gpio.D0.State = gpio.D2.State = true;
      gpio.D1.State = gpio.D3.State = false;
      Console.WriteLine("GPIO pins: 0x{0:X2}", gpio.GetInputs(0));

      // C0 a high output
      ftdi.Mode = FtdiMode.UART_CBUS;
      ftdi.CBUS.C0.IsOutput = true;
      ftdi.CBUS.C0.State = true;
      Console.WriteLine("CBUS pins: 0x{0:X2}", ftdi.CBUS.GetInputs(0));
      ftdi.Mode = FtdiMode.UART;

      var stream = new BufferedLoggingStream(ftdi.BaseStream) { ReadTimeout = 1000 };
      byte[] text = Encoding.ASCII.GetBytes(args[1]);
      stream.Write(text, 0, text.Length);
      var reply = new byte[256];
      try {
        // The catch below handles a TimeoutException from this read; count can be below the 256
        // asked, so only that many bytes are decoded.
        int count = stream.Read(reply, 0, reply.Length);
        Console.WriteLine("Reply: {0}", Encoding.ASCII.GetString(reply, 0, count));
      } catch (TimeoutException) {
        Console.WriteLine("No reply came.");
      }
      lock (stream.RecieveLog) {
        foreach (var entry in stream.TransmitLog.Concat(stream.RecieveLog)) {
          Console.WriteLine("{0}: {1}", entry.Direction, entry.MessageString);
        }
      }

      // closes the device too
      stream.Close();
      return 0;
    }
  }
}
