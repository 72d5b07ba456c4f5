/*
 * A string-keyed dictionary of dynamic values whose GetArgs builds a copy to send, letting
 * subclasses convert chosen entries and dropping null values.
 */
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LDArgs : Dictionary<string, dynamic>
    {
        public LDArgs()
        {
        }

        public LDArgs(IDictionary<string, dynamic> dictionary) : base(dictionary)
        {
        }

        /// <summary>
        /// Hides the base indexer so a missing key reads as null instead of throwing; code that
        /// holds the object as a plain Dictionary still gets the throwing indexer.
        /// </summary>
        public new dynamic this[string key]
        {
            get
            {
                return TryGetValue(key, out var val) ? val : null;
            }
            set => base[key] = value;
        }

        protected virtual void SerializeProperty(string key, ref IDictionary<string, dynamic> args)
        {
        }

        public IDictionary<string, dynamic> GetArgs()
        {
            IDictionary<string, dynamic> serializedArgs = new Dictionary<string, dynamic>();

            foreach (var key in Keys)
            {
                SerializeProperty(key, ref serializedArgs);
                // An override of SerializeProperty may add its own form of the key; with no
                // override, {a:1, b:null} yields {a:1}.
                if (serializedArgs.ContainsKey(key)) continue; // If it has been serialized - move on.

                if (this[key] != null)
                {
                    serializedArgs.Add(key, this[key]);
                }
            }

            return serializedArgs;
        }
    }
}
