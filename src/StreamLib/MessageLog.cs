/*
 * Records one message seen by BufferedLoggingStream: its direction (TX for bytes written, RX for
 * bytes read from the base stream), the raw bytes, and an ASCII text view decoded again on every
 * access.
 */
namespace StreamLib
{
    using System.Text;

    /// <summary>
    /// A message captured by the Buffered Logging Stream
    /// </summary>
    public class MessageLog
    {
        #region Public Enums

        public enum MessageDirection
        {
            TX,
            RX
        }

        #endregion Public Enums

        #region Public Constructors

        public MessageLog(MessageDirection direction, byte[] message)
        {
            this.Direction = direction;
            this.Message = message;
        }

        #endregion Public Constructors

        #region Public Properties

        public MessageDirection Direction { get; private set; }

        public byte[] Message { get; private set; }

        public string MessageString
        {
            get
            {
                // Under ASCII decoding, bytes above 127 become '?'.
                return Encoding.ASCII.GetString(this.Message);
            }
        }

        #endregion Public Properties
    }

}
