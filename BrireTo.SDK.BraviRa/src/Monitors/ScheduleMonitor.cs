/*
 * Runs a once-a-day meter clock check at a configured time of day, driven by persisted options. A
 * System.Threading.Timer fires AlarmCallback, which gives SyncClock to every monitor's
 * ScheduleTrigger and runs them all concurrently. SyncClock queries a connected meter's status and
 * system properties, computes the time the meter should show, and writes it back when the drift
 * exceeds a tolerance. Option changes rebuild or stop the timer, and _timer plus
 * _triggerTimeTotalMinutes are the shared state that decides whether a rebuild is needed.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TaskExtensions = BrireTo.SDK.LorvaDex.Extension.TaskExtensions;

namespace BrireTo.SDK.BraviRa.Monitors
{
    public class ScheduleMonitor : IDisposable
    {
        private readonly IEnumerable<IMonitor> _monitors;
        private readonly Utilities.KnownMeterManager _deviceManager;
        private readonly ILogProvider _logProvider;
        private readonly IDeviceInfoQueryService _deviceQuery;
        private readonly ILogFile _log;
        private readonly IPersistenceManager _options;

        private Timer _timer;
        /// <summary>
        /// Minute of the day, counted from midnight, that the current timer was built for;
        /// OptionsChangedAsync compares it with the stored option to avoid needless rebuilds.
        /// </summary>
        private int _triggerTimeTotalMinutes;
        private bool _disposedValue;

        private const int milliMicroFactor = 1000;
        
        public ScheduleMonitor(IEnumerable<IMonitor> monitors, 
            Utilities.KnownMeterManager devMan, 
            ILogProvider logProvider, 
            IDeviceInfoQueryService deviceInfoQueryService)
        {
            _monitors = monitors;
            _deviceManager = devMan;
            _logProvider = logProvider;
            _deviceQuery = deviceInfoQueryService;
            _log = _logProvider.GetLog(LogType.Connection);
            _options = devMan.PersistenceManager;
            // Subscribed before the first SetupAlarmClock call, so later option edits can start,
            // move or stop the alarm.
            _options.OptionsChanged += _options_OptionsChanged;

            SetupAlarmClock();
        }

        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            // The handler is synchronous, so the async restart is started without being awaited
            // and runs alongside the caller.
            TaskExtensions.SafeFireAndForget(OptionsChangedAsync());
        }

        private async Task OptionsChangedAsync()
        {
            if (_options.Get<bool>("Options", "SyncOnTimeOfDay")
                && (_options.Get<bool>("Options", "PushNicknameToUserField")
                    || _options.Get<bool>("Options", "SyncMeterTime")))
            {
                var syncTaskTotalMinutes = _options.Get<int>("Options", "SyncTimeTotalMinutes");
                // Rebuilds when no timer exists or the configured minute differs; an unchanged,
                // running timer is left alone.
                if (!(_timer != null && syncTaskTotalMinutes == _triggerTimeTotalMinutes))
                {
                    // The old timer is fully stopped before a new one is created, so two timers
                    // never both fire the sync.
                    await StopAlarmClock();
                    SetupAlarmClock();
                }
            }
            else
            {
                await StopAlarmClock();
            }
        }

        private void SetupAlarmClock()
        {
            if (_options.Get<bool>("Options", "SyncOnTimeOfDay"))
            {
                if (_options.Get<bool>("Options", "PushNicknameToUserField")
                    || _options.Get<bool>("Options", "SyncMeterTime"))
                {
                    _triggerTimeTotalMinutes = _options.Get<int>("Options", "SyncTimeTotalMinutes");
                    var triggerTimeSpan = DetermineTriggerDelay();
                    // First fire after the computed delay, then every 24 hours.
                    _timer = new Timer(AlarmCallback, this, triggerTimeSpan, TimeSpan.FromDays(1));
                    // A delay above 23h55m means the trigger time passed less than five minutes
                    // ago. Example: trigger 02:00, now 02:03 gives 23h57m, so the sync also runs
                    // immediately instead of waiting almost a full day.
                    if (triggerTimeSpan > (TimeSpan.FromDays(1) - TimeSpan.FromMinutes(5)))
                    {
                        AlarmCallback(this);
                    }
                }
            }
        }

        private TimeSpan DetermineTriggerDelay()
        {
            var syncTaskTimeOfDay = TimeSpan.FromMinutes(_triggerTimeTotalMinutes);
            var currentTimeOfDay = DateTime.Now.TimeOfDay;
            // Once today's trigger time has passed, the next day's is used. Example: trigger 120
            // (02:00), now 23:00 gives 02:00 + 24h − 23:00 = 3h. If now equals the trigger
            // exactly, the delay is zero.
            if (currentTimeOfDay > syncTaskTimeOfDay)
            {
                syncTaskTimeOfDay += TimeSpan.FromDays(1);
            }
            return syncTaskTimeOfDay - currentTimeOfDay;
        }

        private async Task StopAlarmClock()
        {
            if (_timer != null)
            {
                var handle = new Mutex();
                // Timer.Dispose(WaitHandle) signals the handle after any queued callbacks finish;
                // the wait runs on a pool thread so this method does not block its caller.
                _timer.Dispose(handle);
                await Task.Run(() => handle.WaitOne());
                _timer = null;
            }
        }

        private void AlarmCallback(object state)
        {
            TaskExtensions.SafeFireAndForget(Task.WhenAll(_monitors.Select(m => m.ScheduleTrigger(SyncClock))));
        }

        private async Task<bool> SyncClock(ILDConnection connection)
        {
            var didSecondTry = false;

            if (connection != null && _options.Get<bool>("Options", "SyncMeterTime"))
            {
                var entry = _deviceManager.GetEntry(connection.Id);
                _log.Write(LogLevel.Info, () => $"Checking if {entry.DisplayName}'s clock needs correction.");
                // The tolerance defaults to 5000 ms when the option is unset.
                long toleranceMs = _options.Get<int>("Options", "TimeSyncErrorToleranceMs", 5000);

                var endpoint = new Models.EndpointEntry(connection.Host, connection.Port, connection.IsSecure);
                _log.Write(LogLevel.Info, () => $"Getting status and properties from {entry.DisplayName}.");

                var status = await _deviceQuery.GetMeterStatus(endpoint.ToString(), endpoint.Secure, true);

                // A missing status or indicators value counts as 0, so the meter is treated as not
                // synced and the properties path runs.
                var indicators = (Indicator)((int?)status?["Status"]?["indicators"] ?? 0);
                if (!indicators.HasFlag(Indicator.ClockSynced))
                {
                    var properties = await _deviceQuery.GetProperties(endpoint.ToString(), endpoint.Secure, PropertyType.Sys, true);
                    if (properties["SysProperties"] != null)
                    {
                        // Half the recorded round trip stands in for the one-way delay, so the
                        // target is pushed forward by that much.
                        var timeVsPropertyReportLagMs = _deviceQuery.RoundTripMilliseconds[endpoint.ToString()] / 2;
                        var targetMeterMs = GetMeterTimeInfo((JObject)properties["SysProperties"], timeVsPropertyReportLagMs, entry.Type.IsFullSlm() || entry.Type.IsLegacyLxT());
                        // Seconds are scaled up and microseconds scaled down to milliseconds.
                        // Example: tv_sec 10 and tv_usec 250000 give 10250 ms.
                        var actualMeterMs = ((long?)status["Status"]["tv_sec"] ?? 0) * milliMicroFactor + ((long?)status["Status"]["tv_usec"] ?? 0) / milliMicroFactor;

                        // Only drift strictly beyond the tolerance triggers a write; equal drift
                        // is left alone.
                        if (Math.Abs(targetMeterMs - actualMeterMs) > toleranceMs)
                        {
                            _log.Write(LogLevel.Info, () => $"Need to correct {entry.DisplayName}'s clock.");
                            await _deviceQuery.SetMeterTime(endpoint.ToString(), endpoint.Secure, targetMeterMs);
                        }
                        else
                        {
                            _log.Write(LogLevel.Info, () => $"{entry.DisplayName}'s clock is not off by enough to need a sync.");
                        }
                    }
                    else
                    {
                        _log.Write(LogLevel.Info, () => $"Failed to get system properties from {entry.DisplayName}.");
                    }
                }
                else
                {
                    _log.Write(LogLevel.Info, () => $"{entry.DisplayName}'s clock is already synced via NTP or GPS.");
                }
            }

            return didSecondTry;
        }

        private long GetMeterTimeInfo(JObject systemProperties, long lagMs, bool hasTimeZone)
        {
            var tmzHrs = (int?)systemProperties["TAG_TIMEZONECORRECTION_HRS"] ?? 0;
            var tmzMin = (int?)systemProperties["TAG_TIMEZONECORRECTION_MIN"] ?? 0;

            _log.Write(LogLevel.Info, () => $"Timezone offset: {tmzHrs}:{tmzMin:00}, Lag Time: {lagMs}ms.");

            // Meters of these types get UTC plus their own stored offset; others get the PC's
            // local time and no offset.
            var tzOffset = hasTimeZone ? TimeSpan.FromHours(tmzHrs) + TimeSpan.FromMinutes(tmzMin) : TimeSpan.Zero;

            var stationNow = hasTimeZone ? DateTime.UtcNow : DateTime.Now;

            // Example: UTC 12:00:00, offset −5 h 0 min, lag 40 ms gives 07:00:00.040.
            var targetMeterTime = stationNow + tzOffset + TimeSpan.FromMilliseconds(lagMs);

            _log.Write(LogLevel.Info, () => $"PC Time: {DateTime.UtcNow}, Meter Time: {targetMeterTime}.");

            // Expressed as milliseconds since LDConstants.Epoch, the form compared against the
            // meter's reading and sent by SetMeterTime.
            var targetMeterMs = (long)(targetMeterTime - LDConstants.Epoch).TotalMilliseconds;

            return targetMeterMs;
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _options.OptionsChanged -= _options_OptionsChanged;
                    // Stopping is not awaited, so Dispose can return before the timer is confirmed
                    // stopped.
                    TaskExtensions.SafeFireAndForget(StopAlarmClock());
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }
}
