using FTD2XX_NET;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace NorleTia {
	/// <summary>
	/// Class that wraps FTDI API opened device serial data interface.
	/// </summary>
	public class FtdiStream : Stream {

		protected NorleTia _norleTia;
		/// <summary>
		/// The lock is passed in rather than created, so it can be shared with the owner and driver
		/// calls on one device are serialised.
		/// </summary>
		protected object _ftdiLock;
		int _readTimeout;
		int _writeTimeout;
		int _baudrate;
		bool _rtsEnable;
		bool _dtrEnable;
		Handshake _Handshake;

		/// <summary>
		/// Gets or sets a value indicating whether backwards compatible blocking read should be performed. If set to true, BackwardsCompatibleBlockingReadEnabled changes the read method to do blocking reads on (count) number of characters. 
		/// Default is true, so new code needs to explicitly set BackwardsCompatibleBlockingReadEnabled to false to get regular read like most stream implementations.
		/// </summary>
		public bool BackwardsCompatibleBlockingReadEnabled { get; set; } = true;

			/// <summary>
			/// Gets or sets the baudrate.
			/// </summary>
			public int Baudrate {
			get { return _baudrate; }
			set {
				try {
					lock (_ftdiLock) {
						// While the device is closed the value is only stored, with no driver
						// call.
						if (Ftdi.IsOpen && Ftdi.SetBaudRate((uint)value) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException("Baud rate could not be set.");
						}
						_baudrate = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					// Driver exceptions become IOException, so callers catch one exception type as
					// with other streams.
					throw new IOException(e.Message, e);
				}
			}
		}

			/// <summary>
			/// Gets or sets a value indicating whether RTS is enabled.
			/// </summary>
			public bool RtsEnable {
			get { return _rtsEnable; }
			set {
				try {
					lock (_ftdiLock) {
						// Unlike Baudrate and Handshake, RTS is sent to the driver even when not
						// open; on a failing status the stored value is left unchanged.
						if (Ftdi.SetRTS(value) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException("RTS Enable could not be set.");
						}
						_rtsEnable = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					throw new IOException(e.Message, e);
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether DTR is enabled.
		/// </summary>
		public bool DtrEnable {
			get { return _dtrEnable; }
			set {
				try {
					lock (_ftdiLock) {
						if (Ftdi.SetDTR(value) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException("DTR Enable could not be set.");
						}
						_dtrEnable = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					throw new IOException(e.Message, e);
				}
			}
		}

		/// <summary>
		/// Gets or sets the handshake.
		/// </summary>
		public Handshake Handshake {
			get { return _Handshake; }
			set {
				try {
					lock (_ftdiLock) {
						if (Ftdi.IsOpen) {
							FTD2XX_NET.FTDI.FT_STATUS status;
							// Any handshake other than None, XOnXOff included, selects RTS/CTS;
							// the XON/XOFF characters are passed as 0.
							if (value == Handshake.None) status = Ftdi.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x00, 0x00); // sets no handshaking 
							else status = Ftdi.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x00, 0x00); // sets RTS/CTS hardware flow control only
							if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
								throw new IOException("Handshake could not be set.");
							}
						}
						// Stored only after the driver accepted it, or without a driver call while
						// closed.
						_Handshake = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					throw new IOException(e.Message, e);
				}
			}
		}

		/// <summary>
		/// Gets or sets the read timeout.
		/// </summary>
		public override int ReadTimeout {
			get { return _readTimeout; }
			set {
				try {
					lock (_ftdiLock) {
						// The driver sets both timeouts in one call, so the current write timeout
						// is resent; a negative value such as -1 becomes 4294967295 after the
						// cast. While the device is closed the value is only stored; opening it
						// sends both.
						if (Ftdi.IsOpen && Ftdi.SetTimeouts((uint)value, (uint)_writeTimeout) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException("Read timeout could not be set.");
						}
						_readTimeout = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					throw new IOException(e.Message, e);
				}

			}
		}

		/// <summary>
		/// Gets or sets the write timeout.
		/// </summary>
		public override int WriteTimeout {
			get { return _writeTimeout; }
			set {
				try {
					lock (_ftdiLock) {
						// Resends the current read timeout with the new write timeout, for the
						// same reason.
						if (Ftdi.IsOpen && Ftdi.SetTimeouts((uint)_readTimeout, (uint)value) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException("Write timeout could not be set.");
						}
						_writeTimeout = value;
					}
				}
				catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
					throw new IOException(e.Message, e);
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can read.
		/// </summary>
		public override bool CanRead {
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance can seek.
		/// </summary>
		public override bool CanSeek {
			get { return false; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance can write.
		/// </summary>
		public override bool CanWrite {
			get { return true; }
		}

		/// <summary>
		/// Gets or sets the position.
		/// </summary>
		public override long Position {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets the length of the stream.
		/// </summary>
		public override long Length {
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance can timeout.
		/// </summary>
		public override bool CanTimeout {
			get { return true; }
		}

		/// <summary>
		/// Gets the ftdi driver.
		/// </summary>
		protected FTD2XX_NET.FTDI Ftdi {
			// Read from the owner on every access, so it always follows the driver object the
			// owner currently holds.
			get { return _norleTia.FTDI; }
		}

		internal FtdiStream(NorleTia ftdi, object ftdiLock)
			: base() {

			_norleTia = ftdi;
			_ftdiLock = ftdiLock;

			// Goes through the property, so both timeouts are sent to the driver as 0 here.
			ReadTimeout = 0;
			// Deadman timeout of 10000 ms.
			Ftdi.SetDeadmanTimeout(10000);
		}

		/// <summary>
		/// Writes to the ftdi device.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="count">The count.</param>
		/// <exception cref="System.UnauthorizedAccessException">Ftdi device is not open</exception>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		public override void Write(byte[] buffer, int offset, int count) {
			if (!Ftdi.IsOpen) throw new UnauthorizedAccessException("Ftdi device is not open");

			uint numBytes = 0;
			Ftdi.GetTxBytesWaiting(ref numBytes);
			if (buffer == null) throw new ArgumentNullException("buffer");
			// An empty buffer is rejected even when count is 0.
			if (buffer.Length == 0) throw new ArgumentOutOfRangeException("buffer", "buffer cannot be empty.");
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset must not be negative");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "count must not be negative");
			if (offset + count > buffer.Length) throw new ArgumentException("offset or count exceed buffer size.");

			try {
				// The driver write takes data from index 0, so the requested slice is copied out
				// first.
				byte[] data = new byte[count];
				Array.Copy(buffer, offset, data, 0, count);
				uint numBytesWritten = 0; // actual number of bytes written (+-1 bits)
				FTD2XX_NET.FTDI.FT_STATUS status;
				int attempts = 0;
				lock (_ftdiLock) {
					do {
						// Up to 10 attempts 100 ms apart, repeated only on FT_IO_ERROR. The lock
						// is held during the sleeps, so others wait up to 9 x 100 = 900 ms.
						if (attempts != 0) Thread.Sleep(100);
						++attempts;
						status = Ftdi.Write(data, count, ref numBytesWritten);
					} while ((status == FTD2XX_NET.FTDI.FT_STATUS.FT_IO_ERROR) &&
					attempts < 10);
				}
				// After 10 I/O errors the last status is reported with an attempt count of 10.
				if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
					throw new IOException(string.Format("FTDI Write error:{0}, status received after {1} attempts.", status, attempts));
				}
				// The write timeout can end a write with fewer bytes sent.
				if (numBytesWritten != count) {
					throw new IOException(string.Format("FTDI Write: {0} of {1} bytes written.", numBytesWritten, count));
				}
			}
			catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
				throw new IOException(e.Message, e);
			}
		}

		/// <summary>
		/// Reads from the ftdi device.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="count">The count.</param>
		/// <returns></returns>
		/// <exception cref="System.UnauthorizedAccessException">Ftdi device is not open</exception>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="System.IO.IOException"></exception>
		public override int Read(byte[] buffer, int offset, int count) {
			if (!Ftdi.IsOpen) throw new UnauthorizedAccessException("Ftdi device is not open");

			if (buffer == null) throw new ArgumentNullException("buffer");
			if (buffer.Length == 0) throw new ArgumentOutOfRangeException("buffer", "buffer cannot be empty.");
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset must not be negative");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "count must not be negative");
			if (offset + count > buffer.Length) throw new ArgumentException("offset or count exceed buffer size.");

			var data = new byte[count];
			uint numBytesRead = 0;
			try {
				FTD2XX_NET.FTDI.FT_STATUS status;

				lock (_ftdiLock) {
					// Blocking read if BackwardsCompatibleBlockingReadEnabled == true
					// Is important for backwards compatibility
					if (!BackwardsCompatibleBlockingReadEnabled) {
						// Non-blocking path: reads only what is already queued, up to count.
						// Example: count 64, 10 available, reads and returns 10.
						uint available = 0;
						status = Ftdi.GetRxBytesAvailable(ref available);
						if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
							throw new IOException(string.Format("FTDI error during get available bytes:{0} status received.", status));
						}
						if (available >= count) {
							// we have enough
							status = Ftdi.Read(data, (uint)count, ref numBytesRead);
						}
						else {
							if (available > 0) {
								// Reading only the available bytes keeps the call from waiting for
								// more.
								status = Ftdi.Read(data, available, ref numBytesRead);
							}
							else numBytesRead = 0;
						}
					}
					else {
						// Blocking path asks for the full count; numBytesRead can be lower if the
						// read timeout expires.
						status = Ftdi.Read(data, (uint)count, ref numBytesRead);
					}
				}

				// When nothing was available, status still holds FT_OK from the availability
				// query, so 0 is returned.
				if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) {
					throw new IOException(string.Format("FTDI error during read:{0} status received.", status));
				}

				// Only the bytes actually read are copied; the rest of buffer is left as it was.
				Array.Copy(data, 0, buffer, offset, numBytesRead);

				return (int)numBytesRead;
			}
			catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
				throw new IOException(e.Message, e);
			}
		}

		/// <summary>
		/// Sets the length.
		/// </summary>
		/// <param name="value">The value.</param>
		public override void SetLength(long value) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Seeks in the specified offset.
		/// </summary>
		/// <param name="offset">The offset.</param>
		/// <param name="origin">The origin.</param>
		public override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Flushes this instance.
		/// </summary>
		/// <exception cref="System.UnauthorizedAccessException">Ftdi device is not open</exception>
		/// <exception cref="System.IO.IOException"></exception>
		public override void Flush() {
			try {
				if (!Ftdi.IsOpen) throw new UnauthorizedAccessException("Ftdi device is not open");
				lock (_ftdiLock) {
					// Waits until the device has sent its transmit queue; received bytes stay
					// queued for Read.
					uint txQueue = 0;
					while (Ftdi.GetTxBytesWaiting(ref txQueue) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK && txQueue > 0) {
						Thread.Sleep(1);
					}
				}
			}
			catch (FTD2XX_NET.FTDI.FT_EXCEPTION e) {
				throw new IOException(e.Message, e);
			}
		}

		#region IDisposable

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing">
		///   <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
		/// </param>
		protected override void Dispose(bool disposing) {
			// Closes the owning interface object with true, as FtdiGpio.Close does, for both
			// values of disposing.
			_norleTia.Close(true);
		}
		#endregion
	}
}
