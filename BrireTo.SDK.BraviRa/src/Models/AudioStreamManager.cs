/*
 * An empty model class with no state beyond a parameterless constructor.
 */
namespace BrireTo.SDK.BraviRa.Models
{
    public class AudioStreamManager
    {
        public AudioStreamManager()
        { }
    }
}
