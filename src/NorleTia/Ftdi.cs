/*
 * Declares three enums: result statuses, device families and an operating mode. The first two
 * number their members from 0 in declared order, so inserting a member shifts every later value.
 */
namespace NorleTia
{
    public enum FtStatus
    {
        OK,
        InvalidHandle,
        DeviceNotFound,
        DeviceNotOpened,
        IoError,
        InsufficientResources,
        InvalidParameter,
        InvalidBaudRate,
        DeviceNotOpenedForErase,
        DeviceNotOpenedForWrite,
        FailedToWriteDevice,
        EepromReadFailed,
        EepromWriteFailed,
        EepromEraseFailed,
        EepromNotPresent,
        EepromNotProgrammed,
        InvalidArgs,
        OtherError
    };

    public enum FtDevice
    {
        FT2xxB,
        FT8U2xxAM,
        FT8U100AX,
        Unknown,
        FT2232,
        FT232R,
        FT2232H,
        FT4232H,
        FT232H,
        FT232X,
    };

    public enum FtdiMode
    {
        /// <summary>
        /// Explicit values pin each mode's number regardless of member order.
        /// </summary>
        UART = 0,
        GPIO = 1,
        UART_CBUS = 2,
    }
}
