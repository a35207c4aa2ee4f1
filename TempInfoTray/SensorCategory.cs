namespace TempInfoTray;

/// <summary>Which submenu a sensor belongs in.</summary>
internal enum SensorCategory
{
	Cpu,
	Gpu,
	Storage,
	/// <summary>
	/// Catch-all for sensors outside the CPU, GPU and storage submenus.
	/// </summary>
	Other,
}
