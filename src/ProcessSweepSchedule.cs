/*
 * Allows a sweep at most once per minute of elapsed time and forgets the last sweep while
 * disabled; force or a backward clock jump allows one at once.
 */
namespace ecomode;

internal sealed class ProcessSweepSchedule
{
	private TimeSpan? _lastSweep;

	internal bool Due(TimeSpan elapsed, bool enabled, bool force = false)
	{
		if (!enabled)
		{
			_lastSweep = null;
			return false;
		}

		if (!force && _lastSweep is { } previous && elapsed >= previous && elapsed - previous < TimeSpan.FromMinutes(1))
			return false;

		_lastSweep = elapsed;
		return true;
	}

	internal void Mark(TimeSpan elapsed) => _lastSweep = elapsed;
}
