/*
 * Runs the built program under mono against a radio file of adv and gatt lines, then checks its
 * standard output, standard error and wall time. Tool writes those lines for numbered devices. Run
 * starts one process per call with DISCOVERY_RADIO naming the file. Findings reduces the JSON-line
 * output to sorted strings, so the order of discovery does not matter.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Xunit;

// Each test starts the built program under mono with a radio file of its own; the scans run side by side.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]
static class Tool {
    public const string Service = "f6c7b7a0-5a0f-4b7f-9f3f-4d3f7b5a1000";
    public const string Valid = "{\"schema_version\":3,\"provisioning_protocol_version\":2,\"security_profile\":\"NEXUSAOS_LOCAL_AEAD_V2\",\"device_id\":\"box-01\",\"display_name\":\"Office\"}";
    /// <summary>
    /// Single throws unless the test assembly carries exactly one metadata entry keyed Program, so
    /// a missing path fails every test when Tool is first used.
    /// </summary>
    static readonly string Program = typeof(Tool).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Program").Value;

    /// <summary>
    /// The device number becomes the last address byte as two upper-case hex digits, so 0x8A gives
    /// 00:00:00:00:00:8A. An empty name leaves a trailing space, which the stub reads as an empty
    /// local name.
    /// </summary>
    public static string Advertise(int device, string uuids, string name) => $"adv 00:00:00:00:00:{device:X2} Random {uuids} {name}\n";
    /// <summary>
    /// A null identity writes no gatt line, so the stub opens no device at that address.
    /// </summary>
    public static string Device(int device, string name, string identity) => Advertise(device, Service, name)
        + (identity == null ? "" : $"gatt 00:00:00:00:00:{device:X2} {Service} f6c7b7a1-5a0f-4b7f-9f3f-4d3f7b5a1000 read {identity}\n");

    public static async Task<(string Output, string Trace, double Seconds)> Run(string radio, params string[] args) {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, radio);
        var start = new ProcessStartInfo("mono", args.Prepend(Program)) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISCOVERY_RADIO"] = file;
        var clock = Stopwatch.StartNew();
        using var process = Process.Start(start);
        // Both streams are read before waiting for exit, so a child that fills one pipe cannot
        // stall.
        var output = process.StandardOutput.ReadToEndAsync();
        var trace = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        return (await output, await trace, clock.Elapsed.TotalSeconds);
    }

    // One entry a line, sorted: the advertised name, and for an identity line " = deviceId/displayName".
    public static IEnumerable<string> Findings(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => {
        var record = JsonDocument.Parse(line).RootElement;
        var finding = record.GetProperty("advertisedName").GetString();
        // An advertisement-only record yields just the name. An identity lacking displayName
        // yields, for example, control = box-01/.
        if (!record.TryGetProperty("displayIdentity", out var identity)) return finding;
        return finding + " = " + identity.GetProperty("deviceId").GetString() + "/" + (identity.TryGetProperty("displayName", out var name) ? name.GetString() : "");
    }).Order();
}

public class SelfTest {
    [Fact]
    public async Task PrintsOk() => Assert.Equal("OK\n", (await Tool.Run("", "--self-test")).Output);
}

public class Scan {
    [Fact]
    public async Task ReportsTheAdvertisementThenTheIdentityFor61Seconds() {
        // Expects two records for the one device: first the bare advertisement, then the same
        // fields with the identity, whose non-ASCII display name comes through unescaped.
        var (output, trace, seconds) = await Tool.Run(Tool.Device(0x8A, "Office box", Tool.Valid.Replace("Office", "办公室盒子")));
        var advertisement = "{\"deviceId\":\"00:00:00:00:00:8A\",\"serviceUuid\":\"" + Tool.Service + "\",\"advertisedName\":\"Office box\"";
        Assert.Equal(advertisement + "}\n" + advertisement + ",\"displayIdentity\":{\"deviceId\":\"box-01\",\"displayName\":\"办公室盒子\"}}\n", output);
        Assert.Equal("", trace);
        Assert.InRange(seconds, 61, 80);
    }
}

public class Known {
    [Fact]
    public async Task KnownDevicesAreReportedButNotProbedAndMalformedOnesIgnored() {
        var (output, _, _) = await Tool.Run(Tool.Device(0xA, "a", Tool.Valid) + Tool.Device(0xB, "b", Tool.Valid) + Tool.Device(0xC, "c", Tool.Valid),
            "--known=00:00:00:00:00:0A", "--known=00:00:00:00:00:0b", "--known=00000000000C");
        Assert.Equal(new[] { "a", "b", "c", "c = box-01/Office" }, Tool.Findings(output));
    }
}

public class Diagnose {
    [Fact]
    public async Task TracesEachStageToStderrFor30Seconds() {
        // Device B has no gatt line and device C's identity is an empty object, which gives the
        // missing and invalid stages.
        var (_, trace, seconds) = await Tool.Run(Tool.Device(0xA, "a", Tool.Valid) + Tool.Device(0xB, "b", null) + Tool.Device(0xC, "c", "{}"), "--diagnose");
        foreach (var stage in new[] { "0A addressType Random", "0A device opened", "0A services 1", "0A characteristics 1", "0A identity valid", "0B device missing", "0C identity invalid" })
            Assert.Contains("00:00:00:00:00:" + stage + "\n", trace);
        Assert.InRange(seconds, 30, 45);
    }
}

public class Rules {
    [Fact]
    public async Task OnlyValidIdentitiesAndNamedProvisioningAdvertisementsAreReported() {
        var (output, _, _) = await Tool.Run(Tool.Device(1, "schema", Tool.Valid.Replace("\"schema_version\":3", "\"schema_version\":2"))
            + Tool.Device(2, "protocol", Tool.Valid.Replace("\"provisioning_protocol_version\":2", "\"provisioning_protocol_version\":1"))
            + Tool.Device(3, "profile", Tool.Valid.Replace("NEXUSAOS_LOCAL_AEAD_V2", "NONE"))
            + Tool.Device(4, "id", Tool.Valid.Replace("box-01", "box 01"))
            + Tool.Device(5, "long", Tool.Valid.Replace("Office", new string('x', 65)))
            + Tool.Device(6, "control", Tool.Valid.Replace("Office", "Off\\u0007ice"))
            + Tool.Advertise(7, Tool.Service, "") + Tool.Advertise(7, "-", "split")
            + Tool.Device(8, "", Tool.Valid)
            + Tool.Advertise(9, "0000180f-0000-1000-8000-00805f9b34fb", "other"));
        // Each identity breaks one rule. Only the overlong and control-character display names
        // keep their identity, without displayName. Device 7 is reported as split, joining one
        // packet's service to another's name. Nameless device 8 and device 9, with another
        // service, are absent.
        Assert.Equal(new[] { "control", "control = box-01/", "id", "long", "long = box-01/", "profile", "protocol", "schema", "split" }, Tool.Findings(output));
    }
}
