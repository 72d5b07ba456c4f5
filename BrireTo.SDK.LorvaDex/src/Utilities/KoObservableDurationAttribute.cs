/*
 * Same as the datetime variant but with a duration extender; format is inserted verbatim as
 * JavaScript source.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableDurationAttribute : KoObservableAttribute
    {
        public string format = "";
        public override string GetString(string value, string target){
            return value + ":ko.observable(0).extend({ duration: " + format + "})" + Subscribe(value,target) + ",\n";
        }
    }
}
