/*
 * Builds a machine fingerprint from up to four hardware and OS identifiers, flags likely virtual
 * machines, and scores a licence's stored hashes against the current machine.
 * FingerprintCollector.Collect gathers raw values for the running platform from system files, the
 * registry or the output of short-lived command-line tools. It normalises each value and hashes it
 * with LicenseCrypto.Sha256Hex, then runs VM detection and returns a Fingerprint, which
 * RequestPayload turns into a request dictionary. Match compares a licence's hashes with
 * Fingerprint.Components and applies the threshold from RequiredMatches. The probes catch their
 * errors and fall back to empty strings, so an identifier that can't be read just drops out of the
 * fingerprint.
 */
namespace BraveNex.Core.Licensing;

/// <summary>Raw machine-identifier components. The licence only ever receives
/// the SHA-256 hashes — not these raw values.</summary>
public sealed class Fingerprint
{
    /// <summary>Sha-256 hashes of each component, keyed by the canonical names in
    /// <see cref="FingerprintComponents.Order"/>.</summary>
    public Dictionary<string, string> Components { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Records for every canonical key whether its raw value was non-empty, including keys whose
    /// value was empty, whereas Components only holds hashes of non-empty values.
    /// </summary>
    public Dictionary<string, bool> RawPresent { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Set from DetectVm; VmReason names the first check that fired and is empty when none did.
    /// </summary>
    public bool IsVm { get; init; }
    public string VmReason { get; init; } = "";

    /// <summary>Python <c>sys.platform</c> equivalent: <c>"win32"</c>, <c>"darwin"</c> or <c>"linux"</c>.</summary>
    public string Platform { get; init; } = "linux";

    /// <summary>
    /// Copies components by walking FingerprintComponents.Order, so hashes under keys outside that
    /// list are dropped. vm_reason is blanked unless IsVm is true, and "v" is fixed at 1.
    /// </summary>
    public Dictionary<string, object?> RequestPayload()
    {
        Dictionary<string, string> ordered = new(StringComparer.Ordinal);
        foreach (string key in FingerprintComponents.Order)
        {
            if (Components.TryGetValue(key, out string? v))
            {
                ordered[key] = v;
            }
        }
        return new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["platform"] = Platform,
            ["components"] = ordered,
            ["vm"] = IsVm,
            ["vm_reason"] = IsVm ? VmReason : "",
        };
    }
}

public sealed class FingerprintCollector
{
    /// <summary>
    /// Substrings searched for in the raw board UUID; both sides are uppercased before comparing,
    /// so case never matters.
    /// </summary>
    private static readonly string[] VmUuidVendors =
    [
        "VMware", "VMWARE", "VirtualBox", "VBOX", "Xen", "Bochs", "QEMU",
        "Microsoft Corporation", "Parallels", "innotek", "Red Hat", "Amazon EC2",
    ];

    /// <summary>
    /// Lower-case substrings searched for in the joined DMI product, system-vendor and BIOS-vendor
    /// text, and in the Windows CIM output line.
    /// </summary>
    private static readonly string[] VmProductMarkers =
    [
        "virtual", "vmware", "virtualbox", "vbox", "kvm", "qemu", "xen",
        "hyper-v", "hyperv", "parallels", "bochs", "amazon ec2",
        "google compute", "openstack", "digitalocean", "hvm",
    ];

    /// <summary>Test seam — set to override collection entirely (tests only).</summary>
    public Func<Fingerprint?>? Override { get; set; }

    /// <summary>
    /// An Override that returns null falls through to real collection because of the ?? operator.
    /// </summary>
    public Fingerprint Collect() => Override?.Invoke() ?? CollectPlatform();

    /// <summary>At least 3/4 must match.</summary>
    public static int RequiredMatches(int nLicenseComponents)
    {
        // Thresholds: 4 or more licensed components need 3, exactly 3 need 2, and smaller counts
        // need that count with a floor of 1. So 2 needs both, and 0 needs 1, which can never be
        // met.
        if (nLicenseComponents >= 4)
        {
            return 3;
        }
        if (nLicenseComponents == 3)
        {
            return 2;
        }
        return Math.Max(1, nLicenseComponents);
    }

