/*
 * Emits a Knockout observableArray entry for the bridge's object literal, with the same optional
 * two-way subscription as the base attribute.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableArrayAttribute : KoObservableAttribute
    {
        public override string GetString(string value, string target){
            return value + ":ko.observableArray()" + Subscribe(value,target) + ",\n";
        }
    }
}
