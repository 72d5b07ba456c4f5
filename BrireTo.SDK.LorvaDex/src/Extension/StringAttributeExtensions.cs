/*
 * Turns enum values and named members into display text by reading DisplayStringAttribute entries
 * filtered by a DisplayStringType, and can then look that text up in the resource table. Every
 * overload resolves a MemberInfo through GetMember and ends in the MemberInfo versions, so the
 * lookup order lives in one place: the member's attribute, then the declaring type's attribute,
 * then the member name. The localized path uses the display text as a resource key for
 * Resources.ResourceManager with Resources.Culture. Connection strings, default values and units
 * are the same lookup with a fixed DisplayStringType.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class StringAttributeExtensions
    {

        public static String GetDisplayString(this Object obj,String name,Boolean fallbackToFieldName=true, DisplayStringType type=DisplayStringType.DisplayString)
        {
           // GetMember can return several members for an overloaded name, and only the first is
           // used; an unknown name gives null, which the MemberInfo overload turns into an empty
           // string.
           return obj.GetType().GetMember(name).FirstOrDefault().GetDisplayString(fallbackToFieldName, type);
        }
        public static String GetDisplayString(this Enum value, Boolean fallbackToFieldName = true, DisplayStringType type=DisplayStringType.DisplayString)
        {
           // An enum value is found by its ToString text. A value with no named member, such as an
           // undefined number whose text is just digits, matches nothing and yields an empty
           // string.
           return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDisplayString(fallbackToFieldName, type);
        }
        public static String GetDisplayString(this MemberInfo mem, Boolean fallbackToFieldName = true, DisplayStringType type=DisplayStringType.DisplayString)
        {

            String result = String.Empty;

            if (mem != null)
            {

                // Check for a member attribute
                DisplayStringAttribute attr = mem.GetCustomAttributes<DisplayStringAttribute>().FirstOrDefault(a => a.Type == type);
                if (attr != null)
                {
                    result = attr.Name;
                }

                else if (type == DisplayStringType.Default)
                {
                    // Default strings never fall back to the type attribute or the member name.
                    // GetDefaultValueString therefore returns empty when the member has no Default
                    // attribute, even though it passes true for the fallback.
                    result = String.Empty;
                }
                // If that fails, check the type attributes
                else
                {
                    // A type-level attribute covers every member of that type. For example, one
                    // ConnectionString attribute on an enum gives the same text for all of its
                    // values.
                    DisplayStringAttribute typeAttr = mem.DeclaringType.GetCustomAttributes<DisplayStringAttribute>().FirstOrDefault(a => a.Type == type);
                    if (typeAttr != null)
                    {
                        result = typeAttr.Name;
                    }
                    // Otherwise go with the name fallback
                    else if (fallbackToFieldName)
                    {
                        result = mem.Name;
                    }
                }
            }

            return result;
        }


        public static String GetLocalizedDisplayString<T>(this T value, Boolean fallbackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString) where T  : Enum 
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetLocalizedDisplayString(fallbackToFieldName, type);
        }
        public static String GetLocalizedDisplayString(this Type t,object value, Boolean fallbackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
           return t.GetMember(value.ToString()).FirstOrDefault().GetLocalizedDisplayString(fallbackToFieldName,type);
        }

        public static String GetLocalizedDisplayString(this Object obj,String name, Boolean fallbackToFieldName = true, DisplayStringType type = DisplayStringType.DisplayString)
        {
            return obj.GetType().GetMember(name).FirstOrDefault().GetLocalizedDisplayString(fallbackToFieldName, type);
        }

        /// <summary>
        /// Returns null rather than empty when no display string was found, so callers may get null
        /// here where GetDisplayString would give empty.
        /// </summary>
        public static String GetLocalizedDisplayString(this MemberInfo value,Boolean fallbackToFieldName = true, DisplayStringType type=DisplayStringType.DisplayString)
        {
              // Get the string to begin with
              String s = value.GetDisplayString(fallbackToFieldName,type);

              String ret = null;

            // Get the localized version
            if (!String.IsNullOrEmpty(s))
            {
                try
                {
                    // The display string itself is the resource key. A missing key, an empty entry
                    // or a thrown lookup all leave the untranslated display string.
                    ret = Resources.ResourceManager.GetString(s, Resources.Culture);
                }
                catch
                {
                    ret = s;
                }
                if (String.IsNullOrEmpty(ret))
                {
                    ret = s;
                }
            }
            return ret;
        }

        public static String GetConnectionString(this Enum value)
        {
            return value.GetDisplayString(true,DisplayStringType.ConnectionString);
        }

        public static String GetDefaultValueString(this Enum value)
        {
            return value.GetDisplayString(true,DisplayStringType.Default);
        }


        public static String GetLocalizedUnits(this Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetLocalizedUnits();
        }

        public static String GetDisplayUnits(this Enum value)
        {
            return value.GetType().GetMember(value.ToString()).FirstOrDefault().GetDisplayUnits();
        }

        public static String GetLocalizedUnits(this object obj, String name)
        {
            // A null object or a name with no matching member yields the name itself. An empty
            // units string does too, because the localized lookup then returns null.
            return obj?.GetType()?.GetMember(name)?.FirstOrDefault()?.GetLocalizedDisplayString(true,DisplayStringType.ScientificUnits)??name;
        }

        public static String GetDisplayUnits(this object obj, String name)
        {
            return obj?.GetType()?.GetMember(name)?.FirstOrDefault()?.GetDisplayUnits() ?? name;
        }

        public static String GetLocalizedUnits(this MemberInfo mem)
        {
            return mem.GetLocalizedDisplayString(true,DisplayStringType.ScientificUnits);
        }
        public static String GetDisplayUnits(this MemberInfo value)
        {
            return value.GetDisplayString(true,DisplayStringType.ScientificUnits);
        }

    }
}
