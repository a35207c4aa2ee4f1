// Stand-in for LibreHardwareMonitorLib, which the NuGet registry here does not serve: only the
// members TempInfoTray calls, reading temperatures from Linux's hwmon sysfs tree. The tree's root
// is /sys/class/hwmon unless the TRAYTOOLS_HWMON environment variable points elsewhere.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Psu,
    Battery,
}

public enum SensorType
{
    Temperature,
}

/// <summary>A path-like name for a hardware or a sensor, such as "/hwmon1/temperature/2".</summary>
public sealed class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join("/", parts);
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
    SensorType SensorType { get; }
    Identifier Identifier { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

/// <summary>
/// The machine's hardware: one hwmon chip folder each, listed while its group is switched on.
/// </summary>
public sealed class Computer
{
    public const string RootVariable = "TRAYTOOLS_HWMON";

    private List<HwmonChip> _chips = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    public IList<IHardware> Hardware => _chips.Where(chip => chip.HardwareType switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => IsMotherboardEnabled,
    }).ToList<IHardware>();

    public void Open()
    {
        string root = Environment.GetEnvironmentVariable(RootVariable) ?? "/sys/class/hwmon";
        _chips = Directory.Exists(root)
            ? Directory.GetDirectories(root).OrderBy(path => path, StringComparer.Ordinal).Select(path => new HwmonChip(path)).ToList()
            : [];
    }

    public void Close() => _chips = [];
}

/// <summary>One hwmon chip folder; its <c>name</c> file tells what kind of hardware it is.</summary>
internal sealed class HwmonChip : IHardware
{
    private readonly string _folder;

    public HwmonChip(string folder)
    {
        _folder = folder;
        Name = ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
        HardwareType = Name switch
        {
            "coretemp" or "k10temp" or "zenpower" or "cpu_thermal" => HardwareType.Cpu,
            "amdgpu" or "radeon" => HardwareType.GpuAmd,
            "nouveau" => HardwareType.GpuNvidia,
            "i915" => HardwareType.GpuIntel,
            "nvme" or "drivetemp" => HardwareType.Storage,
            _ => HardwareType.Motherboard,
        };
        Identifier = new Identifier(Path.GetFileName(folder));
    }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public Identifier Identifier { get; }
    public ISensor[] Sensors { get; private set; } = [];
    public IHardware[] SubHardware { get; } = [];

    /// <summary>Reads every <c>tempN_input</c> file again (millidegrees Celsius).</summary>
    public void Update()
    {
        Sensors = Directory.GetFiles(_folder, "temp*_input")
            .Select(path => Path.GetFileName(path).Substring(4).Replace("_input", ""))
            .OrderBy(number => int.TryParse(number, out int n) ? n : int.MaxValue)
            .Select(number => (ISensor)new HwmonSensor(
                ReadText(Path.Combine(_folder, $"temp{number}_label")) ?? $"Temperature {number}",
                float.TryParse(ReadText(Path.Combine(_folder, $"temp{number}_input")), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out float milli) ? milli / 1000f : null,
                new Identifier(Path.GetFileName(_folder), "temperature", number)))
            .ToArray();
    }

    private static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (IOException)
        {
            return null; // a sensor that cannot be read right now
        }
    }
}

internal sealed record HwmonSensor(string Name, float? Value, Identifier Identifier) : ISensor
{
    public SensorType SensorType => SensorType.Temperature;
}
