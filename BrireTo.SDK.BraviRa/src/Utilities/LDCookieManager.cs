/*
 * Gives a static cookie jar that any code can read but only this class or a subclass can set.
 */
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class LDCookieManager
    {
        static public ICookieJar CookieJar { get; protected set; }
    }
}
