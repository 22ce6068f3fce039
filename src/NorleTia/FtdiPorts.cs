using System;
using System.Linq;
using Cyreza.CyrezaLib.IO;

namespace NorleTia {
	/// <summary>
	/// A base implementation for FTDI MPSSE ports
	/// </summary>
	public abstract class FtdiPort : IOPort {

		/// <summary>
		/// Gets the Ftdi object this port was created from.
		/// </summary>
		public NorleTia Ftdi { get; private set; }

		internal FtdiPort(NorleTia ftdi)
			: base() {

			if (ftdi == null) throw new ArgumentNullException("ftdi");
			Ftdi = ftdi;
			// Port 0 output state starts as 0xFF, all bits high; CBUS Open sends this value to the
			// pins.
			_outputs[0] = 0xFF;
		}

		/// <summary>
		/// Closes the port
		/// </summary>
		public override void Close() { // on closing we need to reset the bit mode to avoid bleeding the state to other port uids.
			base.Close();
			Ftdi.ResetBitMode();
		}

		/// <summary>
		/// Gets the current state of the this ports inputs.
		/// </summary>
		/// <param name="portIndex">the physical port index to get inputs for. All FTDI ports have one 8-bit wide port, so this isn't used here, but needs to for multi-port devices</param>
		/// <returns>a value indicting the 8-states on the FTDI pins configured as inputs.</returns>
		protected override ulong _GetInputs(int portIndex) {
			return Ftdi.ReadInputs();
		}
	}

	/// <summary>
	/// IOPort derived port implementation for the 8-bit GPIO Port A available on 
	/// FT232H and MPSSE on FT2232HL devices powered by FTD2XX_NET.
	/// </summary>
	public class FtdiGPIOPort : FtdiPort {

		public IOPin D0 { get; private set; }
		public IOPin D1 { get; private set; }
		public IOPin D2 { get; private set; }
		public IOPin D3 { get; private set; }
		public IOPin D4 { get; private set; }
		public IOPin D5 { get; private set; }
		public IOPin D6 { get; private set; }
		public IOPin D7 { get; private set; }

		internal FtdiGPIOPort(NorleTia ftdi)
			: base(ftdi) {
			D0 = new IOPin(this, 0, 0);
			D1 = new IOPin(this, 0, 1);
			D2 = new IOPin(this, 0, 2);
			D3 = new IOPin(this, 0, 3);
			D4 = new IOPin(this, 0, 4);
			D5 = new IOPin(this, 0, 5);
			D6 = new IOPin(this, 0, 6);
			D7 = new IOPin(this, 0, 7);
		}

		/// <summary>
		/// Opens this instance.
		/// </summary>
		public override void Open() {
			// Done before base.Open, so the pins are already all inputs when the base open runs.
			Ftdi.SetGPIOPinDirections(0x00); // Set all the pins as inputs to start
			base.Open();
		}

		protected override void _SetPinDirections(int portIndex, ulong outputsMask) {
			// Only the low 8 bits of the mask reach the driver; higher bits are dropped.
			Ftdi.SetGPIOPinDirections((byte)outputsMask);
		}

		protected override void _SetOutputs(int portIndex, ulong pinStates) {
			Ftdi.SetGPIOOutputs((byte)pinStates);
		}
	}

	/// <summary>
	/// IOPort derived port implementation for the 4-bit CBUS Port. The CBUS port is always
	/// the first available 4-bits on MPSSE capable FTDI devices.
	/// </summary>
	public class FtdiCBUSPort : FtdiPort {

		public IOPin C0 { get; private set; }
		public IOPin C1 { get; private set; }
		public IOPin C2 { get; private set; }
		public IOPin C3 { get; private set; }

		internal FtdiCBUSPort(NorleTia ftdi)
			: base(ftdi) {
			C0 = new IOPin(this, 0, 0);
			C1 = new IOPin(this, 0, 1);
			C2 = new IOPin(this, 0, 2);
			C3 = new IOPin(this, 0, 3);
		}

		/// <summary>
		/// Opens this instance.
		/// </summary>
		public override void Open() {
			// Directions and levels go to the driver in one call; IsOpen is set here without
			// calling base.Open.
			Ftdi.SetCBUSPins((byte)_directions[0], (byte)_outputs[0]);
			IsOpen = true;
		}

		protected override void _SetPinDirections(int portIndex, ulong outputsMask) {
			// The driver call takes both halves, so current outputs are resent. Example: mask 0x03
			// with outputs 0xFF sends directions 0x03, levels 0xFF.
			Ftdi.SetCBUSPins((byte)outputsMask, (byte)_outputs[0]);
		}

		protected override void _SetOutputs(int portIndex, ulong pinStates) {
			// Resends the stored directions with the new levels for the same reason.
			Ftdi.SetCBUSPins((byte)_directions[0], (byte)pinStates);
		}
	}
}
