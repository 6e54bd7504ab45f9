// Stands in for the Windows Runtime Bluetooth LE API (and the System.Runtime.WindowsRuntime extensions), which these machines lack.
// It is a simulated radio that hears the text file named by the DISCOVERY_RADIO environment variable; with none named it hears nothing.
// One line per advertisement packet:   adv <address> <Public|Random> <service UUIDs, comma-separated, or -> [local name]
// One line per GATT characteristic:    gatt <address> <service UUID> <characteristic UUID> <read|none> <value as text>
// Any other line (blank, or a # comment) is skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult> {
        TResult GetResults();
    }

    internal sealed class Completed<TResult> : IAsyncOperation<TResult> {
        internal TResult Result;
        public TResult GetResults() { return Result; }
    }
}

namespace Windows.Storage.Streams {
    public interface IBuffer { }

    internal sealed class ByteBuffer : IBuffer {
        internal byte[] Bytes;
    }
}

namespace System {
    public static class WindowsRuntimeSystemExtensions {
        // The radio answers at once, so there is nothing left to cancel.
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) {
            return Task.FromResult(source.GetResults());
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime {
    public static class WindowsRuntimeBufferExtensions {
        public static byte[] ToArray(this IBuffer source) {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}

namespace Windows.Devices.Bluetooth {
    public enum BluetoothAddressType { Public, Random }

    public enum BluetoothCacheMode { Cached, Uncached }

    public sealed class BluetoothLEDevice : IDisposable {
        readonly ulong address;
        BluetoothLEDevice(ulong address) { this.address = address; }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType bluetoothAddressType) {
            return new Completed<BluetoothLEDevice> { Result = Radio.Characteristics.Any(c => c.Address == bluetoothAddress) ? new BluetoothLEDevice(bluetoothAddress) : null };
        }

        /// <summary>
        /// The cacheMode argument is ignored in this stub, whereas the real API lets Cached answer
        /// from the system cache and Uncached go to the device.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) {
            var heard = Radio.Characteristics.Any(c => c.Address == address && c.Service == serviceUuid);
            return new Completed<GattDeviceServicesResult> { Result = new GattDeviceServicesResult { Services = heard ? new[] { new GattDeviceService(address, serviceUuid) } : new GattDeviceService[0] } };
        }

        /// <summary>
        /// Dispose does nothing here, while the real device releases its hold on the connection.
        /// </summary>
        public void Dispose() { }
    }

    internal static class Radio {
        internal static readonly List<BluetoothLEAdvertisementReceivedEventArgs> Packets = new List<BluetoothLEAdvertisementReceivedEventArgs>();
        internal static readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

        static Radio() {
            var path = Environment.GetEnvironmentVariable("DISCOVERY_RADIO");
            if (string.IsNullOrEmpty(path)) return;
            foreach (var line in File.ReadAllLines(path)) {
                var field = line.Split(new[] { ' ' }, line.StartsWith("gatt ", StringComparison.Ordinal) ? 6 : 5);
                if (field[0] == "adv") Packets.Add(new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Address(field[1]), BluetoothAddressType = (BluetoothAddressType)Enum.Parse(typeof(BluetoothAddressType), field[2]),
                    Advertisement = new BluetoothLEAdvertisement { ServiceUuids = field[3] == "-" ? new Guid[0] : field[3].Split(',').Select(Guid.Parse).ToArray(), LocalName = field.Length > 4 ? field[4] : "" } });
                else if (field[0] == "gatt") Characteristics.Add(new GattCharacteristic { Address = Address(field[1]), Service = Guid.Parse(field[2]), Uuid = Guid.Parse(field[3]),
                    CharacteristicProperties = field[4] == "read" ? GattCharacteristicProperties.Read : 0, Value = Encoding.UTF8.GetBytes(field.Length > 5 ? field[5] : "") });
            }
        }

        static ulong Address(string text) {
            return ulong.Parse(text.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement {
    public enum BluetoothLEScanningMode { Active }

    public sealed class BluetoothLEAdvertisement {
        public IList<Guid> ServiceUuids { get; internal set; }
        public string LocalName { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothAddressType BluetoothAddressType { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher {
        volatile bool stopped;
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        // Hears each advertisement line once, in file order, on a background thread, as the real watcher raises Received.
        public void Start() {
            var packets = Radio.Packets;
            new Thread(() => { foreach (var packet in packets) { if (stopped) return; Received?.Invoke(this, packet); } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The flag is never cleared, so a later Start on the same watcher hears nothing, unlike
        /// the real watcher, which can be started again after stopping.
        /// </summary>
        public void Stop() { stopped = true; }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile {
    public enum GattCommunicationStatus { Success }

    [Flags]
    public enum GattCharacteristicProperties { Read = 2 }

    // The radio answers every look-up and read with Success.
    public sealed class GattDeviceServicesResult {
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattDeviceService : IDisposable {
        readonly ulong address;
        readonly Guid uuid;
        internal GattDeviceService(ulong address, Guid uuid) { this.address = address; this.uuid = uuid; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) {
            return new Completed<GattCharacteristicsResult> { Result = new GattCharacteristicsResult { Characteristics = Radio.Characteristics.Where(c => c.Address == address && c.Service == uuid && c.Uuid == characteristicUuid).ToList() } };
        }

        public void Dispose() { }
    }

    public sealed class GattCharacteristicsResult {
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattCharacteristic {
        internal ulong Address;
        internal Guid Service, Uuid;
        internal byte[] Value;
        public GattCharacteristicProperties CharacteristicProperties { get; internal set; }

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) {
            return new Completed<GattReadResult> { Result = new GattReadResult { Value = new ByteBuffer { Bytes = Value } } };
        }
    }

    public sealed class GattReadResult {
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IBuffer Value { get; internal set; }
    }
}
