/*
 * Exercises host-side SDK services against a throwaway folder under the system temp path. Each
 * test instance creates a unique root and a FileDataStoreProvider over it, and Dispose deletes the
 * folder and restores the LogFileStd folder captured at construction. The tests cover options
 * persistence and change notification across two managers, JSON save and load, manual lookup from
 * a versioned index, HTML token localization, the JavaScript bridge, PDF saving through
 * SimpleIoc-registered helpers, command-line parsing and cross-thread mutex ownership. Some tests
 * touch process-wide state, such as SimpleIoc.Default, the shared temp folder and named mutexes,
 * and use fresh GUID names there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests
{
    public class HostServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own empty root
        /// named brireto- followed by 32 hex digits.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "brireto-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// LogFileStd.Folder is read through the type, so it is shared by the whole run; its value
        /// is captured here and written back in Dispose.
        /// </summary>
        private readonly string _oldLogs = LogFileStd.Folder;
        private readonly FileDataStoreProvider _dsp;

        public HostServiceTests()
        {
            // The root must exist before the provider is built on it, and Directory.Delete in
            // Dispose throws on a missing folder.
            Directory.CreateDirectory(_root);
            _dsp = new FileDataStoreProvider(_root);
        }

        public void Dispose()
        {
            LogFileStd.Folder = _oldLogs;
            // The recursive delete removes everything a test wrote under the root, such as option
            // files and HTML string tables.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Builds an environment over this test's data store with a no-op file-system helper. The
        /// tests pass "app" as the first argument, followed by flags and named arguments.
        /// </summary>
        private LDEnvironment Env(params string[] args) => new LDEnvironment(_dsp, new NoOpFileSystemHelper(), args);

        /// <summary>
        /// Runs dispatched work at once on the calling thread and returns any result as an already
        /// completed task, so no UI message loop is needed.
        /// </summary>
        private class InlineDispatcher : IDispatcherHelper
        {
            public Task<T> CheckBeginInvokeOnUi<T>(Func<T> func) => Task.FromResult(func());
            public void CheckBeginInvokeOnUi(Action action) => action();
        }

        /// <summary>
        /// Records the last path it was asked to open instead of launching a viewer, so the test
        /// can compare that path with the saved file's path.
        /// </summary>
        private class PdfViewer : IOpenPDF
        {
            public string Opened;
            public void OpenPDF(string path) => Opened = path;
        }

        /// <summary>
        /// Model object injected into the bridge. Add and Echo cover synchronous and asynchronous
        /// calls, and Level is a two-way observable that is set through set_Level. The test expects
        /// the -99.9 entry in Levels to reach the page as null.
        /// </summary>
        public class Gauge
        {
            public int Add(int a, int b) => a + b;
            public async Task<string> Echo(string text) { await Task.Yield(); return text + "!"; }
            [KoObservable(TwoWay = true)]
            public int Level { get; set; }
            [JsonFloatConversion]
            public float[] Levels { get; set; } = { 1.5f, -99.9f, 40f };
        }

        /// <summary>
        /// Captures the first script the bridge evaluates. TrySetResult ignores later evaluations
        /// instead of throwing, and the test awaits Evaluated for the property push.
        /// </summary>
        private class Bridge : JavascriptBridgeBase
        {
            public readonly TaskCompletionSource<string> Evaluated = new TaskCompletionSource<string>();
            protected override Task EvaluateScript(string script) { Evaluated.TrySetResult(script); return Task.CompletedTask; }
        }

        [Fact]
        public async Task OptionsPersistAndNotifyAndCorruptFileIsSetAside()
        {
            // Seeds the options file with invalid JSON before any manager exists, so the first
            // manager has to set it aside as BadOptions.json with its text unchanged.
            var path = _dsp.GetPathProvider().OptionsFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ not json");
            using var first = new OptionsFileManager(_dsp, Env("app"));
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "BadOptions.json")));
            // Section names are slash-separated paths. The second manager reads this value back as
            // "options/metrics" and "x21", which shows that lookups ignore case.
            first.Set("Options/Metrics", "X21", 3);
            first.Set("Options", "Delete", true);
            // Deleting with lowercase "delete" is expected to remove the "Delete" value, so the
            // second manager's TryGet then fails.
            first.DeleteSubkeyValue("Options", "delete");
            // A missing key on the way finds nothing, neither its parent's value nor its section.
            first.Set("Display", "Decimals", 3);
            Assert.Equal(-1, first.Get("Display/Missing", "Decimals", -1));
            // Deleting the subkeys of a missing path must leave the existing Display section
            // intact, which the next assertion checks.
            first.DeleteAllSubkeys("Display/Missing");
            Assert.Equal(3, first.Get("Display", "Decimals", -1));
            // Completes only on a change that carries the ConfigFolder flag; other notifications,
            // such as those from this manager's own writes, are ignored.
            var changed = new TaskCompletionSource<OptionChangeType>();
            first.OptionsChanged += (s, e) => { if (e.HasFlag(OptionChangeType.ConfigFolder)) changed.TrySetResult(e); };

            // A second manager on the same data store sees values the first one set, which shows
            // that Set writes through to the file.
            using var second = new OptionsFileManager(_dsp, Env("app"));
            Assert.Equal(3, second.Get("options/metrics", "x21", 0));
            Assert.False(second.TryGet("Options", "Delete", out bool _));
            // A file written by this code is expected to report version "4.8.1".
            Assert.Equal("4.8.1", second.OptionsFileVersion);
            await Task.Delay(1000); // lets the first manager's refresh from its own writes finish
            // The first manager must pick up this write through the shared file and raise
            // OptionsChanged with the ConfigFolder flag.
            second.Set("Options", "ConfigFolder", _root);
            // Waits up to 10 s; if the delay finishes first, WhenAny returns the delay task and
            // Assert.Same fails.
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(10000)));
            // Once notified, the first manager returns the value that the other manager wrote.
            Assert.Equal(_root, first.Get("Options", "ConfigFolder", ""));
        }

        [Fact]
        public void JsonIsSavedAndMissingFileLoadsEmpty()
        {
            // SaveJson returns true on success, and the list round-trips through the data store's
            // Misc path.
            Assert.True(JsonHelpers.SaveJson(_dsp.Misc("projectList.json"), new List<ProjectEntry> { new ProjectEntry { Id = 4, Name = "A" } }));
            Assert.Equal(4, JsonHelpers.LoadJson<List<ProjectEntry>>(_dsp.Misc("projectList.json")).Single().Id);
            // A file that does not exist loads as an empty list rather than null or an exception.
            Assert.Empty(JsonHelpers.LoadJson<List<ProjectEntry>>(_dsp.Misc("missing.json")));
        }

        [Fact]
        public void ManualNamesComeFromTheVersionedFileIndex()
        {
            // An absolute file name is stored in the index as is and must come back unchanged, not
            // resolved under Docs.
            var rooted = Path.Combine(_root, "LxT.pdf");
            var index = new VersionedFileIndex { Epoch = 1 };
            index.Docs[ManualType.M831C] = new VersionedFileEntry { FileName = "831C.pdf", Revision = "B" };
            index.Docs[ManualType.LxT] = new VersionedFileEntry { FileName = rooted };
            // The index is written as JSON to the data store before ManualManagement is built.
            _dsp.VersionedFileIndexFile().Write(JsonConvert.SerializeObject(index));

            var manuals = new ManualManagement(_dsp, new LogProvider());
            // A bare name is resolved under the path provider's Docs folder: "831C.pdf" becomes
            // Docs("831C.pdf").
            Assert.Equal(_dsp.GetPathProvider().Docs("831C.pdf"), manuals.GetManualFileName(ManualType.M831C));
            Assert.Equal(rooted, manuals.GetManualFileName(ManualType.LxT));
            // A manual type with no index entry gives an empty string.
            Assert.Equal("", manuals.GetManualFileName(ManualType.HVM200));
        }

        [Fact]
        public async Task HtmlTokensAreLocalizedWithEnglishFallback()
        {
            // Html("") gives the HTML folder itself, where the per-language string tables go.
            var html = _dsp.GetPathProvider().Html("");
            Directory.CreateDirectory(html);
            // Each table line reads TOKEN, "text", and the .help file adds HIDS_ tokens. German
            // defines only IDS_TITLE, so the other tokens must fall back to English.
            File.WriteAllText(Path.Combine(html, "Strings_en-US.h"), "IDS_TITLE, \"Title\"\nIDS_ONLY_EN, \"English\"\n");
            File.WriteAllText(Path.Combine(html, "Strings_en-US.help"), "HIDS_TIP, \"Tip\"\n");
            File.WriteAllText(Path.Combine(html, "Strings_de-DE.h"), "IDS_TITLE, \"Titel\"\n");
            var localizer = new Localizer(_dsp);
            // Waits for the localizer's Initialized task before any call to Localize.
            await localizer.Initialized;

            // GIDS_off appears in none of these tables, yet it becomes "Off", the same text that
            // Lang.Get gives for it.
            string Page(string lang) => Encoding.UTF8.GetString(localizer.Localize("<b>IDS_TITLE IDS_ONLY_EN HIDS_TIP GIDS_off</b>", lang).ToArray());
            Assert.Equal("<b>Titel English Tip Off</b>", Page("de-DE"));
            // An unknown language falls back entirely to en-US.
            Assert.Equal("<b>Title English Tip Off</b>", Page("xx-XX"));
        }

        [Fact]
        public async Task BridgeScriptsAndInvokesTheModel()
        {
            var gauge = new Gauge();
            using var bridge = new Bridge();
            // Injection generates a JavaScript object named gauge. Its methods return Promises
            // that call csBridge.invoke with __key and __target, and its two-way property is a
            // ko.observable wired to setProperty.
            bridge.InjectObjectIntoJavascript("gauge", gauge);
            Assert.Contains("Add:function(a,b){return new Promise(function(resolve,reject){csBridge.invoke(JSON.stringify({__key:\"Add\", __target:\"gauge\", a:a,b:b,})", bridge.Script);
            Assert.Contains("Level:ko.observable(0).subscribeFluent(function(v){setProperty(\"Level\", \"gauge\", v);}),", bridge.Script);

            // Invoke finds the member named by __key on the object registered under __target and
            // binds the other JSON fields to parameters by name, so 2 + 3 gives 5.
            Assert.Equal(5, await bridge.Invoke(JObject.Parse("{__key:'Add', __target:'gauge', a:2, b:3}")));
            // An async method's task is awaited, so the result is "hi!" rather than a Task.
            Assert.Equal("hi!", await bridge.Invoke(JObject.Parse("{__key:'Echo', __target:'gauge', text:'hi'}")));
            // A property setter is reached through its accessor name set_Level, with the value in
            // __value.
            await bridge.Invoke(JObject.Parse("{__key:'set_Level', __target:'gauge', __value:7}"));
            Assert.Equal(7, gauge.Level);
            // A key with no matching member does not throw; it returns a JObject whose Result is
            // "Failure".
            var failure = (JObject)await bridge.Invoke(JObject.Parse("{__key:'Reset', __target:'gauge'}"));
            Assert.Equal("Failure", (string)failure["Result"]);

            // A float array goes to the page with the invalid marker as null.
            await bridge.Invoke(JObject.Parse("{__key:'_SetPropFilter', __target:'gauge', __filters:['Levels']}"));
            // WaitAsync bounds the wait to 10 s. The pushed script writes 40 as 40.0 and -99.9 as
            // null.
            Assert.Equal("gauge.Levels([1.5,null,40.0]);", await bridge.Evaluated.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task PdfIsSavedAndOpenedAndBadBodyGivesEmpty()
        {
            var viewer = new PdfViewer();
            // Each registration is removed first because SimpleIoc.Default is shared across the
            // run and may still hold entries from other tests.
            SimpleIoc.Default.Unregister<IDispatcherHelper>();
            SimpleIoc.Default.Register<IDispatcherHelper>(() => new InlineDispatcher());
            SimpleIoc.Default.Unregister<IOpenPDF>();
            SimpleIoc.Default.Register<IOpenPDF>(() => viewer);
            // A random name keeps runs from colliding in the shared temp folder.
            var name = Guid.NewGuid().ToString("N") + ".pdf";
            var bridge = new PDFBridge();

            // The body is the Base64 form of "%PDF-1.4", and the saved path is expected under the
            // temp folder's pdfout subfolder.
            var path = await bridge.SavePDF2(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4")), name, true);
            try
            {
                Assert.Equal(Path.Combine(Path.GetTempPath(), "pdfout", name), path);
                Assert.Equal("%PDF-1.4", File.ReadAllText(path));
                // OpenPDF gets only the file name and must pass the same pdfout path to the
                // registered IOpenPDF.
                bridge.OpenPDF(name);
                Assert.Equal(path, viewer.Opened);
                // Text that is not Base64 gives an empty string instead of throwing.
                Assert.Equal("", await bridge.SavePDF2("not base64!", name, true));
            }
            finally
            {
                // Only the good file exists to delete, because the failed save returned no path.
                File.Delete(path);
            }
        }

        [Fact]
        public void EnvironmentReadsFlagsAndNamedArguments()
        {
            // An empty Manufacturing.txt in program data is expected to turn on InManufacturing.
            _dsp.ProgDataPath("Manufacturing.txt").Write("");
            // Flags stand alone, while each named argument takes the next entry as its value.
            var env = Env("app", "-DEBUG", "--connsrvname", "ConnX", "--uploadblock", "1024", "--uploadretries", "many", "--skippreboot");
            Assert.True(env.Debug && env.SkipPreBoot && env.InManufacturing && !env.FinalizeInstall);
            Assert.Equal("ConnX", env.ConnectionServiceName);
            // A name not given on the command line keeps its default, here LDAutomationService.
            Assert.Equal("LDAutomationService", env.AutomationServiceName);
            Assert.Equal(1024u, env.FileUploadBlockSize);
            // "many" does not parse as a number, so the retry count keeps its default of 5.
            Assert.Equal(5u, env.FileUploadRetries);
            // GetNamedArgument parses into the requested type and returns false when the text does
            // not parse.
            Assert.True(env.GetNamedArgument(NamedCommandLineArg.uploadblock, out int block) && block == 1024);
            Assert.False(env.GetNamedArgument(NamedCommandLineArg.uploadretries, out uint _));

            // LDEnvironmentLegacy reads the environment registered for the whole test run.
            var registered = SimpleIoc.Default.GetInstance<ILdEnvironment>();
            Assert.Equal(registered.ConnectionServiceName, LDEnvironmentLegacy.ConnectionServiceName);
        }

        [Fact]
        public void MutexesHaveOneOwnerAtATime()
        {
            // Each attempt runs on its own thread: a mutex is re-entrant for the thread owning it.
            T OnOtherThread<T>(Func<T> work) => Task.Factory.StartNew(work, TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
            // A fresh name keeps this named mutex from being shared with other runs.
            var id = Guid.NewGuid().ToString("N");
            // While this instance holds the resource, constructing one with the same name on
            // another thread is expected to throw TimeoutException, here with 0 as the first
            // argument.
            using (new SingleAccessResource(0, id))
            {
                Assert.Throws<TimeoutException>(() => OnOtherThread(() => new SingleAccessResource(0, id)));
            }
            // After Dispose releases the resource, another thread can take it and release it
            // without error.
            OnOtherThread(() => { new SingleAccessResource(0, id).Dispose(); return true; });

            // The first call for a new name reports created, and with true passed, this thread
            // owns the mutex.
            var mutex = LDMutexFactory.GetMutex(true, id, out var created);
            Assert.True(created);
            Assert.False(OnOtherThread(() => mutex.WaitOne(0)));
            // ReleaseMutex must run on the owning thread. After that, the other thread acquires
            // the mutex and releases it again before its work returns.
            mutex.ReleaseMutex();
            Assert.True(OnOtherThread(() => { var got = mutex.WaitOne(0); if (got) mutex.ReleaseMutex(); return got; }));
        }
    }
}
