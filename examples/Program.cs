/*
 * Runs one pass from a Shimadzu text export to printed target areas. The export is parsed into a
 * DataFile, written to a .traces file and read back. The result is added to an Analyzer2, targets
 * are imported from a tab-separated list, all areas are integrated, and the target table is
 * printed. The exit code is 2 for too few arguments, 1 when the export yields no data, and 0
 * otherwise.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ShimadzuDataConverter;
using Traces;

namespace Example
{
    /// <summary>
    /// The library's usual path: a Shimadzu LabSolutions ASCII export becomes a .traces file,
    /// which is loaded back into an Analyzer2 with a target list; the target areas are printed.
    /// Usage: Example.exe export.txt targets.txt [output.traces]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe export.txt targets.txt [output.traces]");
                return 2;
            }
            // Without a third argument the output sits beside the export, so data/run1.txt gives
            // data/run1.traces.
            string tracesPath = args.Length > 2 ? args[2] : Path.ChangeExtension(args[0], ".traces");

            DataFile converted;
            using (var export = File.OpenRead(args[0]))
            {
                converted = await new ShimadzuTextDataHandler().CreateDataFromTextFileAsync(export, CancellationToken.None);
            }
            // A null result means the export held no traces, and no .traces file is written.
            if (converted == null)
            {
                Console.Error.WriteLine("no traces found in " + args[0]);
                return 1;
            }
            using (var output = File.Create(tracesPath))
            {
                await DataFileHandler.SerializeDataAsync(converted, output, CancellationToken.None);
            }

            DataFile loaded;
            using (var input = File.OpenRead(tracesPath))
            {
                // Integration runs on the file read back rather than on converted, so what gets
                // analysed is the serialized form.
                loaded = await DataFileHandler.DeserializeDataAsync(input);
            }

            var analyzer = new Analyzer2();
            analyzer.AddDataFile(loaded);
            using (var targetList = File.OpenRead(args[1]))
            {
                analyzer.AddTargets(IntegrationTargetImporter.ImportTargets(analyzer, targetList, null, IntegrationTargetType.Target));
            }
            // Areas are computed only after the targets are added, so the printed table covers
            // them.
            analyzer.CalculateAllAreas();
            Console.Write(analyzer.ResultTargetText);
            return 0;
        }
    }
}
