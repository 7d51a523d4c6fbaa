// Stand-in for the Azure IoT Hub service SDK (package Microsoft.Azure.Devices) and its hub, which
// can't be had here. It holds only the members that AzureIoTService calls. Each hub's device
// registry is kept in memory, one for each HostName, for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Microsoft.Azure.Devices
{
    /// <summary>
    /// Connection state of a device.
    /// </summary>
    public enum DeviceConnectionState
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// Whether a device may connect.
    /// </summary>
    public enum DeviceStatus
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// Primary and secondary symmetric keys of a device.
    /// </summary>
    public class SymmetricKey
    {
        private string _strPrimaryKey;
        private string _strSecondaryKey;

        public string PrimaryKey
        {
            get { return _strPrimaryKey; }
            set { _strPrimaryKey = CheckKey(value); }
        }

        public string SecondaryKey
        {
            get { return _strSecondaryKey; }
            set { _strSecondaryKey = CheckKey(value); }
        }

        /// <summary>
        /// The hub refuses a key that is not Base64 of 16 to 64 bytes.
        /// </summary>
        private static string CheckKey(string strKey)
        {
            byte[] aryKey;
            try
            {
                aryKey = Convert.FromBase64String(strKey ?? "");
            }
            catch (FormatException)
            {
                aryKey = null;
            }
            if (aryKey == null || aryKey.Length < 16 || aryKey.Length > 64)
            {
                throw new ArgumentException("The key must be Base64 of 16 to 64 bytes.");
            }
            return strKey;
        }
    }

    /// <summary>
    /// Primary and secondary X509 thumbprints of a device.
    /// </summary>
    public class X509Thumbprint
    {
        public string PrimaryThumbprint { get; set; }
        public string SecondaryThumbprint { get; set; }
    }

    /// <summary>
    /// How a device authenticates. The symmetric key is created with it.
    /// </summary>
    public class AuthenticationMechanism
    {
        public SymmetricKey SymmetricKey { get; set; } = new SymmetricKey();
        public X509Thumbprint X509Thumbprint { get; set; }
    }

    /// <summary>
    /// One device of a hub's registry.
    /// </summary>
    public class Device
    {
        public Device(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public AuthenticationMechanism Authentication { get; set; }
        public DeviceConnectionState ConnectionState { get; set; } = DeviceConnectionState.Disconnected;
        public DateTime LastActivityTime { get; set; }
        public DateTime ConnectionStateUpdatedTime { get; set; }
        public DateTime StatusUpdatedTime { get; set; }
        public int CloudToDeviceMessageCount { get; set; }
        public DeviceStatus Status { get; set; } = DeviceStatus.Enabled;
        public string StatusReason { get; set; }
    }

    /// <summary>
    /// Registry of one hub. Every manager made for the same HostName shares one list of devices,
    /// kept in the order they were added.
    /// </summary>
    public class RegistryManager : IDisposable
    {
        private static readonly Dictionary<string, List<Device>> _dicHubs = new Dictionary<string, List<Device>>();
        private readonly List<Device> _lstDevices;

        private RegistryManager(List<Device> lstDevices)
        {
            _lstDevices = lstDevices;
        }

        /// <summary>
        /// Parses "Key=Value;..." and opens the registry of its HostName.
        /// </summary>
        /// <exception cref="ArgumentException">HostName, SharedAccessKeyName or SharedAccessKey is missing or empty</exception>
        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            Dictionary<string, string> dicParts = new Dictionary<string, string>();
            foreach (string strPart in (connectionString ?? "").Split(';'))
            {
                int iPos = strPart.IndexOf('=');
                if (iPos > 0)
                {
                    dicParts[strPart.Substring(0, iPos).Trim()] = strPart.Substring(iPos + 1).Trim();
                }
            }
            foreach (string strName in new[] { "HostName", "SharedAccessKeyName", "SharedAccessKey" })
            {
                if (!dicParts.TryGetValue(strName, out string strValue) || strValue.Length == 0)
                {
                    throw new ArgumentException($"The connection string has no {strName}.");
                }
            }
            lock (_dicHubs)
            {
                if (!_dicHubs.TryGetValue(dicParts["HostName"], out List<Device> lstDevices))
                {
                    lstDevices = new List<Device>();
                    _dicHubs.Add(dicParts["HostName"], lstDevices);
                }
                return new RegistryManager(lstDevices);
            }
        }

        public Task<IEnumerable<Device>> GetDevicesAsync(int maxCount)
        {
            lock (_dicHubs)
            {
                return Task.FromResult<IEnumerable<Device>>(_lstDevices.Take(maxCount).ToList());
            }
        }

        /// <exception cref="InvalidOperationException">the ID is registered already</exception>
        public Task<Device> AddDeviceAsync(Device device)
        {
            lock (_dicHubs)
            {
                if (IndexOf(device.Id) >= 0)
                {
                    throw new InvalidOperationException($"Device {device.Id} is registered already.");
                }
                _lstDevices.Add(device);
                return Task.FromResult(device);
            }
        }

        /// <summary>
        /// Replaces the registered device of that ID. No ETags are kept, so forceUpdate changes nothing.
        /// </summary>
        /// <exception cref="InvalidOperationException">the ID is not registered</exception>
        public Task<Device> UpdateDeviceAsync(Device device, bool forceUpdate)
        {
            lock (_dicHubs)
            {
                _lstDevices[IndexOfRegistered(device.Id)] = device;
                return Task.FromResult(device);
            }
        }

        /// <exception cref="InvalidOperationException">the ID is not registered</exception>
        public Task RemoveDeviceAsync(string deviceId)
        {
            lock (_dicHubs)
            {
                _lstDevices.RemoveAt(IndexOfRegistered(deviceId));
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// The registry stays in memory, so there is nothing to close.
        /// </summary>
        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private int IndexOf(string strDeviceId)
        {
            return _lstDevices.FindIndex(d => d.Id == strDeviceId);
        }

        private int IndexOfRegistered(string strDeviceId)
        {
            int iIndex = IndexOf(strDeviceId);
            if (iIndex < 0)
            {
                throw new InvalidOperationException($"Device {strDeviceId} is not registered.");
            }
            return iIndex;
        }
    }
}

namespace Microsoft.Azure.Devices.Common
{
    /// <summary>
    /// Makes random keys for devices.
    /// </summary>
    public static class CryptoKeyGenerator
    {
        /// <summary>
        /// Base64 of keySize random bytes.
        /// </summary>
        public static string GenerateKey(int keySize)
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(keySize));
        }
    }
}
