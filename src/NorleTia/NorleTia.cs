/*
 * Wraps one FTD2XX_NET.FTDI handle and opens it by serial number or description. On opening it
 * sets latency and 8 data bits, 1 stop bit, no parity, records the COM port name, and replays line
 * settings held by the FtdiStream. Device calls share one lock object that is also handed to the
 * stream. Failing FT_STATUS results and FT_EXCEPTIONs are turned into NorleTiaException. The Mode
 * property closes whichever GPIO or CBUS port is open and opens the one selected, and those ports
 * call back into the internal bit-mode, pin-write and pin-read methods. Static helpers list
 * attached devices and set the LatencyTimer registry value for a serial number.
 */
using System;
using System.Collections.Generic;

namespace NorleTia {
  public class NorleTia : IDisposable {
    public FTD2XX_NET.FTDI FTDI { get { return _ftdi; } }
    public FtdiStream BaseStream { get; private set; }

    /// <summary>
    /// The value is held by BaseStream, so it can be set before opening; RestoreLineSettings
    /// assigns it back once the device is open.
    /// </summary>
    public int Baudrate { get { return BaseStream.Baudrate; } set { BaseStream.Baudrate = value; } }
    public bool IsOpen { get { return _ftdi.IsOpen; } }
    public string SerialNumber { get; set; }
    public System.IO.Ports.Handshake Handshake { get { return BaseStream.Handshake; } set { BaseStream.Handshake = value; } }


    public FtdiGPIOPort GPIO { get; private set; }
    public FtdiCBUSPort CBUS { get; private set; }



    #region Properties

    /// <summary>
    /// One handle object per instance, reused across each open and close.
    /// </summary>
    private FTD2XX_NET.FTDI _ftdi = new FTD2XX_NET.FTDI();
    /// <summary>
    /// Shared with BaseStream through the constructor, so stream I/O and the calls here run one at
    /// a time. Monitor locks are re-entrant, so nested paths such as SetGPIOOutputs calling _Write
    /// can lock again on the same thread.
    /// </summary>
    private object _ftdiLock = new object();

