/*
 * Settable job details: user, location, job description and note strings.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IGeneralInfo
    {
        string User { get; set; }
        string Location { get; set; }
        string JobDescription { get; set; }
        string Note { get; set; }
    }
}
