/*
 * Turns LibreHardwareMonitor's hardware tree into a flat list of SensorReading records, one pass
 * per Read call. Read opens the Computer on first use and enables the groups that are not skipped.
 * It then walks each hardware root and its sub-hardware recursively through ReadHardware,
 * reporting progress as it goes. For CPU, GPU and storage roots, the main sensor chosen by
 * PickMain is remembered per hardware identifier, so later reads keep reporting that same sensor.
 * Dispose closes the Computer only if Read opened it.
 */
using LibreHardwareMonitor.Hardware;

namespace TempInfoTray;

/// <summary>
/// Reads temperatures through LibreHardwareMonitorLib. CPUs, GPUs and drives
/// report one main reading each; other hardware reports every temperature
/// sensor. Values outside the valid range are not chosen as a main reading.
///
/// The computer is opened with every hardware group off, then each group in
/// <see cref="Groups"/> that is not skipped is switched on in turn.
/// </summary>
internal sealed class SensorReader : IDisposable
{
	/// <summary>
	/// Ordered by preference: PickMain returns the first listed name whose sensor has a valid
	/// value.
	/// </summary>
	private static readonly string[] CpuSensorNames = ["Core (Tctl/Tdie)", "CPU Package", "Core (Tctl)", "Core (Tdie)", "Package", "Core Average", "Core Max"];

	private static readonly string[] GpuSensorNames = ["GPU Core", "GPU", "GPU Hot Spot"];
	private static readonly string[] StorageSensorNames = ["Temperature", "Composite Temperature", "Temperature 1"];
	/// <summary>
	/// Inclusive bounds: IsValid accepts 1 and 150 but rejects 0.5, 151 and null.
	/// </summary>
	private const float MinValid = 1f, MaxValid = 150f;
	private readonly Computer _computer;
	private readonly Action<string?> _progress;
	private readonly ISet<string> _skippedGroups;
	/// <summary>
	/// Maps a hardware identifier to the identifier of its chosen main sensor; an entry is stored
	/// only once a valid main sensor has been seen.
	/// </summary>
	private readonly Dictionary<string, string> _mainSensors = [];
	private bool _opened;
	/// <summary>
	/// Sets the order in which groups are enabled and reported; the names must match the cases in
	/// Enable.
	/// </summary>
	public static readonly string[] Groups =
	[
		"Motherboard", "Cpu", "Memory", "Gpu", "Controller", "Storage", "Psu", "Battery"
	];

	/// <param name="progress">Called with each step of a read, and with null when the read is done.</param>
	public SensorReader(ISet<string> skippedGroups, Action<string?> progress)
	{
		_progress = progress;
		_skippedGroups = skippedGroups;
		_computer = new Computer();
	}

	public List<SensorReading> Read()
	{
		if (!_opened)
		{
			// Groups that are not skipped are switched on after the computer opens.
			_progress("Open");
			_computer.Open();
			_opened = true;
			// Groups are switched on one at a time, after Open, and progress names each group
			// before it is enabled.
			foreach (string group in Groups)
			{
				if (!_skippedGroups.Contains(group))
				{
					_progress(group);
					Enable(group);
				}
			}
		}

		var readings = new List<SensorReading>();
		foreach (IHardware hardware in _computer.Hardware)
		{
			// Progress names the group of each root before its tree is updated.
			_progress(GroupOf(hardware.HardwareType));
			ReadHardware(hardware, hardware, readings);
		}

		_progress(null);
		return readings;
	}

	/// <summary>
	/// Switches one hardware group on.
	/// </summary>
	private void Enable(string group)
	{
		// A name with no case here is ignored.
		switch (group)
		{
		case "Motherboard": _computer.IsMotherboardEnabled = true; break;
		case "Cpu": _computer.IsCpuEnabled = true; break;
		case "Memory": _computer.IsMemoryEnabled = true; break;
		case "Gpu": _computer.IsGpuEnabled = true; break;
		case "Controller": _computer.IsControllerEnabled = true; break;
		case "Storage": _computer.IsStorageEnabled = true; break;
		case "Psu": _computer.IsPsuEnabled = true; break;
		case "Battery": _computer.IsBatteryEnabled = true; break;
		}
	}

