using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using GalaSoft.MvvmLight.Ioc;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Paths under the program data folder, from the path provider the host registered (directly,
    /// or through its data store provider).
    /// </summary>
    public static class GetPathProgData
    {
        public static string Logs(string fileName) => Paths.Logs(fileName);

        private static IPathProvider Paths =>
            SimpleIoc.Default.TryGetInstance(out IPathProvider paths) ? paths : SimpleIoc.Default.GetInstance<IDataStoreProvider>().GetPathProvider();
    }
}
