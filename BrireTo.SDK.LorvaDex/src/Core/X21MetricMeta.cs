using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Several instances may sit on one member, each naming the column for a given FileVersion;
    /// version 0 is the value used when none is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class ColumnOrderAttribute : Attribute
    {
        /// <summary>
        /// Column and FileVersion are fixed once built.
        /// </summary>
        public readonly uint Column, FileVersion;

        public ColumnOrderAttribute(uint column, uint version = 0)
        {
            this.Column = column;
            this.FileVersion = version;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class MetricIdAttribute : Attribute
    {
        public readonly MetricId MetricId;

        public MetricIdAttribute(MetricId metricId)
        {
            this.MetricId = metricId;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class ObaSizeAttribute : Attribute
    {
        public readonly uint ObaSize;

        public ObaSizeAttribute(uint obaSize)
        {
            ObaSize = obaSize;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class DataTypeAttribute : Attribute
    {
        public readonly Type DataType;

        public DataTypeAttribute(Type dataType)
        {
            this.DataType = dataType;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class TimeHistoryFlagsBank : Attribute
    {
        public uint Bank = 1;

        public TimeHistoryFlagsBank(uint bank = 1)
        {
            Bank = bank;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class TimeHistDataItem : Attribute
    {
        public string PropertyName = "";

        public TimeHistDataItem(string propertyName)
        {
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// Custom class to add meta data to X21Metric enum.
    /// </summary>
    public class X21MetricMeta
    {
        /// <summary>
        /// The unit depends on the column type: characters for text, bits for blob.
        /// </summary>
        public uint Length { get; }                 // Number of characters in SQLite database (for columns of type 'text') or number of bits (for columns of type 'blob')
        public uint Column { get; set; }            // Column (in X21 meter) containing the metric data.
        public string Header { get; }               // CSV header
        public bool IsMetric { get; }               // Whether this is a metric (checkbox to be displayed) vs usually a text item
        public MetricId Id { get; }                 // Unique id assigned to each metric
        public bool IsLinear { get; }               // Whether this metric is listed in the Linear Graph Settings page
        public string Units { get; }                // Unit of measure, if any (back-up Vibration File)
        /// <summary>
        /// Defaults to 1; only metrics that span several CSV columns need a larger count.
        /// </summary>
        public uint ColumnCount { get; set; }       // For Metrics that take up multiple columns in a CSV file
        public bool Adjustable { get; set; }        // For Metric WF Graph Settings
        public Type DataType { get; set; }          // The underlying .NET data type returned when this metric is used instead of a more specific enumeration; allows for special casting.
        /// <summary>
        /// -1 means no list position has been assigned yet.
        /// </summary>
        public int MetricListIndex { get; set; } = -1;

        /// <summary>
        /// Only Column, ColumnCount, Adjustable, DataType and MetricListIndex can change after
        /// construction.
        /// </summary>
        public X21MetricMeta(uint length, uint column, string header, MetricId id, bool isMetric, bool isLinear, string units, bool adjustable, Type dataType = null, uint columnCount = 1)
        {
            Length = length;
            Column = column;
            Header = header;
            Id = id;
            IsMetric = isMetric;
            IsLinear = isLinear;
            Units = units;
            ColumnCount = columnCount;
            // With no explicit type, metrics default to float and text items to string.
            DataType = dataType != null ? dataType : (isMetric ? typeof(float) : typeof(string));
            Adjustable = adjustable;
        }

        public override string ToString()
        {
            // Gives "Header @ Column : IsMetric", e.g. "LAeq @ 12 : True".
            return string.Format("{0} @ {1} : {2}", Header, Column, IsMetric);
        }
    }
}
