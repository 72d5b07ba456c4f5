using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Serializes only the members whose filter attributes (TAttr, carrying a TValue) include a
    /// value the filter accepts; members without the attribute are kept when keepUnmarked is set.
    /// </summary>
    public class CustomContractResolver<TAttr, TValue> : DefaultContractResolver where TAttr : Attribute, IFilterAttribute<TValue>
    {
        private readonly Func<TValue, bool> _filter;
        private readonly bool _keepUnmarked;

        public CustomContractResolver(Func<TValue, bool> filter, bool keepUnmarked)
        {
            _filter = filter;
            _keepUnmarked = keepUnmarked;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization).Where(p =>
            {
                var marks = type.GetMember(p.UnderlyingName).SelectMany(m => m.GetCustomAttributes<TAttr>()).ToList();
                return marks.Count == 0 ? _keepUnmarked : marks.Any(a => _filter(a.Value));
            }).ToList();
        }
    }
}
