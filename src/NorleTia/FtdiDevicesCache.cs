using FTD2XX_NET;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorleTia {
	/// <summary>
	/// implements a Singleton pattern cache of the list of FTDI devices
	/// </summary>
	public class FtdiDevicesCache {

		/// <summary>
		/// Created lazily by Instance; the constructor is public, so other instances with their own
		/// list can still be made.
		/// </summary>
		static FtdiDevicesCache _instance = null;
		static readonly object LockObject = new object();

		bool _cacheIsDirty = true;
		List<FtDeviceInfoNode> _cache = new List<FtDeviceInfoNode>();

		/// <summary>
		/// Initializes a new instance of the <see cref="FtdiDevicesCache"/> class.
		/// </summary>
		public FtdiDevicesCache() {
		}

		/// <summary>
		/// static singleton instance property
		/// </summary>
		public static FtdiDevicesCache Instance {
			get {
				lock (LockObject) {
					if (_instance == null) _instance = new FtdiDevicesCache();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Marks the cached device list as out of date after a USB device was added or removed.
		/// </summary>
		public void UsbDeviceAddedOrRemoved() {
			_cacheIsDirty = true;
		}

		/// <summary>
		/// Gets the list of FTDI devices
		/// </summary>
		public IEnumerable<FtDeviceInfoNode> GetFtdiDevices() {
			lock (_cache) {
				if (_cacheIsDirty) {
					// The list is rebuilt from a fresh device enumeration whenever the dirty flag
					// is set, and is replaced rather than changed in place.
					_cache = new List<FtDeviceInfoNode>(NorleTia.GetDeviceList());
					_cacheIsDirty = false;
				}
			}
			// Returns a copy, so callers cannot change the cached list.
			return _cache.ToArray();
		}

		/// <summary>
		/// Gets the ftdi devices where the description matches the specified pattern.
		/// </summary>
		/// <param name="pattern">The pattern.</param>
		public IEnumerable<FtDeviceInfoNode> GetFtdiDevicesWhereDescriptionMatches(Regex pattern) {
			var result = new List<FtDeviceInfoNode>();
			foreach (var ftdiDevice in GetFtdiDevices()) {
				// Keeps the cached order; only devices whose description matches are added.
				if (pattern.IsMatch(ftdiDevice.Description)) result.Add(ftdiDevice);
			}
			return result;
		}

		/// <summary>
		/// Gets the ftdi devices where the serialnumber matches any one of the specified patterns.
		/// </summary>
		/// <param name="patterns"></param>
		public IEnumerable<FtDeviceInfoNode> GetFtdiDevicesWhereSerialNumberMatches(params Regex[] patterns) {
			var result = new List<FtDeviceInfoNode>();
			foreach (var ftdiDevice in GetFtdiDevices()) {
				foreach (var pattern in patterns) {
					// A device is added once even if several patterns match; with no patterns the
					// result is empty.
					if (pattern.IsMatch(ftdiDevice.SerialNumber)) {
						result.Add(ftdiDevice);
						break;
					}
				}
			}
			return result;
		}

	}
}
