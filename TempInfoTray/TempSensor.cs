namespace TempInfoTray;

/// <summary>
/// One sensor as the card draws it: its latest value, and the average and maximum over its
/// <see cref="History"/> slots, oldest first, NaN for a slot with no reading.
/// </summary>
internal sealed record TempSensor(
	string Name, string Detail, float? Current, float? Average, float? Maximum, IReadOnlyList<float> History);
