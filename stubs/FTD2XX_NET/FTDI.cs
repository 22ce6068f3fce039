// Stand-in for the FTDI D2XX driver's managed API (FTD2XX_NET): not the driver. It holds only the
// members that NorleTia calls and simulates the attached devices named by the environment variable
// FTDI_DEVICES. On a machine with the FTDI driver, the real driver assembly takes its place.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FTD2XX_NET {
	/// <summary>
	/// A simulated device: what it is, its settings, its pins and the bytes looped back from TX to RX.
	/// </summary>
	public class SimulatedDevice {
		public string SerialNumber, Description, ComPort;
		public FTDI.FT_DEVICE Type;
		public bool IsOpen;
		/// <summary>Levels of the pins that are inputs, as set on the device (by a test).</summary>
		public byte InputLevels;
		public byte BitMode, Directions, Outputs;
		public List<byte> Received = new List<byte>();
		public uint BaudRate, ReadTimeout, WriteTimeout, DeadmanTimeout;
		public bool Rts, Dtr;
		/// <summary>Level of the CTS input (set by a test). With RTS/CTS flow control and CTS low the
		/// device takes no bytes, so a write ends at its write timeout with none written.</summary>
		public bool Cts = true;
		public ushort FlowControl;
		public byte Latency, DataBits, StopBits, Parity;

		public SimulatedDevice(string serialNumber, FTDI.FT_DEVICE type, string description, string comPort) {
			SerialNumber = serialNumber;
			Type = type;
			Description = description;
			ComPort = comPort;
		}
	}

	/// <summary>
	/// One driver handle, opened on one simulated device.
	/// </summary>
	public class FTDI {
		public enum FT_STATUS { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3, FT_IO_ERROR = 4 }

		public enum FT_DEVICE {
			FT_DEVICE_BM, FT_DEVICE_AM, FT_DEVICE_100AX, FT_DEVICE_UNKNOWN, FT_DEVICE_2232, FT_DEVICE_232R,
			FT_DEVICE_2232H, FT_DEVICE_4232H, FT_DEVICE_232H, FT_DEVICE_X_SERIES
		}

		public class FT_BIT_MODES {
			public const byte FT_BIT_MODE_RESET = 0x00, FT_BIT_MODE_ASYNC_BITBANG = 0x01, FT_BIT_MODE_CBUS_BITBANG = 0x20;
		}

		public class FT_FLOW_CONTROL {
			public const ushort FT_FLOW_NONE = 0x0000, FT_FLOW_RTS_CTS = 0x0100;
		}

		public class FT_DATA_BITS {
			public const byte FT_BITS_8 = 8;
		}

		public class FT_STOP_BITS {
			public const byte FT_STOP_BITS_1 = 0;
		}

		public class FT_PARITY {
			public const byte FT_PARITY_NONE = 0;
		}

		public class FT_DEVICE_INFO_NODE {
			public uint Flags, ID, LocId;
			public FT_DEVICE Type;
			public string SerialNumber, Description;
			public IntPtr ftHandle;
		}

		public class FT_EXCEPTION : Exception {
			public FT_EXCEPTION(string message) : base(message) { }
		}

		/// <summary>
		/// The attached devices: entries "serial,type,description,comport" of FTDI_DEVICES, separated
		/// by ';'.
		/// </summary>
		public static List<SimulatedDevice> Devices = new List<SimulatedDevice>();

		static FTDI() {
			string spec = Environment.GetEnvironmentVariable("FTDI_DEVICES") ?? "";
			foreach (string entry in spec.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] f = entry.Split(',');
				Devices.Add(new SimulatedDevice(f[0], (FT_DEVICE)Enum.Parse(typeof(FT_DEVICE), f[1]), f[2], f[3]));
			}
		}

		SimulatedDevice _device;

		public bool IsOpen { get { return _device != null; } }

		public FT_STATUS GetNumberOfDevices(ref uint devcount) {
			devcount = (uint)Devices.Count;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist) {
			if (devicelist.Length < Devices.Count) throw new FT_EXCEPTION("The supplied array is too short for the device list.");
			for (int i = 0; i < Devices.Count; i++) {
				SimulatedDevice d = Devices[i];
				devicelist[i] = new FT_DEVICE_INFO_NODE { Flags = d.IsOpen ? 1u : 0u, LocId = (uint)i + 1, Type = d.Type, SerialNumber = d.SerialNumber, Description = d.Description };
			}
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS OpenBySerialNumber(string serialnumber) {
			return Open(Devices.Find(d => d.SerialNumber == serialnumber));
		}

		public FT_STATUS OpenByDescription(string description) {
			return Open(Devices.Find(d => d.Description == description));
		}

		FT_STATUS Open(SimulatedDevice device) {
			if (device == null) return FT_STATUS.FT_DEVICE_NOT_FOUND;
			_device = device;
			device.IsOpen = true;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Runs the action on the open device, or answers FT_DEVICE_NOT_OPENED.
		/// </summary>
		FT_STATUS OnDevice(Action<SimulatedDevice> action) {
			SimulatedDevice d = _device;
			if (d == null) return FT_STATUS.FT_DEVICE_NOT_OPENED;
			lock (d) {
				action(d);
			}
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS Close() {
			return OnDevice(d => { d.IsOpen = false; _device = null; });
		}

		public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType) {
			FT_DEVICE type = DeviceType;
			FT_STATUS status = OnDevice(d => type = d.Type);
			DeviceType = type;
			return status;
		}

		public FT_STATUS GetCOMPort(out string ComPortName) {
			string port = null;
			FT_STATUS status = OnDevice(d => port = d.ComPort);
			ComPortName = port;
			return status;
		}

		public FT_STATUS SetLatency(byte Latency) { return OnDevice(d => d.Latency = Latency); }
		public FT_STATUS SetBaudRate(uint BaudRate) { return OnDevice(d => d.BaudRate = BaudRate); }
		public FT_STATUS SetRTS(bool Enable) { return OnDevice(d => d.Rts = Enable); }
		public FT_STATUS SetDTR(bool Enable) { return OnDevice(d => d.Dtr = Enable); }
		public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) { return OnDevice(d => d.FlowControl = FlowControl); }
		public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) { return OnDevice(d => { d.ReadTimeout = ReadTimeout; d.WriteTimeout = WriteTimeout; }); }
		public FT_STATUS SetDeadmanTimeout(uint DeadmanTimeout) { return OnDevice(d => d.DeadmanTimeout = DeadmanTimeout); }

		public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) {
			return OnDevice(d => { d.DataBits = DataBits; d.StopBits = StopBits; d.Parity = Parity; });
		}

		/// <summary>
		/// Async bit-bang: the mask gives the pin directions. CBUS bit-bang: the high nibble gives the
		/// directions and the low nibble the levels. Reset: back to UART.
		/// </summary>
		public FT_STATUS SetBitMode(byte Mask, byte BitMode) {
			return OnDevice(d => {
				d.BitMode = BitMode;
				if (BitMode == FT_BIT_MODES.FT_BIT_MODE_ASYNC_BITBANG) {
					d.Directions = Mask;
				} else if (BitMode == FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG) {
					d.Directions = (byte)(Mask >> 4);
					d.Outputs = (byte)(Mask & 0x0F);
				}
			});
		}

		/// <summary>
		/// Output pins read at their driven level, input pins at the level set on the device.
		/// </summary>
		public FT_STATUS GetPinStates(ref byte BitMode) {
			byte states = BitMode;
			FT_STATUS status = OnDevice(d => {
				int pins = (d.Outputs & d.Directions) | (d.InputLevels & ~d.Directions);
				states = (byte)(d.BitMode == FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG ? pins & 0x0F : pins);
			});
			BitMode = states;
			return status;
		}

		/// <summary>
		/// In async bit-bang mode each byte sets the output levels; otherwise TX is looped back to RX,
		/// unless CTS holds it back.
		/// </summary>
		public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten) {
			uint written = 0;
			FT_STATUS status = OnDevice(d => {
				if (d.BitMode == FT_BIT_MODES.FT_BIT_MODE_ASYNC_BITBANG) {
					if (numBytesToWrite > 0) d.Outputs = dataBuffer[numBytesToWrite - 1];
				} else if (d.FlowControl == FT_FLOW_CONTROL.FT_FLOW_RTS_CTS && !d.Cts) {
					return;
				} else {
					for (int i = 0; i < numBytesToWrite; i++) d.Received.Add(dataBuffer[i]);
				}
				written = (uint)numBytesToWrite;
			});
			numBytesWritten = written;
			return status;
		}

		/// <summary>
		/// Waits up to the read timeout (0: no wait) for the count asked, and returns what is there.
		/// </summary>
		public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead) {
			uint read = 0;
			FT_STATUS status = OnDevice(d => {
				Stopwatch sw = Stopwatch.StartNew();
				while (d.Received.Count < numBytesToRead && sw.ElapsedMilliseconds < d.ReadTimeout) {
					Monitor.Wait(d, 10);
				}
				read = Math.Min(numBytesToRead, (uint)d.Received.Count);
				d.Received.CopyTo(0, dataBuffer, 0, (int)read);
				d.Received.RemoveRange(0, (int)read);
			});
			numBytesRead = read;
			return status;
		}

		public FT_STATUS GetRxBytesAvailable(ref uint RxQueue) {
			uint count = 0;
			FT_STATUS status = OnDevice(d => count = (uint)d.Received.Count);
			RxQueue = count;
			return status;
		}

		public FT_STATUS GetTxBytesWaiting(ref uint TxQueue) {
			// TX is looped back at once, so nothing waits.
			TxQueue = 0;
			return OnDevice(d => { });
		}
	}
}