    public FtDevice DeviceType {
      get {

        // get the device type
        try {
          lock (_ftdiLock) {
            FTD2XX_NET.FTDI.FT_STATUS status;
            FTD2XX_NET.FTDI.FT_DEVICE deviceType = FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN;
            status = _ftdi.GetDeviceType(ref deviceType);
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
              throw new NorleTiaException(status, "GetDeviceType: " + status.ToString());
            }
            // The cast copies the numeric value, so FtDevice members must line up with FT_DEVICE
            // values.
            return (FtDevice)deviceType;
          }
        } catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
          throw new NorleTiaException(ex.Message, ex);
        }
      }
    }

    private FtdiMode _mode;
    public FtdiMode Mode {
      get {
        if (!IsOpen) {
          throw new InvalidOperationException("FTDI must be open.");
        }
        return _mode;
      }
      set {
        if (!IsOpen) {
          throw new InvalidOperationException("FTDI must be open.");
        }

        // Assigning the current mode is a no-op, so an open port is not closed and reopened.
        if (value == _mode) {
          return;
        }

        // close the existing specific mode subsystem
        if (GPIO.IsOpen) {
          GPIO.Close();
        }
        if (CBUS.IsOpen) {
          CBUS.Close();
        }

        _mode = value;
        switch (value) {
          case FtdiMode.GPIO:
            GPIO.Open();
            break;
          case FtdiMode.UART_CBUS:
            CBUS.Open();
            break;
        }
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// The ports get a back reference to this object, and the stream gets the shared lock. The baud
    /// rate and a handshake of None are stored on the stream before any device is open.
    /// </summary>
    public NorleTia(Int32 baudrate = 115200) {
      GPIO = new FtdiGPIOPort(this);
      CBUS = new FtdiCBUSPort(this);
      BaseStream = new FtdiStream(this, _ftdiLock) { Baudrate = baudrate, Handshake = System.IO.Ports.Handshake.None };
    }

    /// <summary>
    /// The finalizer path still tries to close the device through _Dispose.
    /// </summary>
    ~NorleTia() {
      _Dispose(false);
    }

    /// <summary>
    /// Opens the FTDI given by the SerialNumber property
    /// </summary>
    public virtual void Open() {
      // An empty string is rejected the same way as null.
      if (string.IsNullOrEmpty(SerialNumber)) { throw new ArgumentNullException("SerialNumber"); }
      OpenBySerialNumber(SerialNumber);
    }

    public void OpenBySerialNumber(string serialNumber) {
      // Stored before the attempt, so it keeps the requested serial number even if opening fails.
      SerialNumber = serialNumber;
      try {
        lock (_ftdiLock) {
          FTD2XX_NET.FTDI.FT_STATUS status;

          // set UART mode
          _mode = FtdiMode.UART;

          // open FTDI device by serial number
          status = _ftdi.OpenBySerialNumber(serialNumber);
          // _mode was set to UART before this call, so a reopened device starts in UART mode
          // whatever mode it had before.
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "OpenBySerialNumber: " + status.ToString());
          }

          // set latency
          status = _ftdi.SetLatency(5);
          // The D2XX latency timer is given in milliseconds.
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "SetLatency: " + status.ToString());
          }

          // set default FTDI parameters
          SetFtdiDefaults();

          // cache COM port name
          CacheComPortName();

          // restore state
          RestoreLineSettings();
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        // make sure we close and cleanup
        Close();
        // If the open call itself failed, IsOpen is false and Close does nothing; otherwise the
        // half-configured handle is closed before the wrapped exception is raised.
        throw new NorleTiaException(ex.Message, ex);
      }
      catch (Exception ex) when (ex is NorleTiaException || ex is System.IO.IOException) {
        // a failed status check or setting: close and cleanup too
        Close();
        // The rethrow keeps the original exception and stack trace after cleanup.
        throw;
      }
    }

    /// <summary>
    /// Same steps as OpenBySerialNumber, except SerialNumber is left unchanged, so a later Open()
    /// still uses the earlier value.
    /// </summary>
    public void OpenByDescription(string description) {
      try {
        lock (_ftdiLock) {
          FTD2XX_NET.FTDI.FT_STATUS status;

          // set UART mode
          _mode = FtdiMode.UART;

          // open FTDI device by description
          status = _ftdi.OpenByDescription(description);
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "OpenByDescription: " + status.ToString());
          }

          // set latency
          status = _ftdi.SetLatency(5);
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "SetLatency: " + status.ToString());
          }

          // set default FTDI parameters
          SetFtdiDefaults();

          // cache COM port name
          CacheComPortName();

          // restore state
          RestoreLineSettings();
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        // make sure we close and cleanup
        Close();
        throw new NorleTiaException(ex.Message, ex);
      }
      catch (Exception ex) when (ex is NorleTiaException || ex is System.IO.IOException) {
        // a failed status check or setting: close and cleanup too
        Close();
        throw;
      }
    }
    /// <summary>
    /// Does nothing when the device is not open, so a repeated Close is harmless. With resetMode
    /// true, the Mode setter closes any GPIO or CBUS port while the handle is still open. With
    /// false, _mode keeps its value.
    /// </summary>
    public virtual void Close(bool resetMode = true) {
      try {
        lock (_ftdiLock) {
          if (IsOpen) {
            if (resetMode) {
              Mode = FtdiMode.UART;
            }
            FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.Close();
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
              throw new NorleTiaException(status, "Close: " + status.ToString());
            }
          }
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        throw new NorleTiaException(ex.Message, ex);
      }
    }

    public void Write(Byte data) {
      Write(new Byte[] { data }, 0, 1);
    }

    public void Write(Byte[] buffer, Int32 offset, Int32 count) {
      // In GPIO mode the bytes written drive pins, which is why SetGPIOOutputs calls _Write
      // directly and skips this check.
      if (_mode == FtdiMode.GPIO) { throw new InvalidOperationException("Mode must be set to UART or UART_CBUS to use write functions."); }
      _Write(buffer, offset, count);
    }

    public void SetLatency(Int32 latency) {
      try {
        lock (_ftdiLock) {
          // The cast keeps only the low eight bits, so 300 is sent as 44.
          FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.SetLatency((byte)latency);
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "SetLatency: " + status.ToString());
          }
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        throw new NorleTiaException(ex.Message, ex);
      }

    }

    public void Dispose() {
      _Dispose(true);
      GC.SuppressFinalize(this);
    }


    #endregion

    #region Static Methods

    /// <summary>
    /// Uses its own temporary FTDI object, so it works without any open instance.
    /// </summary>
    public static FtDeviceInfoNode[] GetDeviceList() {
      FTD2XX_NET.FTDI scratchFtdi = new FTD2XX_NET.FTDI();
      FtDeviceInfoNode[] ret = new FtDeviceInfoNode[0];

      try {
        FTD2XX_NET.FTDI.FT_STATUS status;

        // get number of devices
        uint numDevices = 0;
        status = scratchFtdi.GetNumberOfDevices(ref numDevices);
        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
          throw new NorleTiaException(status, "GetNumberOfDevices: " + status.ToString());
        }
        // With no devices the result is an empty array, not null.
        if (numDevices == 0) { return ret; }

        // get our device list
        FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] devices = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];
        status = scratchFtdi.GetDeviceList(devices);
        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
          throw new NorleTiaException(status, "GetDeviceList: " + status.ToString());
        }

        // convert
        var retAsList = new List<FtDeviceInfoNode>();
        // Null entries in the driver's list are skipped, so the result can be shorter than
        // numDevices.
        foreach (var device in devices) {
          if (device != null) {
            retAsList.Add(new FtDeviceInfoNode(device));
          }
        }

        return retAsList.ToArray();
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        throw new NorleTiaException(ex.Message, ex);
      }
    }
    #endregion

    #region Private Implementations

    /// <summary>
    /// Its callers already hold _ftdiLock.
    /// </summary>
    private void SetFtdiDefaults() {
      // FTDI defaults: 8 data bits, 1 stop bit, no parity
      FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.SetDataCharacteristics(FTD2XX_NET.FTDI.FT_DATA_BITS.FT_BITS_8, FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
      if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
        throw new NorleTiaException(status, "SetDataCharacteristics: " + status.ToString());
      }
    }

    /// <summary>
    /// Sends the line settings stored in BaseStream to the device just opened.
    /// </summary>
    private void RestoreLineSettings() {
      // Assigning each property to itself runs its setter with the stored value.
      BaseStream.Handshake = BaseStream.Handshake;
      // if handshake has not been set, then set RTS
      if (BaseStream.Handshake == System.IO.Ports.Handshake.None) {
        // RTS is raised only when no handshake is configured. DTR below is raised in every case.
        BaseStream.RtsEnable = true;
      }
      BaseStream.DtrEnable = true;
      // sends both timeouts
      BaseStream.ReadTimeout = BaseStream.ReadTimeout;
      BaseStream.Baudrate = BaseStream.Baudrate;
    }

    private void _Write(Byte data) {
      _Write(new Byte[] { data }, 0, 1);
    }

    private void _Write(Byte[] buffer, Int32 offset, Int32 count) {
      // An empty buffer is rejected even when count is 0.
      if (buffer == null) { throw new ArgumentNullException("buffer"); }
      if (buffer.Length == 0) { throw new ArgumentOutOfRangeException("buffer", "buffer cannot be empty."); }
      // For example, a 4-byte buffer with offset 2 and count 3 needs 5 bytes and fails here.
      if (offset + count > buffer.Length) { throw new ArgumentException("offset or count exceed buffer size."); }

      // FTDI.Write reads from index 0, so the requested slice is copied into a new array first.
      Byte[] writeBuffer = new Byte[count];
      Array.Copy(buffer, offset, writeBuffer, 0, count);
      UInt32 writeCount = 0;
      try {
        lock (_ftdiLock) {
          FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.Write(writeBuffer, count, ref writeCount);
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "Write: " + status.ToString());
          }
          // A short write is reported as an error with both counts, for example "3 of 5 bytes
          // written."
          if (writeCount != count) {
            throw new NorleTiaException(string.Format("Write: {0} of {1} bytes written.", writeCount, count));
          }
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        throw new NorleTiaException(ex.Message, ex);
      }
    }

    string _cachedComPortName = null;
    private void CacheComPortName() {
      // cache the port name if the FTDI is being reset it will fail to read the comport
      _cachedComPortName = null;
      // Clearing the field first means a failed lookup stores null rather than the name from an
      // earlier device.
      _cachedComPortName = ComPortName;
    }

    public string ComPortName {
      get {
        try {
          lock (_ftdiLock) {
            string comPort;
            // When the driver cannot report the port, for instance while the device resets, the
            // cached name is returned instead of throwing.
            FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.GetCOMPort(out comPort);
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
              return _cachedComPortName;
            }
            else {
              return comPort;
            }
          }
        }
        catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
          throw new NorleTiaException(ex.Message, ex);
        }
      }
    }

    /// <summary>
    /// Each bit of the mask selects the direction of one pin in asynchronous bit-bang mode.
    /// </summary>
    internal void SetGPIOPinDirections(byte directions) {
      lock (_ftdiLock) {
        _ftdi.SetBitMode(directions, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_ASYNC_BITBANG);
      }
    }

    /// <summary>
    /// In asynchronous bit-bang mode the byte written sets the output pins.
    /// </summary>
    internal void SetGPIOOutputs(byte value) {
      lock (_ftdiLock) {
        _Write(value);
      }
    }

    /// <summary>
    /// Any direction bits above the fourth are shifted out by the byte cast.
    /// </summary>
    internal void SetCBUSPins(byte directions, byte outputs) {
      lock (_ftdiLock) {
        // Directions go in the high nibble and output levels in the low nibble of one byte.
        // Example: directions 0x3 and outputs 0x1 give 0x31. Outputs are masked to four bits so
        // they cannot overlap the direction bits.
        _ftdi.SetBitMode((byte)((directions << 4) | (outputs & 0x0F)), FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
      }
    }

    internal byte ReadInputs() {
      byte inputs = 0;

      try {
        lock (_ftdiLock) {
          // Reads the current pin levels as one byte.
          FTD2XX_NET.FTDI.FT_STATUS status = _ftdi.GetPinStates(ref inputs);
          if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
            throw new NorleTiaException(status, "GetPinStates: " + status.ToString());
          }
        }
      }
      catch (FTD2XX_NET.FTDI.FT_EXCEPTION ex) {
        throw new NorleTiaException(ex.Message, ex);
      }

      return inputs;
    }

    internal void ResetBitMode() {
      lock (_ftdiLock) {
        // A zero mask with the reset mode leaves bit-bang mode.
        _ftdi.SetBitMode(0, FTD2XX_NET.FTDI.FT_BIT_MODES.FT_BIT_MODE_RESET);
      }
    }

    bool _disposed = false;
    /// <summary>
    /// Runs once per instance. NorleTiaException from Close is swallowed so that Dispose and the
    /// finalizer do not throw it; other exception types still escape.
    /// </summary>
    private void _Dispose(bool disposing) {
      if (!_disposed) {
        // always make sure we close
        try {
          Close();
        }
        catch (NorleTiaException) { }

        _disposed = true;
      }
    }

    /// <summary>
    /// Searches the FTDIBUS subkeys and compares the text after the last '+' with the serial
    /// number, with or without a trailing "A". For example, "X+Y+S1A" matches serial "S1". The key
    /// returned is read-only, and null is returned when nothing matches.
    /// </summary>
    private static Microsoft.Win32.RegistryKey _GetDeviceParametersRegistryKey(string ftdiSerialNumber) {
      // get the serial number sub key
      string devRoot = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
      string[] subKeyNames;
      using (var devRootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(devRoot)) {
        subKeyNames = devRootKey.GetSubKeyNames();
      }
      foreach (string subKeyName in subKeyNames) {
        var seperatorLocation = subKeyName.LastIndexOf("+");
        if (seperatorLocation >= 0) {
          var extractedSerialNumber = subKeyName.Substring(seperatorLocation + 1);
          if (extractedSerialNumber == ftdiSerialNumber || extractedSerialNumber == ftdiSerialNumber + "A") {
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(devRoot + @"\" + subKeyName + @"\0000\Device Parameters");
          }
        }
      }

      // couldn't find it
      return null;
    }
    #endregion

    /// <summary>
    /// Does nothing when no registry key is found for the serial number.
    /// </summary>
    public static void SetComPortLatency(string ftdiSerialNumber, int latency) {
      // get registry key
      var registryKey = _GetDeviceParametersRegistryKey(ftdiSerialNumber);
      if (registryKey != null) {

        // check the value of LatencyTimer
        if (System.Convert.ToInt32(registryKey.GetValue("LatencyTimer")) != latency) {
          // The key from the lookup is opened read-only; reopening it with an empty name and
          // writable=true gives a writable handle to the same key, and the read-only handle is
          // closed.
          var readOnlyKey = registryKey;
          registryKey = registryKey.OpenSubKey("", true);
          readOnlyKey.Close();
          registryKey.SetValue("LatencyTimer", latency);
        }

        // Closes whichever handle is current, read-only or writable.
        registryKey.Close();
      }
    }
  }
}
