/*
 * Keeps at most an hour and at most 512 battery samples, ordered by monotonic elapsed time and
 * flagged where continuity breaks. It estimates the drain rate from the newest unbroken run on
 * battery. A backward clock jump clears all samples.
 */
namespace ecomode;

// Adjacent samples across a monotonic-clock jump are outside the drain
// estimate. Within a continuous interval, only elapsed time proves a lasting
// drop; one percentage point is not a useful signal.
internal sealed record BatterySample(TimeSpan Elapsed, DateTimeOffset Time, BatterySnapshot Battery,
	bool EcoOn, bool BreakBefore);

internal sealed class BatteryHistory
{
	private readonly List<BatterySample> _samples = [];
	private bool _breakNext;

	internal IReadOnlyList<BatterySample> Samples => _samples;

	internal void Break() => _breakNext = true;

	internal void Add(TimeSpan elapsed, DateTimeOffset time, BatterySnapshot battery, bool ecoOn)
	{
		var newest = _samples.LastOrDefault();
		if (newest is not null && elapsed < newest.Elapsed)
		{
			_samples.Clear();
			newest = null;
		}

		// A gap over two minutes, a change of source or battery presence, or a missing percentage
		// starts a new run.
		var interruptedBefore = _breakNext || newest is not null && (
			elapsed - newest.Elapsed > TimeSpan.FromMinutes(2) ||
			newest.Battery.Connection != battery.Connection ||
			newest.Battery.HasBattery != battery.HasBattery ||
			newest.Battery.Percent is null || battery.Percent is null);
		_breakNext = false;
		var sample = new BatterySample(elapsed, time, battery, ecoOn, interruptedBefore);
		if (newest is not null && newest.Elapsed == elapsed)
			_samples[^1] = sample with { BreakBefore = newest.BreakBefore || interruptedBefore };
		else
			_samples.Add(sample);
		_samples.RemoveAll(value => elapsed - value.Elapsed > TimeSpan.FromHours(1));
		while (_samples.Count > 512) _samples.RemoveAt(0);
	}

	internal double? DrainPercentPerHour
	{
		get
		{
			if (_samples is not [.., { } last] ||
				last.Battery is not { HasBattery: true, Connection: PowerConnection.Battery,
					Charging: false, Percent: { } lastPercent })
				return null;

			var later = last;
			// The walk stops at a break, a sample more than 15 minutes older than the last, one
			// not discharging, or a lower percentage than its successor; for 80% at 0 and 79% at
			// 12 minutes, loss 1 over 0.2 hours gives 5 per hour.
			for (var index = _samples.Count - 2; index >= 0; index--)
			{
				var earlier = _samples[index];
				if (later.BreakBefore || last.Elapsed - earlier.Elapsed > TimeSpan.FromMinutes(15) ||
					earlier.Battery is not
					{
						HasBattery: true, Connection: PowerConnection.Battery,
						Charging: false, Percent: { } earlierPercent
					} ||
					earlierPercent < (later.Battery.Percent ?? 0))
					break;

				later = earlier;
			}

			var hours = (last.Elapsed - later.Elapsed).TotalHours;
			var loss = (later.Battery.Percent ?? lastPercent) - lastPercent;
			// Spans under five minutes or without loss give null.
			return hours >= 5 / 60.0 && loss > 0 ? loss / hours : null;
		}
	}
}
