/*
 * Writes an object to an IDataStore as JSON and reads it back, catching serialization and store
 * errors so callers get a bool or a default instance instead of an exception.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class JsonHelpers
    {
        public static bool SaveJson<T>(IDataStore dataStore, T obj)
        {
            var jsonSaved = false;

            try
            {
                string data = JsonConvert.SerializeObject(obj);

                // An object that serializes to an empty JSON object is not written, but the method
                // still returns true.
                if (data != "{}")
                {
                    dataStore.Write(data);
                }

                jsonSaved = true;
            }
            catch
            {
                // ignored
            }

            return jsonSaved;
        }

        public static T LoadJson<T>(IDataStore dataStore) where T : class, new()
        {
            T ret = null;

            try
            {
                ret = JsonConvert.DeserializeObject<T>(dataStore.Read());
            }
            catch (System.Exception e)
            {
                var errorMessage = "TabHeaderList -- Read() failed  dataStore.Read() OR DeserializeObject()" + System.Environment.NewLine + "Exception: " + e.Message;
            }

            // A failed read, a failed parse and a stored JSON null all end here, so the caller
            // gets a fresh instance instead of null.
            if (null == ret)
            {
                ret = new T();
            }

            return ret;
        }
    }
}
