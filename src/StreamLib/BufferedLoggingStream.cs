namespace StreamLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Provides buffering and logging services to another stream.
    /// </summary>
    public class BufferedLoggingStream : Stream
    {
        #region Private Fields

        /// <summary>
        /// Flag, whether the listening thread is running.
        /// </summary>
        private bool _listening;

        /// <summary>
        /// Read timeout in milliseconds.
        /// </summary>
        private int _readTimeout;

        /// <summary>
        /// Store of recieved bytes not yet sent on to the consumer.
        /// </summary>
        private byte[] recieveBuffer = new byte[8192];

        /// <summary>
        /// Store of recieved bytes import directly from the base stream.
        /// </summary>
        private byte[] swapBuffer = new byte[8192];

        /// <summary>
        /// Number of bytes in the recieved buffer.
        /// </summary>
        private int recieveBufferPosition = 0;

        /// <summary>
        /// A lock object used when manipulating the recieved buffer.
        /// </summary>
        private object bufferLock = new object();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BufferedLoggingStream"/> class.
        /// </summary>
        /// <param name="baseStream">The base stream.</param>
        public BufferedLoggingStream(Stream baseStream)
        {
            if (baseStream == null) { throw new ArgumentNullException("baseStream"); }

            this.BaseStream = baseStream;

            this.RecieveLog = new List<MessageLog>();
            this.TransmitLog = new List<MessageLog>();

            // The base read is capped at 100 ms so a read with no data returns to the listening
            // loop, which then rechecks _listening. A stream that cannot time out can block there
            // until data or an error arrives.
            if (baseStream.CanTimeout)
            {
                this.BaseStream.ReadTimeout = 100;
            }

            // This bounds only the wait in Read; setting ReadTimeout later leaves the base
            // stream's timeout at 100 ms.
            this._readTimeout = 100;

            this.Latency = 10;
            this._listening = true;
            // Listening starts at once on a pool thread, so data can be buffered and logged before
            // the first Read.
            ThreadPool.QueueUserWorkItem(delegate { this.Listen(); });
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the base stream.
        /// </summary>
        /// <value>The base stream.</value>
        public Stream BaseStream { get; private set; }

        /// <summary>
        /// Gets or sets the latency in milliseconds.
        /// </summary>
        /// <value>The latency.</value>
        public int Latency { get; set; }

        /// <summary>
        /// Gets a log of all recieved messages. The listening thread adds to it under a lock on
        /// the list, so lock the list while enumerating it.
        /// </summary>
        /// <value>The recieve log.</value>
        public List<MessageLog> RecieveLog { get; private set; }

        /// <summary>
        /// Gets a log of all transmitted messages.
        /// </summary>
        /// <value>The transmit log.</value>
        public List<MessageLog> TransmitLog { get; private set; }

        #endregion Public Properties

        #region Public Stream Properties

        /// <summary>
        /// Gets a value indicating whether the current stream supports reading.
        /// </summary>
        public override bool CanRead
        {
            get { return this.BaseStream.CanRead; }
        }

        /// <summary>
        /// Gets a value indicating whether the current stream supports writing.
        /// </summary>
        public override bool CanWrite
        {
            get { return this.BaseStream.CanWrite; }
        }

        /// <summary>
        /// Gets a value indicating whether the current stream supports seeking.
        /// </summary>
        public override bool CanSeek
        {
            get { return this.BaseStream.CanSeek; }
        }

        /// <summary>
        /// Gets a value indicating whether timeout properties are usable for the current stream.
        /// </summary>
        public override bool CanTimeout
        {
            get
            {
                // Always true because Read enforces its own timeout by polling the buffer,
                // whatever the base stream supports.
                return true;
            }
        }

        /// <summary>
        /// Gets the length in bytes of the stream.
        /// </summary>
        public override long Length
        {
            get { return this.BaseStream.Length; }
        }

        /// <summary>
        /// Gets or sets the position within the current stream.
        /// </summary>
        public override long Position
        {
            get
            {
                return this.BaseStream.Position;
            }
            set
            {
                this.BaseStream.Position = value;
            }
        }

        /// <summary>
        /// Gets or sets the read timeout.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                return this._readTimeout;
            }
            set
            {
                this._readTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the write timeout.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                return this.BaseStream.WriteTimeout;
            }
            set
            {
                this.BaseStream.WriteTimeout = value;
            }
        }

        #endregion Public Stream Properties

        #region Public Methods

        /// <summary>
        /// Returns up to count buffered bytes, waiting until at least one is present; throws
        /// TimeoutException if none arrive within ReadTimeout. Data reaches the caller only through
        /// the listening loop.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Wait until we have a character
            while (recieveBufferPosition == 0)
            {
                // Check timeout
                if (sw.ElapsedMilliseconds > this._readTimeout)
                {
                    throw new TimeoutException();
                }

                // A Latency of zero or less removes the sleep, so this wait spins without pause.
                if (Latency > 0)
                {
                    System.Threading.Thread.Sleep(Latency);
                }
            }

            // The empty check above runs outside the lock; the lock is taken only once bytes are
            // present.
            lock (bufferLock)
            {

                // Example: with 10 bytes buffered and count 4, 4 bytes are copied out, the other 6
                // move to the front and the position becomes 6.
                int read = this.recieveBufferPosition;
                if (read > count)
                {
                    read = count;
                }


                Array.Copy(recieveBuffer, 0, buffer, offset, read);

                int excess = recieveBufferPosition - read;
               
                // With count 0 nothing is copied or moved and 0 is returned.
                if(read > 0)
                {
                    Array.Copy(recieveBuffer, read, recieveBuffer, 0, excess);
                    recieveBufferPosition = excess;
                }
                return read;
            }
        }

        /// <summary>
        /// Writes the specified buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The bytes are copied so later changes to the caller's array do not alter the log.
            byte[] message = new byte[count];
            Array.Copy(buffer, offset, message, 0, count);
            // The entry is added before the base write, so it stays logged even if that write
            // throws.
            MessageLog messageLog = new MessageLog(MessageLog.MessageDirection.TX, message);
            this.TransmitLog.Add(messageLog);

            this.BaseStream.Write(buffer, offset, count);
        }

        public void BeginListen()
        {
            if (!_listening)
            {
                _listening = true;
                ThreadPool.QueueUserWorkItem(delegate { this.Listen(); });
            }
        }

        /// <summary>
        /// Background loop that moves everything the base stream returns into the receive buffer
        /// and the receive log until _listening is cleared.
        /// </summary>
        private void Listen()
        {
            while (this._listening)
            {
                if (Latency > 0)
                {
                    System.Threading.Thread.Sleep(Latency);
                }

                int bytesRead = 0;
                try
                {
                    bytesRead = this.BaseStream.Read(swapBuffer, 0, swapBuffer.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means no data this cycle; the loop carries on.
                    bytesRead = 0;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ObjectDisposedException)
                {
                    // An IO error, or a closed base stream refusing the read, ends the loop; Close
                    // ends it by clearing the flag.
                    bytesRead = 0;
                    _listening = false;
                }

                // The receive log is locked before the buffer, so a consumer enumerating the log
                // under its lock is not changed under it and cannot deadlock a Read.
                lock (this.RecieveLog)
                lock (bufferLock)
                {
                    // If we read some bytes, buffer them
                    if (bytesRead > 0)
                    {
                        // Check we have space in the buffer
                        int excess = recieveBufferPosition + bytesRead - recieveBuffer.Length;
                        // Only the newest 8192 bytes are kept. Example: 8000 buffered plus 500
                        // read gives excess 308; bytes 308 to 7999 move to the front, the position
                        // drops to 7692, and the append brings it to 8192.
                        if (excess > 0)
                        {
                            // Move buffered message down and discard the oldest bytes
                            int kept = recieveBufferPosition - excess;
                            // When the new read alone fills the buffer, no older bytes survive and
                            // the position goes to 0.
                            if(kept > 0)
                            {
                                Array.Copy(recieveBuffer,excess, recieveBuffer, 0, kept);                            
                            }
                            recieveBufferPosition -= excess;
                        }

                        // Move the bytes
                        Array.Copy(swapBuffer, 0, recieveBuffer, recieveBufferPosition, bytesRead);
                        recieveBufferPosition += bytesRead;

                        // Log the message
                        byte[] message = new byte[bytesRead];
                        Array.Copy(swapBuffer, message, bytesRead);
                        MessageLog messageLog = new MessageLog(MessageLog.MessageDirection.RX, message);
                        // One entry per base read, so entry boundaries follow how the base stream
                        // returned bytes, not the device's messages.
                        this.RecieveLog.Add(messageLog);
                    }
                }
            }
        }

        #region Public Stream Methods

        /// <summary>
        /// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
        /// </summary>
        public override void Flush()
        {
            this.BaseStream.Flush();
            // After flushing the base stream, unread received bytes are discarded.
            lock (bufferLock)
            {
                this.recieveBufferPosition = 0;
            }
            
        }

        #endregion Public Stream Methods

        /// <summary>
        /// Sets the length of the current stream.
        /// </summary>
        /// <param name="value">The length.</param>
        public override void SetLength(long value)
        {
            this.BaseStream.SetLength(value);
        }

        /// <summary>
        /// Sets the position within the current stream.
        /// </summary>
        /// <param name="offset">A byte offset relative to the origin parameter.</param>
        /// <param name="origin">A value of type System.IO.SeekOrigin indicating the reference point used to obtain the new position.</param>
        /// <returns>The new position within the current stream.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.BaseStream.Seek(offset, origin);
        }

        /// <summary>
        /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
        /// </summary>
        public override void Close()
        {
            // The listening loop stops once its current read returns, or on its next read of the
            // closed base stream.
            this._listening = false;
            this.BaseStream.Close();
        }

        #endregion Public Stream Methods
    }
}
