using System;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Marks a settings field as belonging to the meters of one type; may be given once per type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class SupportedAttribute : Attribute, IFilterAttribute<MeterType>
    {
        public MeterType Value { get; }

        public SupportedAttribute(MeterType meterType)
        {
            Value = meterType;
        }
    }

    /// <summary>
    /// Marks a record property as a metric the user may pick for display.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DisplayableMetricAttribute : Attribute
    {
    }

    /// <summary>
    /// One value of an enum offered for selection.
    /// </summary>
    public class EnumValueSelection<T> where T : Enum
    {
        public T Value { get; set; }

        public EnumValueSelection(T value)
        {
            Value = value;
        }
    }
}
