using System;
using FTD2XX_NET;


namespace NorleTia {
	/// <summary>
	/// Holds that FTDI device information from the FTDI driver apis, copied to app space
	/// rather than keeping the driver device like it does.
	/// </summary>
	public class FtDeviceInfoNode {
		public string Description { get; set; }
		public uint Flags { get; set; }
		public IntPtr FtHandle { get; set; }
		public uint ID { get; set; }
		public uint LocId { get; set; }
		public string SerialNumber { get; set; }
		public FtDevice Type { get; set; }

		/// <summary>
		/// Copies each field of the driver node into a plain object, so cached entries keep no
		/// driver structure; the handle is copied as a raw pointer.
		/// </summary>
		public FtDeviceInfoNode(FTDI.FT_DEVICE_INFO_NODE ftInfoNode) {
			Description = ftInfoNode.Description;
			Flags = ftInfoNode.Flags;
			FtHandle = ftInfoNode.ftHandle;
			ID = ftInfoNode.ID;
			LocId = ftInfoNode.LocId;
			SerialNumber = ftInfoNode.SerialNumber;
			Type = (FtDevice)ftInfoNode.Type;
		}
	}
}
