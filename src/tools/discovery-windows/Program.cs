/*
 * Scans Bluetooth LE advertisements for one fixed service UUID and writes a JSON line to stdout
 * for each qualifying device. It then connects over GATT to read an identity record and writes a
 * second, enriched line. Received fills the shared address sets under Gate and starts a throttled
 * Probe task, and both paths write through Emit, which enforces output caps. Main runs the watcher
 * for a fixed time, then sets stopped so that late results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

internal static class Discovery {
    static readonly Guid ServiceId = new Guid("f6c7b7a0-5a0f-4b7f-9f3f-4d3f7b5a1000");
    static readonly Guid DeviceInfoId = new Guid("f6c7b7a1-5a0f-4b7f-9f3f-4d3f7b5a1000");
    static readonly Regex DeviceId = new Regex("^[A-Za-z0-9._-]{1,36}$", RegexOptions.CultureInvariant);
    static readonly Regex Control = new Regex("\\p{C}");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly object Gate = new object();
    /// <summary>
    /// These sets and the Names map are guarded by Gate and capped: Seen and Services at 128
    /// entries, Names at 256.
    /// </summary>
    static readonly HashSet<ulong> Seen = new HashSet<ulong>();
    static readonly HashSet<ulong> Known = new HashSet<ulong>();
    static readonly HashSet<ulong> Services = new HashSet<ulong>();
    static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
    /// <summary>
    /// At most three probes hold a slot at once, and further probes wait in Probe before opening
    /// the device.
    /// </summary>
    static readonly SemaphoreSlim Probes = new SemaphoreSlim(3);
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static int outputBytes, outputRecords;
    static bool stopped;
    static bool diagnose;

    static void Report(ulong address, string stage, string outcome) {
        if (!diagnose) return;
        Console.Error.WriteLine(Clock.ElapsedMilliseconds + "ms " + Address(address) + " " + stage + " " + outcome);
    }

    static bool IsValidName(string value) {
        // \p{C} rejects control, format, private-use, surrogate and unassigned characters.
        return !string.IsNullOrEmpty(value) && value.Length <= 64 && !Control.IsMatch(value);
    }

    static string Address(ulong value) {
        // X12 pads to twelve hex digits, which are split into six colon-joined pairs, so
        // 0xAABBCCDDEEFF becomes AA:BB:CC:DD:EE:FF.
        var hex = value.ToString("X12");
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    static void Emit(ulong address, string advertisedName, Dictionary<string, string> identity = null) {
        var record = new Dictionary<string, object> {
            { "deviceId", Address(address) },
            { "serviceUuid", ServiceId.ToString() },
            { "advertisedName", advertisedName }
        };
        if (identity != null) record.Add("displayIdentity", identity);
        var line = Json.Serialize(record); int bytes = Encoding.UTF8.GetByteCount(line) + 1;
        // Checking and writing under Gate keeps lines whole and the counters consistent. A line
        // over 2048 bytes, a 257th record, one that would pass 65536 total bytes, or anything
        // after stopped is silently dropped.
        lock (Gate) { if (stopped || bytes > 2048 || outputRecords >= 256 || outputBytes + bytes > 65536) return; Console.WriteLine(line); outputRecords += 1; outputBytes += bytes; }
    }

    static Dictionary<string, string> ParseIdentity(byte[] data) {
        if (data == null || data.Length == 0 || data.Length > 512) return null;
        Dictionary<string, object> root;
        // The throwing UTF-8 decoder turns invalid bytes into an exception, which, like malformed
        // JSON, yields null.
        try { root = Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(data)); } catch { return null; }
        object schema, protocol, profile, device;
        // JavaScriptSerializer yields whole JSON numbers as int, so only integer 3 and 2 pass
        // Equals. device_id must be 1–36 letters, digits, dots, underscores or hyphens.
        if (root == null || !root.TryGetValue("schema_version", out schema) || !Equals(schema, 3) || !root.TryGetValue("provisioning_protocol_version", out protocol) || !Equals(protocol, 2) || !root.TryGetValue("security_profile", out profile) || !Equals(profile, "NEXUSAOS_LOCAL_AEAD_V2") || !root.TryGetValue("device_id", out device) || !(device is string) || !DeviceId.IsMatch((string)device)) return null;
        object display; var result = new Dictionary<string, string> { { "deviceId", (string)device } };
        // An absent or invalid display_name is left out instead of rejecting the record.
        if (root.TryGetValue("display_name", out display) && display is string && IsValidName((string)display)) result.Add("displayName", (string)display);
        return result;
    }

    static async Task Probe(ulong address, BluetoothAddressType addressType, string advertisedName) {
        await Probes.WaitAsync().ConfigureAwait(false);
        try {
            Dictionary<string, string> displayIdentity = null;
            // One 25-second token bounds connection, discovery and reads together, and a
            // cancellation surfaces as an exception reported by type name.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
            using (var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, addressType).AsTask(cancel.Token).ConfigureAwait(false)) {
                if (device == null) { Report(address, "device", "missing"); return; }
                Report(address, "device", "opened");
                var services = await device.GetGattServicesForUuidAsync(ServiceId, BluetoothCacheMode.Cached).AsTask(cancel.Token).ConfigureAwait(false);
                if (services.Status != GattCommunicationStatus.Success) { Report(address, "services", services.Status.ToString()); return; }
                Report(address, "services", services.Services.Count.ToString());
                foreach (var service in services.Services) {
                    GattCharacteristicsResult characteristics;
                    using (service) {
                        characteristics = await service.GetCharacteristicsForUuidAsync(DeviceInfoId, BluetoothCacheMode.Cached).AsTask(cancel.Token).ConfigureAwait(false);
                        if (characteristics.Status != GattCommunicationStatus.Success) { Report(address, "characteristics", characteristics.Status.ToString()); continue; }
                        Report(address, "characteristics", characteristics.Characteristics.Count.ToString());
                        foreach (var characteristic in characteristics.Characteristics) {
                            if ((characteristic.CharacteristicProperties & GattCharacteristicProperties.Read) == 0) continue;
                            var read = await characteristic.ReadValueAsync(BluetoothCacheMode.Cached).AsTask(cancel.Token).ConfigureAwait(false);
                            // A cached value is tried first, and if it fails or doesn't parse as
                            // an identity, the value is read again from the device.
                            if (read.Status != GattCommunicationStatus.Success || ParseIdentity(read.Value.ToArray()) == null) read = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(cancel.Token).ConfigureAwait(false);
                            if (read.Status != GattCommunicationStatus.Success) { Report(address, "read", read.Status.ToString()); continue; }
                            displayIdentity = ParseIdentity(read.Value.ToArray());
                            Report(address, "identity", displayIdentity == null ? "invalid" : "valid");
                            // The first valid identity ends both loops; otherwise the next
                            // readable characteristic, then the next service, is tried.
                            if (displayIdentity != null) break;
                        }
                    }
                    if (displayIdentity != null) break;
                }
            }
            // Without an identity the device gets only its advertisement record.
            if (displayIdentity != null) Emit(address, advertisedName, displayIdentity);
        } catch (Exception ex) { Report(address, "probe", ex.GetType().Name); } finally { Probes.Release(); }
    }

    static void Received(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs args) {
        // The service UUID and the local name may arrive in different advertisements, such as a
        // scan response, so both are remembered per address and the device qualifies only once
        // both are known. A stored name can be replaced even when Names is full. Seen limits the
        // emit and probe to once per address.
        string name; lock (Gate) { if (stopped) return; if (args.Advertisement.ServiceUuids.Contains(ServiceId) && Services.Count < 128) Services.Add(args.BluetoothAddress); name = args.Advertisement.LocalName; if (IsValidName(name) && (Names.ContainsKey(args.BluetoothAddress) || Names.Count < 256)) Names[args.BluetoothAddress] = name; if (!Services.Contains(args.BluetoothAddress) || !Names.TryGetValue(args.BluetoothAddress, out name) || Seen.Contains(args.BluetoothAddress) || Seen.Count >= 128) return; Seen.Add(args.BluetoothAddress); }
        Emit(args.BluetoothAddress, name); Report(args.BluetoothAddress, "addressType", args.BluetoothAddressType.ToString());
        // Addresses given with --known get only the advertisement record and no GATT probe.
        if (!Known.Contains(args.BluetoothAddress)) Task.Run(() => Probe(args.BluetoothAddress, args.BluetoothAddressType, name));
    }

    static void Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        // The self-test checks address formatting, a full identity with a non-ASCII name, and the
        // rejection of another schema version, and it throws on any mismatch.
        if (args.Length == 1 && args[0] == "--self-test") {
            var identity = Encoding.UTF8.GetBytes("{\"schema_version\":3,\"provisioning_protocol_version\":2,\"security_profile\":\"NEXUSAOS_LOCAL_AEAD_V2\",\"device_id\":\"box-01\",\"display_name\":\"办公室盒子\"}");
            var parsed = ParseIdentity(identity);
            if (Address(31328863469194UL) != "1C:7E:51:C7:3E:8A" || parsed == null || parsed["deviceId"] != "box-01" || parsed["displayName"] != "办公室盒子" || ParseIdentity(Encoding.UTF8.GetBytes("{\"schema_version\":2,\"device_id\":\"box-01\"}")) != null) throw new Exception("Discovery self-test failed");
            Console.WriteLine("OK"); return;
        }
        // Diagnostics turn on only when --diagnose is the sole argument, so adding --known turns
        // them off.
        diagnose = args.Length == 1 && args[0] == "--diagnose";
        // Substring(8) removes the "--known=" prefix, and values that aren't six colon-separated
        // hex pairs are skipped.
        foreach (var raw in args) if (raw.StartsWith("--known=", StringComparison.Ordinal)) { var value = raw.Substring(8); ulong parsed; if (!Regex.IsMatch(value, "^(?:[0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$")) continue; if (ulong.TryParse(value.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed)) Known.Add(parsed); }
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += Received;
        // The scan runs 61 seconds, or 30 with diagnostics. Once stopped is set, Received returns
        // at once and Emit drops output from probes still running.
        try { watcher.Start(); Thread.Sleep(diagnose ? 30000 : 61000); }
        finally { watcher.Stop(); lock (Gate) { stopped = true; } }
    }
}
