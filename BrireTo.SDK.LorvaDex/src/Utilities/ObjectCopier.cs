/*
 * Makes a deep copy of an object by serializing it and reading the result back. Types marked
 * serializable go through BinaryFormatter over a memory stream; all other types go through a
 * Json.NET round trip. A null source returns default(T).
 */
using Newtonsoft.Json;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class ObjectCopier
	{
		public static T Clone<T>(T source)
		{
			var ret = default(T);

			if (source !=  null)
			{
				if (typeof(T).IsSerializable)
				{
					IFormatter formatter = new BinaryFormatter();
					Stream stream = new MemoryStream();
					formatter.Serialize(stream, source);
					// The stream must be rewound after writing, or Deserialize would start reading
					// at the end of the data.
					stream.Seek(0, SeekOrigin.Begin);

					return (T)formatter.Deserialize(stream);
				}

				// The JSON round trip copies only what Json.NET serializes and can construct
				// again.
				ret = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
			}

			return ret;
		}
	}
}
