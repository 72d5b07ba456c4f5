/*
 * Emits an observable entry whose extender carries precision, an optional greaterThan bound and
 * optional units, plus the base two-way subscription.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableWithUnitsAttribute : KoObservableAttribute
    {
        public string units = "";
        public int precision = 1;
        public float greaterThan = float.PositiveInfinity;
        public override string GetString(string value, string target){
            var script = $"{value}:ko.observable(0).extend({{ precision: {precision}";
            // Infinite bounds, including the default, are left out; e.g. precision 2, greaterThan
            // 0.5 and units "dB" for Leq give Leq:ko.observable(0).extend({ precision: 2,
            // greaterThan: 0.5, units: 'dB' }), followed by a newline.
            if(!float.IsInfinity(greaterThan)){
                // Uses the invariant culture, so 0.5 is always written as "0.5"
                // whatever the current culture.
                script += string.Format(System.Globalization.CultureInfo.InvariantCulture, ", greaterThan: {0}",greaterThan);
            }
            if(!String.IsNullOrEmpty(units)){
                script+=", units: '" + units + "'";
            }
            script += " })" + Subscribe(value,target) + ",\n";
            return script;
        }
    }
}
