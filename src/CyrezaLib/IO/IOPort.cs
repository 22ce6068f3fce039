namespace Cyreza.CyrezaLib.IO {
	/// <summary>
	/// Base of an IO port made of one or more physical ports of up to 64 pins each. The pin
	/// directions and output levels are stored per physical port and sent to the hardware through
	/// the hooks while the port is open.
	/// </summary>
	public abstract class IOPort {

		/// <summary>
		/// Pin directions per physical port; a set bit makes that pin an output.
		/// </summary>
		protected ulong[] _directions = new ulong[1];

		/// <summary>
		/// Output levels per physical port.
		/// </summary>
		protected ulong[] _outputs = new ulong[1];

		/// <summary>
		/// Gets a value indicating whether the port is open.
		/// </summary>
		public bool IsOpen { get; protected set; }

		/// <summary>
		/// Opens the port: sends each physical port's stored directions, then its outputs.
		/// </summary>
		public virtual void Open() {
			for (int i = 0; i < _directions.Length; i++) {
				_SetPinDirections(i, _directions[i]);
			}
			for (int i = 0; i < _outputs.Length; i++) {
				_SetOutputs(i, _outputs[i]);
			}
			IsOpen = true;
		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		public virtual void Close() {
			IsOpen = false;
		}

		/// <summary>
		/// Sets the pin directions of a physical port; a set bit makes that pin an output.
		/// </summary>
		public void SetPinDirections(int portIndex, ulong outputsMask) {
			_directions[portIndex] = outputsMask;
			if (IsOpen) {
				_SetPinDirections(portIndex, outputsMask);
			}
		}

		/// <summary>
		/// Gets the stored pin directions of a physical port.
		/// </summary>
		public ulong GetPinDirections(int portIndex) {
			return _directions[portIndex];
		}

		/// <summary>
		/// Sets the output levels of a physical port.
		/// </summary>
		public void SetOutputs(int portIndex, ulong pinStates) {
			_outputs[portIndex] = pinStates;
			if (IsOpen) {
				_SetOutputs(portIndex, pinStates);
			}
		}

		/// <summary>
		/// Gets the stored output levels of a physical port.
		/// </summary>
		public ulong GetOutputs(int portIndex) {
			return _outputs[portIndex];
		}

		/// <summary>
		/// Gets the pin levels read from a physical port.
		/// </summary>
		public ulong GetInputs(int portIndex) {
			return _GetInputs(portIndex);
		}

		/// <summary>
		/// Sends the pin directions of a physical port to the hardware.
		/// </summary>
		protected abstract void _SetPinDirections(int portIndex, ulong outputsMask);

		/// <summary>
		/// Sends the output levels of a physical port to the hardware.
		/// </summary>
		protected abstract void _SetOutputs(int portIndex, ulong pinStates);

		/// <summary>
		/// Reads the pin levels of a physical port from the hardware.
		/// </summary>
		protected abstract ulong _GetInputs(int portIndex);
	}
}
