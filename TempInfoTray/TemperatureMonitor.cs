using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TempInfoTray;

/// <summary>
/// Reads the sensors through a worker process (this program with <see cref="SensorWorker.Arg"/>),
/// so a driver that hangs cannot hang the tray: each <see cref="Poll"/> takes the worker's answer
/// or asks it for the next sample. When a sample gets no answer in good time, or the worker
/// exits, the group it was reading is skipped from then on and the worker is started again.
/// </summary>
internal sealed class TemperatureMonitor : IDisposable
{
	/// <summary>One slot a minute: the card's graph covers the last hour.</summary>
	public const int HistoryLength = 60;

	public static readonly TimeSpan SlotLength = TimeSpan.FromMinutes(1);

	private readonly string _workerPath;
	private readonly TimeSpan _answerTimeout;
	private readonly HashSet<string> _skipped = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, (List<float> Slots, long Last)> _history = [];
	/// <summary>
	/// OutputDataReceived fills this queue on a thread other than the one that calls Poll, so it
	/// has to be a concurrent queue.
	/// </summary>
	private readonly ConcurrentQueue<string> _answers = new();
	private Process? _worker;
	/// <summary>
	/// The stderr handler writes this field and Poll reads it. It is set between the worker's
	/// "reading &lt;group&gt;" line and its "done" line, so a non-null value means the worker was
	/// inside that group.
	/// </summary>
	private volatile string? _group;
	private DateTime? _askedAt;

	public TemperatureMonitor(string workerPath, TimeSpan answerTimeout)
	{
		_workerPath = workerPath;
		_answerTimeout = answerTimeout;
		StartWorker();
	}

	public IReadOnlyList<TempSensor> Sensors { get; private set; } = [];

	/// <summary>The readings of the latest sample, as the worker sent them.</summary>
	public IReadOnlyList<SensorReading> Readings { get; private set; } = [];

	/// <summary>A note for the card's footer once a group has been skipped.</summary>
	public string? Status { get; private set; }

	/// <summary>Takes the worker's answer, if any, then asks for the next sample; true when a sample arrived.</summary>
	public bool Poll()
	{
		bool sampled = false;
		while (_answers.TryDequeue(out string? answer))
		{
			Apply(JsonSerializer.Deserialize<List<SensorReading>>(answer) ?? [], DateTime.UtcNow);
			_askedAt = null;
			sampled = true;
		}

		// When nothing is outstanding, _askedAt is null, so the lifted subtraction gives null and
		// the comparison is false. An idle worker is then restarted only if it has exited.
		if (_worker!.HasExited || DateTime.UtcNow - _askedAt > _answerTimeout)
		{
			// A worker that hangs or dies inside a group gets that group passed as skipped to
			// every later worker.
			if (_group is { } group)
			{
				_skipped.Add(group);
				Status = $"{string.Join(", ", _skipped)} sensors stopped answering and are skipped.";
			}

			StopWorker();
			StartWorker();
		}

		// Only one request is outstanding at a time. An answer or a restart clears _askedAt, and
		// that lets the next request go out.
		if (_askedAt is null)
		{
			_askedAt = DateTime.UtcNow;
			_worker.StandardInput.WriteLine("sample");
		}

		return sampled;
	}

	/// <summary>Adds one sample: each reading's value goes into the slot of the minute it was taken.</summary>
	internal void Apply(IReadOnlyList<SensorReading> readings, DateTime now)
	{
		// This is the minute index counted from DateTime's epoch, so two samples taken in the same
		// minute share one slot.
		long slot = now.Ticks / SlotLength.Ticks;
		var sensors = new List<TempSensor>();
		foreach (SensorReading reading in readings)
		{
			if (!_history.TryGetValue(reading.Id, out var history))
			{
				// A new sensor starts one slot behind, so the padding below adds exactly one slot
				// for this reading.
				history = ([], slot - 1);
			}

			// Minutes with no sample stay NaN; a second sample in the same minute overwrites the slot.
			history.Slots.AddRange(Enumerable.Repeat(float.NaN, (int)Math.Max(0, Math.Min(slot - history.Last, HistoryLength))));
			// Only the newest HistoryLength slots are kept. The gap is capped at HistoryLength and
			// never goes negative. If Last is slot - 3, three slots are added: two NaN gaps and
			// this one. After the clock steps back, nothing is added and the latest slot is
			// overwritten.
			history.Slots.RemoveRange(0, Math.Max(0, history.Slots.Count - HistoryLength));
			if (reading.Value is float value)
			{
				history.Slots[history.Slots.Count - 1] = value;
			}

			// The tuple is a copy, so the new Last has to be stored back. The list inside it is
			// the same list.
			_history[reading.Id] = (history.Slots, slot);
			// NaN slots are ignored, so the average and maximum are null when the hour holds no
			// reading.
			float[] known = history.Slots.Where(v => !float.IsNaN(v)).ToArray();
			sensors.Add(new TempSensor(reading.Name, reading.Detail, reading.Value,
				known.Length > 0 ? known.Average() : null, known.Length > 0 ? known.Max() : null, history.Slots.ToArray()));
		}

		// Sensors lists only the sensors in this sample; _history still holds the slots of the
		// others.
		Sensors = sensors;
		Readings = readings;
	}

	private void StartWorker()
	{
		var info = new ProcessStartInfo(_workerPath)
		{
			Arguments = _skipped.Count == 0
				? SensorWorker.Arg
				: $"{SensorWorker.Arg} {SensorWorker.SkipArg} {string.Join(",", _skipped)}",
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = new UTF8Encoding(false),
			StandardErrorEncoding = new UTF8Encoding(false),
		};
		// These are cleared before the new worker starts, so a group left over from the old worker
		// is never blamed on it, and the next Poll asks it at once.
		_group = null;
		_askedAt = null;
		_worker = Process.Start(info) ?? throw new IOException("Could not start the sensor worker.");
		_worker.OutputDataReceived += (_, e) =>
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				_answers.Enqueue(e.Data!);
			}
		};
		_worker.ErrorDataReceived += (_, e) =>
		{
			if (e.Data is "done")
			{
				_group = null;
			}
			else if (e.Data?.StartsWith("reading ", StringComparison.Ordinal) == true)
			{
				_group = e.Data.Substring("reading ".Length);
			}
		};
		_worker.BeginOutputReadLine();
		_worker.BeginErrorReadLine();
	}

	private void StopWorker()
	{
		try
		{
			if (!_worker!.HasExited)
			{
				_worker.Kill();
			}
		}
		catch (InvalidOperationException)
		{
			// It exited meanwhile.
		}

		_worker!.Dispose();
		// Answers still queued from the stopped worker are dropped rather than applied after the
		// restart.
		while (_answers.TryDequeue(out _))
		{
		}
	}

	public void Dispose() => StopWorker();
}
