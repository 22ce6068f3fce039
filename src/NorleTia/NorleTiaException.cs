/*
 * Defines an exception that can carry an FtStatus alongside the usual message and inner exception,
 * so catchers can inspect the status behind a failure.
 */
using System;

namespace NorleTia
{
    [Serializable]
    public class NorleTiaException : Exception
    {
        /// <summary>
        /// Set only at construction; constructors without a status leave it at the enum's default
        /// value.
        /// </summary>
        public FtStatus FtStatus { get; private set; }

        public NorleTiaException()
        {
        }

        public NorleTiaException(string message)
            : base(message)
        {
        }

        public NorleTiaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// No message is passed, so Message falls back to the base Exception default.
        /// </summary>
        public NorleTiaException(FtStatus ftStatus)
        {
            FtStatus = ftStatus;
        }

        public NorleTiaException(FtStatus ftStatus, string message)
            : base(message)
        {
            FtStatus = ftStatus;
        }

        /// <summary>
        /// Takes the driver's status, whose members are numbered as those of FtStatus.
        /// </summary>
        public NorleTiaException(FTD2XX_NET.FTDI.FT_STATUS ftStatus, string message)
            : this((FtStatus)ftStatus, message)
        {
        }
    }
}
