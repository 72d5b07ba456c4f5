/*
 * Exposes the Resources members through a class that Lang can construct with a public
 * parameterless constructor.
 */
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.MimeMex
{
    public class ResourceProxy : Resources
    {
        public ResourceProxy()
        {
        }
    }
}