	/// <summary>
	/// Maps a hardware type to the group that switches it on.
	/// </summary>
	public static string GroupOf(HardwareType type) => type switch
	{
		HardwareType.Cpu => "Cpu",
		HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "Gpu",
		HardwareType.Storage => "Storage",
		HardwareType.Motherboard or HardwareType.SuperIO => "Motherboard",
		HardwareType.Memory => "Memory",
		HardwareType.Psu => "Psu",
		HardwareType.Battery => "Battery",
		_ => "Controller",
	};

	private static ISensor? PickMain(ISensor[] temps, SensorCategory category)
	{
		// Example: a CPU with "CPU Package" at 0 and "Core Max" at 55 skips the invalid package
		// reading and returns Core Max. If no listed name has a valid value, the first valid
		// temperature of any name wins. If none is valid, the first temperature is returned
		// anyway, and null only when there are none.
		foreach (string name in category switch
		{
			SensorCategory.Cpu => CpuSensorNames,
			SensorCategory.Gpu => GpuSensorNames,
			_ => StorageSensorNames,
		})
		{
			var preferred = Array.Find(temps,
				s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) && IsValid(s.Value));
			if (preferred is not null)
			{
				return preferred;
			}
		}

		return Array.Find(temps, s => IsValid(s.Value)) ?? temps.FirstOrDefault();
	}

	private void ReadHardware(IHardware hardware, IHardware root, List<SensorReading> readings)
	{
		// If Update throws, this hardware and all its sub-hardware are left out of this read, and
		// the rest of the walk goes on.
		try
		{
			hardware.Update();
		}
		catch (Exception)
		{
			return;
		}

		// The category comes from the root, so sub-hardware is filed under the submenu of the part
		// it belongs to.
		SensorCategory category = CategoryOf(root.HardwareType);
		var temps = hardware.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToArray();

		// Only a CPU, GPU or storage root yields a single main reading. Its sub-hardware, and
		// every level of other hardware, list each temperature sensor.
		if (category != SensorCategory.Other && hardware == root)
		{
			string key = hardware.Identifier.ToString();
			// A remembered sensor is looked up by identifier only; if it is absent from this read,
			// main is null and this root adds no main reading.
			ISensor? main = _mainSensors.TryGetValue(key, out string? mainId)
				? Array.Find(temps, s => s.Identifier.ToString() == mainId)
				: PickMain(temps, category);
			if (main is not null)
			{
				// A freshly picked sensor is remembered only if its value is valid, so an invalid
				// fallback is shown but picked again on the next read.
				mainId ??= IsValid(main.Value) ? main.Identifier.ToString() : null;
				readings.Add(new SensorReading(main.Identifier.ToString(), hardware.Name,
					KindOf(hardware) + "  ·  " + main.Name, category, Finite(main.Value)));
				if (mainId is not null)
				{
					_mainSensors[key] = mainId;
				}
			}
		}
		else
		{
			foreach (var sensor in temps)
			{
				readings.Add(new SensorReading(sensor.Identifier.ToString(),
					hardware.Name + "  ·  " + sensor.Name, KindOf(root), category, Finite(sensor.Value)));
			}
		}

		foreach (IHardware sub in hardware.SubHardware)
		{
			ReadHardware(sub, root, readings);
		}
	}

	/// <summary>
	/// NaN and infinite values become null, the same as a missing value.
	/// </summary>
	private static float? Finite(float? value) => value is float number && !float.IsNaN(number) && !float.IsInfinity(number) ? number : null;
	private static bool IsValid(float? value)
	{
		return value is >= MinValid and <= MaxValid;
	}

	private static SensorCategory CategoryOf(HardwareType type) => type switch
	{
		HardwareType.Cpu => SensorCategory.Cpu,
		HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => SensorCategory.Gpu,
		HardwareType.Storage => SensorCategory.Storage,
		_ => SensorCategory.Other,
	};

	private static string KindOf(IHardware hardware) => hardware.HardwareType switch
	{
		HardwareType.Cpu => "CPU",
		HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "GPU",
		HardwareType.Storage => hardware.GetType().Name.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe"
			: hardware.GetType().Name.Contains("Ssd", StringComparison.OrdinalIgnoreCase) ? "SSD" : "Drive",
		HardwareType.Motherboard or HardwareType.SuperIO => "Motherboard",
		HardwareType.Memory => "Memory",
		var type => type.ToString(),
	};

	public void Dispose()
	{
		// Close is skipped when Read never opened the Computer.
		if (_opened)
		{
			_computer.Close();
		}
	}
}
