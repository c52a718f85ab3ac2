/*
 * Gives UTC time from IActivationService, asking it at most once per ten minutes and adding
 * stopwatch time in between.
 */
using Evnelor.Translator.Common;
using System;
using System.Diagnostics;

namespace Evnelor.Translator.Services
{
	public class ActualTimeHolder
	{
		private readonly Stopwatch _stopwatch = new Stopwatch();

		private const int CheckIntervalInMinutes = 10;

		private DateTime? _lastValidatedUtcTime;

		public DateTime GetActualUtcTime()
		{
			if (_lastValidatedUtcTime.HasValue && _stopwatch.IsRunning && _stopwatch.Elapsed.TotalMinutes < CheckIntervalInMinutes)
			{
				// Example: validated at 12:00:00, a call 3 minutes later returns 12:03:00 without
				// the service.
				return _lastValidatedUtcTime.Value.AddMilliseconds(_stopwatch.ElapsedMilliseconds);
			}
			// With no service registered, the local clock is returned and nothing is cached.
			DateTime result = DateTime.UtcNow;
			IActivationService activationService = GSP.Get<IActivationService>();
			if (activationService != null)
			{
				result = activationService.GetActualUtcTime();
				_lastValidatedUtcTime = result;
				_stopwatch.Restart();
			}
			return result;
		}
	}
}
