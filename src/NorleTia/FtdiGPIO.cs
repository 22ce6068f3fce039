using Cyreza.CyrezaLib.IO;


namespace NorleTia {
	/// <summary>
	/// implements a USB GPIO experiment object for control of FTDI FT2232, FT232, 
	/// FT2232H, and possibly FT4232H USB devices.
	/// </summary>
	public abstract class FtdiGpio {

		/// <summary>
		/// Gets the Ftdi interface object.
		/// </summary>
		public NorleTia Ftdi { get; protected set; }

		/// <summary>
		/// Gets the ftdi serial number the experiment controller is connected to.
		/// </summary>
		public string FtdiSerialNumber { get; set; }

		/// <summary>
		/// Gets a value indicating whether the FTDI device is open
		/// </summary>
		public bool IsOpen {
			// Reports the state of the interface object; this class keeps no flag of its own.
			get { return Ftdi.IsOpen; }
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="FtdiGpio"/> class.
		/// </summary>
		public FtdiGpio() {
			// Each instance creates its own interface object at 115200 baud; nothing is opened
			// until Open.
			Ftdi = new NorleTia(115200);
		}

		/// <summary>
		/// Opens this instance.
		/// </summary>
		public void Open(string ftdiSerialNumber) {
			FtdiSerialNumber = ftdiSerialNumber;
			Open();
		}

		/// <summary>
		/// Opens this instance.
		/// </summary>
		public virtual void Open() {
			// The stored serial number is used, so the one-argument overload sets it first; GPIO
			// mode is set only after the open call.
			Ftdi.OpenBySerialNumber(FtdiSerialNumber);
			Ftdi.Mode = FtdiMode.GPIO; // set GPIO mode
		}

		/// <summary>
		/// Closes this instance and if closing the last open units, the underlying FTDI driver as well.
		/// </summary>
		public void Close() {
			Ftdi.Close(true);
		}
	}
}
