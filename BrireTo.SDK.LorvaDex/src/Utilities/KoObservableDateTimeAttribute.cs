/*
 * Emits an observable entry with a datetime extender whose argument is format pasted in verbatim,
 * so format must hold JavaScript source such as a quoted string.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableDateTimeAttribute : KoObservableAttribute
    {
        public string format = "";
        public override string GetString(string value, string target){
            return value + ":ko.observable(0).extend({ datetime: " + format + "})" + Subscribe(value,target) + ",\n";
        }
    }
}
