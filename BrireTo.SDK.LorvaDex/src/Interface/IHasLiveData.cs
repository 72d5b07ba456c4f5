/*
 * Exposes live data as an MvvmLight ObservableObject, so bindings receive its change
 * notifications.
 */
using GalaSoft.MvvmLight;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHasLiveData
    {
        ObservableObject LiveData { get; }
    }
}