    /// <summary>Count how many of the licence's hashed components match the
    /// current machine. Returns <c>(ok, matched, required, matchedKeys)</c>.</summary>
    public static (bool ok, int matched, int required, List<string> matchedKeys) Match(
        Fingerprint current, IReadOnlyDictionary<string, string>? licensed)
    {
        // Only licence entries whose key is in FingerprintComponents.Order and whose hash is
        // non-empty are kept, so unknown or blank entries don't raise the required count.
        Dictionary<string, string> licHashes = new(StringComparer.Ordinal);
        if (licensed is not null)
        {
            foreach (var kv in licensed)
            {
                if (Array.IndexOf(FingerprintComponents.Order, kv.Key) >= 0 && !string.IsNullOrEmpty(kv.Value))
                {
                    licHashes[kv.Key] = kv.Value;
                }
            }
        }

        // Example: a licence with four valid hashes needs 3. If only the disk serial and MAC still
        // match, matched is 2 and ok is false. A null or empty licence needs 1 and matches 0, so
        // ok is false.
        int required = RequiredMatches(licHashes.Count);
        List<string> matched = new();
        foreach (var kv in licHashes)
        {
            // Exact ordinal comparison, so the licence must hold the same lower-case hex that
            // Sha256Hex produced during collection.
            if (current.Components.TryGetValue(kv.Key, out string? cur) && cur == kv.Value)
            {
                matched.Add(kv.Key);
            }
        }
        return (matched.Count >= required && required > 0, matched.Count, required, matched);
    }

    private static Fingerprint CollectPlatform()
    {
        Dictionary<string, string> raw = new(StringComparer.Ordinal);
        if (OperatingSystem.IsWindows())
        {
            raw["machine_guid"] = WindowsMachineGuid();
            raw["board_uuid"] = WindowsBoardUuid();
            raw["disk_serial"] = WindowsDiskSerial();
            raw["nic_mac"] = WindowsPrimaryMac();
        }
        else if (OperatingSystem.IsMacOS())
        {
            raw["machine_guid"] = MacMachineGuid();
            // On macOS the board UUID reuses the platform UUID, so both components hash the same
            // value and always match or change together.
            raw["board_uuid"] = raw["machine_guid"];
            raw["disk_serial"] = MacDiskSerial();
            raw["nic_mac"] = MacPrimaryMac();
        }
        else
        {
            raw["machine_guid"] = LinuxMachineId();
            // ReadText yields an empty string if the sysfs file is missing or unreadable, and that
            // marks the component absent.
            raw["board_uuid"] = ReadText("/sys/class/dmi/id/product_uuid");
            raw["disk_serial"] = LinuxDiskSerial();
            raw["nic_mac"] = LinuxPrimaryMac();
        }

        Dictionary<string, string> comps = new(StringComparer.Ordinal);
        Dictionary<string, bool> present = new(StringComparer.Ordinal);
        // Only keys listed in FingerprintComponents.Order are hashed; any other raw key is
        // ignored.
        foreach (string k in FingerprintComponents.Order)
        {
            string v = (raw.GetValueOrDefault(k) ?? "").Trim();
            present[k] = v.Length > 0;
            // Empty values are marked absent and never hashed, so they can't take part in
            // matching.
            if (v.Length == 0)
            {
                continue;
            }
            // Normalises before hashing so that format differences between probes keep the same
            // hash: "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF". Board UUIDs are only
            // uppercased.
            if (k == "nic_mac")
            {
                v = v.Replace('-', ':').ToUpperInvariant();
            }
            else if (k == "board_uuid")
            {
                v = v.ToUpperInvariant();
            }
            comps[k] = LicenseCrypto.Sha256Hex(v);
        }

        // DMI text used for VM detection. On Windows it stays empty and DetectVm relies on CIM
        // output instead; where the files don't exist, the values are empty.
        Dictionary<string, string> extras = new(StringComparer.Ordinal);
        if (!OperatingSystem.IsWindows())
        {
            extras["product_name"] = ReadText("/sys/class/dmi/id/product_name");
            extras["sys_vendor"] = ReadText("/sys/class/dmi/id/sys_vendor");
            extras["bios_vendor"] = ReadText("/sys/class/dmi/id/bios_vendor");
        }

        // VM detection sees the raw board UUID, not its hash.
        var (isVm, vmReason) = DetectVm(raw.GetValueOrDefault("board_uuid") ?? "", extras);

        return new Fingerprint
        {
            Components = comps,
            RawPresent = present,
            IsVm = isVm,
            VmReason = vmReason,
            Platform = PythonPlatform(),
        };
    }

