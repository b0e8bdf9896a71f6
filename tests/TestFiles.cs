/*
 * Load wraps each (transition, intensity) pair in a SingleTrace owned by a new DataFile, then
 * SaveAndLoad serializes it and returns the deserialized copy, so tests use the file as read back
 * rather than the object they built. Rows, InCommaCulture and WaitUntil are separate helpers for
 * parsing tables, culture-dependent reads and waiting on asynchronous state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Traces.Tests
{
    /// <summary>
    /// Builds data files on a 0–10 min grid, writes them to a .traces file and reads them back,
    /// as a user's files reach the analyzers.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// 101 points from 0.0 to 10.0 in steps of 0.1; Range(0, 101) includes i = 100, which gives
        /// 10.0.
        /// </summary>
        public static readonly double[] Time = Enumerable.Range(0, 101).Select(i => i / 10.0).ToArray();

        public static double[] Peak(double rt, double height)
        {
            // A Gaussian with a width of 0.2 min: it equals height at t = rt and falls to about
            // 0.61 of height at rt ± 0.2.
            return Time.Select(t => height * Math.Exp(-Math.Pow((t - rt) / 0.2, 2) / 2)).ToArray();
        }

        public static string DataPath(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public static Stream TextStream(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        public static Task<DataFile> Load(string sampleName, params (Transition transition, double[] intensity)[] traces)
        {
            var df = new DataFile { SampleName = sampleName, FileName = sampleName + ".lcd" };
            // Every trace is given the same Time array reference.
            df.SetTraces(traces.Select(tr => new SingleTrace(tr.transition, new TraceData(Time.Length) { Time = Time, Intensity = tr.intensity }, df)).ToList());
            return SaveAndLoad(df);
        }

        public static async Task<DataFile> SaveAndLoad(DataFile df)
        {
            // A Guid name keeps concurrent tests from writing to the same file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".traces");
            try
            {
                using (var output = File.Create(path))
                {
                    // The test fails if serialization returns false, and the output stream is
                    // closed before the file is reopened for reading.
                    Assert.True(await DataFileHandler.SerializeDataAsync(df, output, CancellationToken.None));
                }
                using (var input = File.OpenRead(path))
                {
                    return await DataFileHandler.DeserializeDataAsync(input);
                }
            }
            finally
            {
                // Runs even when the assertion or deserialization throws.
                File.Delete(path);
            }
        }

        /// <summary>
        /// The rows of a tab-separated table with a header line, keyed by column name.
        /// </summary>
        public static List<Dictionary<string, string>> Rows(string table)
        {
            var lines = table.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var header = lines[0].Split('\t');
            // Zip stops at the shorter of header and row, so a short row lacks the trailing keys;
            // a repeated header name makes ToDictionary throw.
            return lines.Skip(1).Select(line => header.Zip(line.Split('\t'), (key, value) => new { key, value }).ToDictionary(x => x.key, x => x.value)).ToList();
        }

        /// <summary>
        /// Runs read under a culture whose decimal separator is a comma, then restores the culture.
        /// </summary>
        public static async Task<T> InCommaCulture<T>(Func<Task<T>> read)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { return await read(); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            // Polls at most 500 times at 10 ms, about 5 s, and the final assert fails the test on
            // timeout.
            for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
            Assert.True(condition());
        }
    }
}
