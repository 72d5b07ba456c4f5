/*
 * Marks a property to be exposed as a Knockout observable; the bridge calls GetString to emit the
 * object-literal entry, and Subscribe adds a write-back to C# through setProperty when TwoWay is
 * set.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableAttribute : Attribute
    {
        public bool TwoWay = false;
        public string Subscribe(string name, string target)
        {
            if(TwoWay){
                return $".subscribeFluent(function(v){{setProperty(\"{name}\", \"{target}\", v);}})";
            }
            return "";
        }
        public virtual string GetString(string value, string target){
            return value + ":ko.observable(0)" + Subscribe(value,target) + ",\n";
        }
    }
}
