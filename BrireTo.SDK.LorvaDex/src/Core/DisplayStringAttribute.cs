/*
 * Attributes that tag enum fields and other members with strings or flags. DisplayStringAttribute
 * holds a string and a DisplayStringType. Each subclass fixes that type and only passes its string
 * on. The two flag attributes hold one bool each, true by default.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// AllowMultiple lets one member carry several display strings, each marked with its own
    /// DisplayStringType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
    public class DisplayStringAttribute : Attribute
    {
        /// <summary>
        /// Public field, so code that reads the attribute gets the string directly. It is empty
        /// when no name is given.
        /// </summary>
        public string Name = "";
        public DisplayStringType Type;

        /// <summary>
        /// Both arguments are optional, so a bare [DisplayString] tags a member with an empty
        /// DisplayString entry.
        /// </summary>
        public DisplayStringAttribute(string name = "", DisplayStringType type = DisplayStringType.DisplayString)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>
    /// This subclass may be placed only on fields. Its AttributeUsage does not set AllowMultiple,
    /// so a field can have at most one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DefaultValueStringAttribute : DisplayStringAttribute
    {
        /// <summary>
        /// The string is stored in the inherited Name, with its type fixed to Default.
        /// </summary>
        public DefaultValueStringAttribute(string value = "") : base(value, DisplayStringType.Default)
        { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ShortDisplayStringAttribute : DisplayStringAttribute
    {
        public ShortDisplayStringAttribute(string value = "") : base(value, DisplayStringType.ShortDisplayString)
        { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ConnectionStringAttribute : DisplayStringAttribute
    {
        public ConnectionStringAttribute(string name = "") : base(name, DisplayStringType.ConnectionString)
        { }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisplayUnitsAttribute : DisplayStringAttribute
    {
        /// <summary>
        /// The units text goes into Name, with the type fixed to ScientificUnits.
        /// </summary>
        public DisplayUnitsAttribute(string units = "") : base(units, DisplayStringType.ScientificUnits)
        { }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class IncludeInLinearGraph : Attribute
    {
        /// <summary>
        /// True unless the constructor is given false, so [IncludeInLinearGraph] alone marks a
        /// member as included.
        /// </summary>
        public bool Include = true;

        public IncludeInLinearGraph(bool include = true)
        {
            Include = include;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class EditBandAdjustableAttribute : Attribute
    {
        /// <summary>
        /// True unless the constructor is given false.
        /// </summary>
        public bool Adjustable = true;

        public EditBandAdjustableAttribute(bool adjustable = true)
        {
            Adjustable = adjustable;
        }
    }

}
