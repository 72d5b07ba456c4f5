using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Finds one top-level section of a JSON data file without reading the whole file: the header
    /// sections from the start, the footer sections from the end. The stream is left open.
    /// </summary>
    public static class FindingFunctions
    {
        private const int TailChunk = 64 * 1024;

        /// <summary>
        /// The object under the top-level key, read from the start of the stream; null when the
        /// key is not met before the end or before text that is not JSON.
        /// </summary>
        public static JObject FindJObjectFromStart(Stream stream, string key)
        {
            stream.Position = 0;
            var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 4096, true));
            try
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName && reader.Depth == 1)
                    {
                        bool found = (string)reader.Value == key;
                        reader.Read();
                        if (found)
                        {
                            return reader.TokenType == JsonToken.StartObject ? JObject.Load(reader) : null;
                        }
                        reader.Skip();
                    }
                }
            }
            catch (JsonReaderException)
            {
            }
            return null;
        }

        /// <summary>
        /// The object under the last occurrence of the key, searched from the end of the stream
        /// in growing chunks. inf and nan are read as -99.9, as in the footer of a full
        /// translation. Throws when the key is not there or its object is cut off (an incomplete
        /// file).
        /// </summary>
        public static JObject FindJObjectFromEnd(Stream stream, string key)
        {
            string marker = "\"" + key + "\"";
            for (long size = Math.Min(TailChunk, stream.Length); ; size = Math.Min(size * 2, stream.Length))
            {
                stream.Position = stream.Length - size;
                var bytes = new byte[size];
                int read = 0;
                while (read < size)
                {
                    int n = stream.Read(bytes, read, (int)size - read);
                    if (n <= 0) break;
                    read += n;
                }
                string text = Encoding.UTF8.GetString(bytes, 0, read);
                for (int at = text.LastIndexOf(marker, StringComparison.Ordinal); at >= 0; at = at > 0 ? text.LastIndexOf(marker, at - 1, StringComparison.Ordinal) : -1)
                {
                    string rest = text.Substring(at + marker.Length).TrimStart();
                    if (rest.StartsWith(":"))
                    {
                        rest = rest.Substring(1).Replace("inf", "-99.9").Replace("nan", "-99.9");
                        return JObject.Load(new JsonTextReader(new StringReader(rest)));
                    }
                }
                if (size == stream.Length)
                {
                    throw new InvalidDataException($"No {marker} section at the end of the file");
                }
            }
        }
    }
}