    public static string PythonPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return "win32";
        }
        if (OperatingSystem.IsMacOS())
        {
            return "darwin";
        }
        return "linux";
    }

    private static (bool isVm, string reason) DetectVm(string boardUuid, Dictionary<string, string> extras)
    {
        // Checks run in a fixed order and the first hit returns at once, with a reason string
        // naming that check.
        string up = (boardUuid ?? "").Trim().ToUpperInvariant();
        foreach (string marker in VmUuidVendors)
        {
            if (up.Contains(marker.ToUpperInvariant(), StringComparison.Ordinal))
            {
                return (true, "board UUID contains " + marker);
            }
        }
        // Joins the three DMI fields with spaces and lowercases them; missing fields become empty
        // text.
        string dmi = $"{extras.GetValueOrDefault("product_name")} {extras.GetValueOrDefault("sys_vendor")} {extras.GetValueOrDefault("bios_vendor")}"
            .ToLowerInvariant();
        foreach (string marker in VmProductMarkers)
        {
            if (dmi.Contains(marker, StringComparison.Ordinal))
            {
                return (true, "DMI/product marker '" + marker + "'");
            }
        }

        if (OperatingSystem.IsWindows())
        {
            // The command prints one line "Manufacturer|Model|HypervisorPresent". After
            // lowercasing, a set flag reads "true".
            string ps = Run(["powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-Command", "$p=(Get-CimInstance Win32_ComputerSystem -ErrorAction SilentlyContinue);if($p){\"$($p.Manufacturer)|$($p.Model)|$($p.HypervisorPresent)\"}"], 5000).ToLowerInvariant();
            string[] parts = ps.Split('|');
            // Only the last field is tested for "true". Empty output splits into a single empty
            // part and fails the test.
            if (parts.Length != 0 && parts[^1].Contains("true", StringComparison.Ordinal))
            {
                return (true, "Win32_ComputerSystem.HypervisorPresent");
            }
            // The marker scan covers the whole line, manufacturer and model included.
            foreach (string marker in VmProductMarkers)
            {
                if (ps.Contains(marker, StringComparison.Ordinal))
                {
                    return (true, "Windows CIM marker '" + marker + "'");
                }
            }
        }
        else
        {
            // Refills any DMI field that is missing or empty, rebuilds the joined text and scans
            // it again.
            foreach (var (path, key) in new[] { ("/sys/class/dmi/id/product_name", "product_name"), ("/sys/class/dmi/id/sys_vendor", "sys_vendor"), ("/sys/class/dmi/id/bios_vendor", "bios_vendor") })
            {
                if (!extras.ContainsKey(key) || string.IsNullOrEmpty(extras[key]))
                {
                    extras[key] = ReadText(path);
                }
            }
            dmi = string.Join(' ', new[] { "product_name", "sys_vendor", "bios_vendor" }
                .Select(k => extras.GetValueOrDefault(k) ?? ""))
                .ToLowerInvariant();
            foreach (string marker in VmProductMarkers)
            {
                if (dmi.Contains(marker, StringComparison.Ordinal))
                {
                    return (true, "DMI marker '" + marker + "'");
                }
            }
            // systemd-detect-virt prints "none" on bare metal. Empty output, from a missing tool,
            // a failure or a timeout, is not counted as a VM.
            string virt = Run(["systemd-detect-virt"], 5000).Trim();
            if (virt.Length > 0 && virt != "none")
            {
                return (true, "systemd-detect-virt=" + virt);
            }
        }
        return (false, "");
    }

    private static string WindowsMachineGuid()
    {
        // Keeps the registry API off non-Windows platforms. Registry errors are caught below and
        // give an empty string.
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value gives an empty string.
            return (key?.GetValue("MachineGuid") as string ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    private static string WindowsBoardUuid()
    {
        string ps = Run(["powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-Command", "(Get-CimInstance -ClassName Win32_ComputerSystemProduct -ErrorAction SilentlyContinue).UUID"], 5000);
        // Output containing "Exception" counts as failure; otherwise the first line is taken as
        // the UUID.
        if (ps.Length > 0 && !ps.Contains("Exception", StringComparison.Ordinal))
        {
            return ps.Split(new[] { '\n', '\r' })[0].Trim();
        }
        // Fallback: wmic prints a "UUID" header, so the first other non-blank line is the value.
        string wmic = Run(["wmic", "csproduct", "get", "uuid"], 5000);
        foreach (string line in wmic.Split(new[] { '\n', '\r' }))
        {
            string val = line.Trim();
            if (val.Length > 0 && !val.Equals("UUID", StringComparison.OrdinalIgnoreCase))
            {
                return val;
            }
        }
        return "";
    }

    private static string WindowsDiskSerial()
    {
        // Reads the serial of the disk with index 0 only.
        string ps = Run(["powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-Command", "(Get-CimInstance -ClassName Win32_DiskDrive -ErrorAction SilentlyContinue | Where-Object { $_.Index -eq 0 } | Select-Object -First 1 -ExpandProperty SerialNumber)"], 5000);
        if (ps.Length > 0 && !ps.Contains("Exception", StringComparison.Ordinal))
        {
            return ps.Split(new[] { '\n', '\r' })[0].Trim();
        }
        // Same fallback pattern as the board UUID, skipping the SerialNumber header line.
        string wmic = Run(["wmic", "diskdrive", "where", "Index=0", "get", "SerialNumber"], 5000);
        foreach (string line in wmic.Split(new[] { '\n', '\r' }))
        {
            string val = line.Trim();
            if (val.Length > 0 && !val.Equals("SERIALNUMBER", StringComparison.OrdinalIgnoreCase))
            {
                return val;
            }
        }
        return "";
    }

    private static string WindowsPrimaryMac()
    {
        // Picks the up, physical adapter with the lowest interface index and keeps the first
        // non-blank output line.
        string first = Run(["powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-Command", "$a = Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' } | Sort-Object -Property ifIndex | Select-Object -First 1; if ($a) { $a.MacAddress }"], 5000)
            .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .FirstOrDefault(s => s.Length > 0)?.Trim() ?? "";
        // Accepts only hex digits, colons and dashes, so error text is rejected and the fallbacks
        // run.
        if (first.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(first, "^[0-9A-Fa-f:-]+$"))
        {
            return first.Replace('-', ':').ToUpperInvariant();
        }
        string getmac = Run(["getmac", "/fo", "csv", "/nh"], 5000);
        foreach (string line in getmac.Split(new[] { '\n', '\r' }))
        {
            // Each getmac CSV row holds the address in quotes as six dash-separated hex pairs.
            // Rows containing N/A are skipped, and the first good row wins.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(line, @"""([0-9A-Fa-f]{2}(?:-[0-9A-Fa-f]{2}){5})""");
            if (m.Success && !line.Contains("N/A", StringComparison.Ordinal))
            {
                return m.Groups[1].Value.Replace('-', ':').ToUpperInvariant();
            }
        }
        // Last resort: the .NET network interface list.
        return FallbackNic();
    }

    private static string LinuxMachineId()
    {
        // Tries two machine-id files in order; the first non-empty one wins.
        foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            string v = ReadText(path);
            if (v.Length > 0)
            {
                return v;
            }
        }
        return "";
    }

    private static string LinuxDiskSerial()
    {
        string rootDevice = "";
        try
        {
            // Finds the device mounted at "/" from /proc/mounts. If the file can't be read,
            // rootDevice stays empty and only the directory scan below runs.
            foreach (string line in File.ReadLines("/proc/mounts"))
            {
                string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 2 && p[1] == "/")
                {
                    rootDevice = p[0];
                    break;
                }
            }
        }
        catch
        {
        }

        List<string> candidates = new();
        if (rootDevice.StartsWith("/dev/", StringComparison.Ordinal))
        {
            string name = Path.GetFileName(rootDevice);
            // Strips the partition suffix to get the whole-disk name: "sda1" becomes "sda" and
            // "nvme0n1p2" becomes "nvme0n1".
            name = name.StartsWith("nvme", StringComparison.Ordinal)
                ? System.Text.RegularExpressions.Regex.Replace(name, @"p?\d+$", "")
                : System.Text.RegularExpressions.Regex.Replace(name, @"\d+$", "");
            candidates.Add($"/sys/block/{name}/device/serial");
        }
        try
        {
            // After the root disk, every block device is added in ordinal name order, skipping
            // names starting with loop, ram, sr or fd.
            foreach (string d in Directory.GetDirectories("/sys/block").Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal))
            {
                if (d is not null && !d.StartsWith("loop", StringComparison.Ordinal) && !d.StartsWith("ram", StringComparison.Ordinal)
                    && !d.StartsWith("sr", StringComparison.Ordinal) && !d.StartsWith("fd", StringComparison.Ordinal))
                {
                    candidates.Add($"/sys/block/{d}/device/serial");
                }
            }
        }
        catch
        {
        }
        // The first non-empty serial file wins. The root disk can appear twice in the list, which
        // only costs a second read.
        foreach (string p in candidates)
        {
            string v = ReadText(p);
            if (v.Length > 0)
            {
                return v;
            }
        }

        // Last fallback: the first non-blank line of lsblk's serial column.
        string lsblk = Run(["lsblk", "-ndo", "SERIAL", "-e", "7,11"], 5000);
        foreach (string line in lsblk.Split(new[] { '\n', '\r' }))
        {
            if (line.Trim().Length > 0)
            {
                return line.Trim();
            }
        }
        return "";
    }

    private static string LinuxPrimaryMac()
    {
        string iface = "";
        string ipRoute = Run(["ip", "-o", "route", "show", "default"], 5000);
        // Takes the name after "dev" in the default route; a line containing "dev eth0" gives
        // "eth0".
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(ipRoute, @"\bdev\s+(\S+)");
        if (m.Success)
        {
            iface = m.Groups[1].Value;
        }
        // With no default route, takes the first non-loopback interface in ordinal order whose
        // operstate is "up" or "unknown".
        if (iface.Length == 0)
        {
            try
            {
                foreach (string? n in Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal))
                {
                    if (n is null || n == "lo")
                    {
                        continue;
                    }
                    string state = ReadText($"/sys/class/net/{n}/operstate");
                    if (state == "up" || state == "unknown")
                    {
                        iface = n;
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        if (iface.Length > 0)
        {
            string mac = ReadText($"/sys/class/net/{iface}/address");
            // An all-zero address is treated as no address.
            if (mac.Length > 0 && mac != "00:00:00:00:00:00")
            {
                return mac.ToUpperInvariant();
            }
        }
        return "";
    }

    private static string MacMachineGuid()
    {
        string ioreg = Run(["ioreg", "-rd1", "-c", "IOPlatformExpertDevice"], 5000);
        // Pulls the quoted IOPlatformUUID value out of ioreg output; no match gives empty.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(ioreg, @"""IOPlatformUUID""\s*=\s*""([^""]+)""");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string MacDiskSerial()
    {
        string sp = Run(["system_profiler", "SPSerialATADataType", "SPNVMeDataType"], 5000);
        // Takes the token after the first "Serial Number:" in system_profiler output, which lists
        // both SATA and NVMe drives.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(sp, @"Serial Number:\s*(\S+)");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string MacPrimaryMac()
    {
        string ifc = Run(["ifconfig"], 5000);
        // Takes the first 17-character address after "ether" in ifconfig's listing order,
        // uppercased; with no match it falls back to FallbackNic.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(ifc, @"ether\s+([0-9a-f:]{17})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : FallbackNic();
    }

    private static string FallbackNic()
    {
        try
        {
            // Keeps up, non-loopback interfaces with a 6-byte address and orders them by Id, so
            // the same interface is picked on each run.
            System.Net.NetworkInformation.NetworkInterface? ni =
                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                && n.GetPhysicalAddress()?.GetAddressBytes().Length == 6)
                    .OrderBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
            byte[]? bytes = ni?.GetPhysicalAddress().GetAddressBytes();
            if (bytes is null || bytes.Length != 6)
            {
                return "";
            }
            // Formats as colon-separated upper-case hex, the same form the other MAC probes
            // return.
            return string.Join(':', bytes.Select(b => b.ToString("X2")));
        }
        catch
        {
            return "";
        }
    }

    private static string ReadText(string path)
    {
        try
        {
            // Returns trimmed content. Any I/O error gives empty, which callers treat as not
            // present.
            return File.ReadAllText(path).Trim();
        }
        catch
        {
            return "";
        }
    }

    private static string Run(string[] cmd, int timeoutMs = 5000)
    {
        try
        {
            // Arguments go through ArgumentList, so each array element reaches the tool as one
            // argument with no shell parsing.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = cmd[0],
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string a in cmd.Skip(1))
            {
                psi.ArgumentList.Add(a);
            }
            using System.Diagnostics.Process? proc = System.Diagnostics.Process.Start(psi);
            if (proc is null)
            {
                return "";
            }
            // On timeout the whole process tree is killed and the result is empty, so a slow tool
            // looks the same as a missing one.
            if (!proc.WaitForExit(timeoutMs))
            {
                try
                {
                    proc.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                return "";
            }
            // Only trimmed standard output is returned.
            return (proc.StandardOutput.ReadToEnd() ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }
}
