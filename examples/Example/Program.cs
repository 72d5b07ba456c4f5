// The caller's part, in short: translate the meter data file named on the command line, print
// what each record holds and write its Excel workbook.
//   dotnet run --project examples/Example -- examples/Example/samples/sample.ldbin
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Translator = BrireTo.SDK.TalmeDexStd.TranslateManager;
using Exporter = BrireTo.SelmeVex.TalmeDex.TranslateManager;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly one path to an existing file is needed; anything else prints the usage and exits
        // with 1.
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: Example <file.ldbin | file.slmdl | file.hvm2 | file.hvm1 | file.ld7>");
            return 1;
        }
        // The extension is compared in lower case; an unknown one gives Invalid, which goes on to
        // the translator rather than being rejected here.
        var type = Path.GetExtension(args[0]).ToLowerInvariant() switch
        {
            ".ldbin" => TranslateType.LDBin,
            ".slmdl" => TranslateType.Slmdl,
            ".hvm2" => TranslateType.Hvm200,
            ".hvm1" => TranslateType.Hvm100,
            ".ld7" => TranslateType.Spartan,
            _ => TranslateType.Invalid
        };

        // The translators write beside their input (split records, metadata), so they get a copy.
        var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BrireTo-example-" + Guid.NewGuid().ToString("N"))).FullName;
        var copy = Path.Combine(work, Path.GetFileName(args[0]));
        // The work directory has a new GUID name and is empty, so the copy cannot collide with an
        // existing file.
        File.Copy(args[0], copy);
        try
        {
            var result = new Translator().TranslateBinaryData(type, copy);
            // A null result, a null record list or an empty list all count as a failed read.
            if (result?.Item2 == null || result.Item2.Count == 0)
            {
                Console.Error.WriteLine($"{args[0]} could not be read: {result?.Item1.Response} {result?.Item1.Message}");
                return 1;
            }
            var exporter = new Exporter();
            foreach (ILDRecord rec in result.Item2)
            {
                // StartTimeSeconds counts seconds from LDConstants.Epoch.
                Console.WriteLine($"{rec.GetFullModelString()} #{rec.SerialNumber}: start {LDConstants.Epoch.AddSeconds(rec.StartTimeSeconds):yyyy-MM-dd HH:mm:ss}, run time {TimeSpan.FromSeconds(rec.RunTimeSeconds)}");
                string workbook = null;
                // Only SLM and HVM records get a workbook; any other record prints the no-workbook
                // line.
                if (rec is SlmRecord slm)
                {
                    Console.WriteLine($"  LAeq {slm.LAeq:F1} dB, LCeq {slm.LCeq:F1} dB, Lmax {slm.Max:F1} dB, Lpeak {slm.Peak:F1} dB");
                    workbook = exporter.SlmExportToXlsx(slm);
                }
                else if (rec is HvmRecord hvm)
                {
                    Console.WriteLine($"  Aeq x {hvm.OvAeqX:G4}, y {hvm.OvAeqY:G4}, z {hvm.OvAeqZ:G4}, sum {hvm.OvAeqSum:G4} {hvm.GetPreferredUnits(hvm.Integration)}");
                    workbook = exporter.HvmExportToXlsx(hvm);
                }
                // A null or empty path from the exporter means no workbook was written.
                Console.WriteLine(string.IsNullOrEmpty(workbook) ? "  no workbook for this record" : $"  workbook: {workbook}");
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{args[0]} could not be read: {e.Message}");
            return 1;
        }
        finally
        {
            // This runs on every path out of the try, including the early return and the catch,
            // and deletes the work directory with everything in it.
            Directory.Delete(work, true);
        }
    }
}
