/*
 * Presents the summary of one SlmRecord for a report. Most properties read and write the record
 * directly, so setting them changes the record. The pre- and post-calibration data is fetched once
 * in the constructor. That data feeds the calibration times and CalDeviation.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class SummaryDefinition
    {
        private SlmRecord model;
        private Calibration _preCal, _postCal;

        public SummaryDefinition(SlmRecord record)
        {
            model = record;
            // A calibration whose type is InvalidHme is dropped to null. This makes PreCalTime or
            // PostCalTime 0.0 and CalDeviation NaN.
            _preCal = model.GetPreCalData();
            _postCal = model.GetPostCalData();
            if (_preCal.CalibrationType == CalibrationType.InvalidHme)
                _preCal = null;
            if (_postCal.CalibrationType == CalibrationType.InvalidHme)
                _postCal = null;
        }

        public string MeterFileName
        {
            get => model.DataFileName;
            set => model.DataFileName = value;
        }

        public string PCFileName
        {
            get => model.LdbinFileName;
            set => model.LdbinFileName = value;
        }

        public string Model
        {
            get => model.Model;
            set => model.Model = value;
        }

        public string SerialNumber
        {
            get => model.SerialNumber;
            set => model.SerialNumber = value;
        }

        public string Firmware
        {
            get => model.FwVersion;
            set => model.FwVersion = value;
        }

        /// <summary>
        /// Held only by this object and never written to the record.
        /// </summary>
        public string Software { get; set; }

        public string User
        {
            get => model.User;
            set => model.User = value;
        }

        public string Description
        {
            get => model.JobDescription;
            set => model.JobDescription = value;
        }

        public string Location
        {
            get => model.Location;
            set => model.Location = value;
        }

        public string Note
        {
            get => model.GenInfoNote;
            set => model.GenInfoNote = value;
        }

        public double StartTime
        {
            get => model.StartTime;
            // The setters cast to long, which drops any fraction: 12.9 is stored as 12.
            set => model.StartTime = (long)value;
        }

        /// <summary>
        /// Read-only sum of run time and pause time, for example 3600 + 120 = 3720.
        /// </summary>
        public float Duration => model.RunTime + model.PauseTime;

        public double EndTime
        {
            get => model.EndTime;
            set => model.EndTime = (long)value;
        }

        public double RunTime
        {
            get => model.RunTime;
            set => model.RunTime = (long)value;
        }

        public double PauseTime
        {
            get => model.PauseTime;
            set => model.PauseTime = (long)value;
        }
        /// <summary>
        /// Seconds from LDConstants.Epoch to the calibration date-time, or 0.0 when that
        /// calibration was discarded.
        /// </summary>
        public double PreCalTime => (_preCal?.GetCalDateTime() - LDConstants.Epoch)?.TotalSeconds ?? 0.0;
        public double PostCalTime => (_postCal?.GetCalDateTime() - LDConstants.Epoch)?.TotalSeconds ?? 0.0;

        /// <summary>
        /// NaN unless both calibrations exist. If the post calibration is a session log, its offset
        /// is used alone. Otherwise, if the pre calibration is not a session log, the result is
        /// post minus pre: 0.5 - 0.2 = 0.3. If only the pre calibration is a session log, it stays
        /// NaN.
        /// </summary>
        public double CalDeviation
        {
            get
            {
                double deviation = double.NaN;
                if (_preCal != null && _postCal != null)
                {
                    if (_postCal.SessionLog)
                        deviation = _postCal.CalibrationOffset;
                    else if (!_preCal.SessionLog)
                        deviation = _postCal.CalibrationOffset - _preCal.CalibrationOffset;
                }
                return deviation;
            }
        }
    }
}
