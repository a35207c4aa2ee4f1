using System.Text;
using System.Text.Json;

namespace TempInfoTray;

/// <summary>
/// One temperature reading.
/// <c>Detail</c> names the part and the quantity — "NVMe  ·  Composite
/// Temperature" — so the submenu says what each row measures.
/// </summary>
internal sealed record SensorReading(
	string Id, string Name, string Detail, SensorCategory Category, float? Value);

/// <summary>
/// Runs the sensor reader in its own process: each "sample" line on standard
/// input is answered with the readings as JSON on standard output, and
/// progress is written to standard error.
/// </summary>
internal static class SensorWorker
{
	public const string Arg = "--sensor-worker";
	public const string SkipArg = "--skip";

	/// The value after <c>--skip</c> is a comma-separated list of hardware
	/// groups that are left switched off.
	public static void Run(string[] args)
	{
		// Case-insensitive, so "--skip gpu,storage" matches the "Gpu" and "Storage" groups.
		var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int index = Array.IndexOf(args, SkipArg);
		// A trailing --skip with no value is ignored.
		if (index >= 0 && index + 1 < args.Length)
		{
			skip.UnionWith(args[index + 1].Split(',').Select(group => group.Trim()).Where(group => group.Length > 0));
		}

		// No byte-order mark, so the first line the parent reads is not prefixed by one.
		var utf8 = new UTF8Encoding(false);
		using var requests = new StreamReader(Console.OpenStandardInput(), utf8);
		using StreamWriter replies = new(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
		using var progress = new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true };
		using var reader = new SensorReader(skip, group => progress.WriteLine(
			group is null ? "done" : "reading " + group));
		// The loop ends when standard input closes. Lines other than "sample" are ignored.
		for (string? request = requests.ReadLine(); request is not null; request = requests.ReadLine())
		{
			if (request == "sample")
			{
				replies.WriteLine(JsonSerializer.Serialize(reader.Read()));
			}
		}
	}
}
