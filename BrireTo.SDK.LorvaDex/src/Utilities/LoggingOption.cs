/*
 * Pairs a selectable LogType with a localized tooltip taken from its value and a nested selectable
 * LogLevel.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LoggingOption : EnumValueSelection<LogType>
    {
        public string ToolTip { get => Value.GetLocalizedDisplayString(true, DisplayStringType.Tooltip); }
        public EnumValueSelection<LogLevel> Level { get; set; }

        public LoggingOption(LogType type) : base(type)
        {
        }
    }
}
