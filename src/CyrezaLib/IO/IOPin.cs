namespace Cyreza.CyrezaLib.IO {
	/// <summary>
	/// One pin of an <see cref="IOPort"/>: one bit of one of its physical ports.
	/// </summary>
	public class IOPin {

		IOPort _port;
		int _portIndex;
		ulong _mask;

		/// <summary>
		/// Initializes a new instance of the <see cref="IOPin"/> class for bit <paramref name="bit"/>
		/// of physical port <paramref name="portIndex"/>.
		/// </summary>
		public IOPin(IOPort port, int portIndex, int bit) {
			_port = port;
			_portIndex = portIndex;
			_mask = 1UL << bit;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the pin is an output.
		/// </summary>
		public bool IsOutput {
			get { return (_port.GetPinDirections(_portIndex) & _mask) != 0; }
			set {
				ulong directions = _port.GetPinDirections(_portIndex);
				_port.SetPinDirections(_portIndex, value ? directions | _mask : directions & ~_mask);
			}
		}

		/// <summary>
		/// Gets the level read on the pin, or sets the level it drives as an output.
		/// </summary>
		public bool State {
			get { return (_port.GetInputs(_portIndex) & _mask) != 0; }
			set {
				ulong outputs = _port.GetOutputs(_portIndex);
				_port.SetOutputs(_portIndex, value ? outputs | _mask : outputs & ~_mask);
			}
		}
	}
}
