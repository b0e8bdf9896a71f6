/*
 * Tests the vendor readers: Shimadzu and MU text exports, .traces serialization, MRM schedules,
 * and Thermo method text and scan filters. The export texts are inline constants. WithFile writes
 * each text to a uniquely named temporary file, hands its path to a reader, and deletes the file
 * afterwards even when reading fails. ReadShimadzu, ReadMu and LoadSchedule wrap WithFile for
 * their readers, opening a read stream on the file. Each test builds its own schedules and files,
 * and none depends on another's run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ShimadzuDataConverter;
using Traces.MU;
using Traces.Shimadzu;
using Traces.Thermo;
using Xunit;
using static Traces.Tests.TestFiles;

namespace Traces.Tests
{
    /// <summary>
    /// Jobs 1–5: vendor exports, the .traces file, MRM schedules and Thermo method text.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// Three chromatogram blocks: the first two share the positive transition 200.25&gt;100.75
        /// (3 and 2 points), and the third is a negative transition with 3 points.
        /// </summary>
        const string Export = "[Header]\r\nData File Name\tC:\\Data\\run1.lcd\r\n\r\n"
            + "[MRM Chromatogram]\r\nm/z\t1-1MS(E+)m/z 200.25>100.75\r\n# of Points\t3\r\nR.Time (min)\tIntensity\r\n1.00\t10\r\n1.10\t20\r\n1.20\t10\r\n\r\n"
            + "[MRM Chromatogram]\r\nm/z\t1-1MS(E+)m/z 200.25>100.75\r\n# of Points\t2\r\nR.Time (min)\tIntensity\r\n1.30\t40\r\n1.40\t50\r\n\r\n"
            + "[MRM Chromatogram]\r\nm/z\t2-2MS(E-)m/z 300.50>150.20\r\n# of Points\t3\r\nR.Time (min)\tIntensity\r\n2.00\t5\r\n2.50\t7\r\n3.00\t5\r\n";

        /// <summary>
        /// A single schedule channel for the positive transition, with collision energy −25 and a
        /// 0–10 window.
        /// </summary>
        const string ChannelList = "Name\tPolarity\tm/z(1)\tm/z(2)\tTarget Collision Energy\tStart Time\tEnd Time\r\n"
            + "A\t0\t200.25\t100.75\t-25\t0\t10\r\n";

        /// <summary>
        /// An MU export whose times are in seconds (30, 60, 90). The reader must turn them into
        /// 0.5, 1.0 and 1.5 minutes.
        /// </summary>
        const string MuExport = "GCMS_MU_convert\r\n[Information]\r\nData File Name\trun2.qgd\r\nVersion\t1\r\n\r\n"
            + "[MS Chromatogram]\r\nm/z\t150.10\r\nUunit\tsec\r\nscanType\tSRM\r\n# of Points\t3\r\nStart Time\t0.5\r\nEnd Time\t1.5\r\nR.Time\tAbsolute Intensity\r\n30\t100\r\n60\t200\r\n90\t50\r\n";

        static async Task<T> WithFile<T>(string text, Func<string, Task<T>> read)
        {
            // The name begins with "run" because the Shimadzu test expects the sample name to
            // start with it. The GUID keeps parallel runs from colliding.
            var path = Path.Combine(Path.GetTempPath(), "run" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            try { return await read(path); }
            finally { File.Delete(path); }
        }

        static Task<DataFile> ReadShimadzu(string text, bool combine, bool byQ1, MrmSchedule schedule)
        {
            return WithFile(text, async path =>
            {
                using (var stream = File.OpenRead(path))
                    return await new ShimadzuTextDataHandler().CreateDataFromTextFileAsync(stream, CancellationToken.None, true, combine, byQ1, schedule);
            });
        }

        [Fact]
        public async Task Job1_shimadzu_export_with_schedule_combined_and_filtered()
        {
            var schedule = new MrmSchedule();
            // LoadChannelsFromString returns a list of error messages, so an empty list means the
            // channels loaded.
            Assert.Empty(schedule.LoadChannelsFromString(ChannelList));

            // With combining on, the two blocks of the same transition merge into one trace of 5
            // points, in block order. That trace takes CE 25 from the schedule's −25. The negative
            // transition is absent from the schedule and keeps CE −1. FileName comes from the
            // header's Data File Name line, and OriginalIntensity starts equal to Intensity.
            var file = await ReadShimadzu(Export, true, false, schedule);
            Assert.StartsWith("run", file.SampleName);
            Assert.Equal("C:\\Data\\run1.lcd", file.FileName);
            Assert.Equal(2, file.Traces.Count);
            var positive = file.Traces[0];
            Assert.Equal(new Transition(200.25, 100.75, 25, Polarity.Positive), positive.Transition);
            Assert.Equal(new[] { 1.0, 1.1, 1.2, 1.3, 1.4 }, positive.Time);
            Assert.Equal(new double[] { 10, 20, 10, 40, 50 }, positive.Intensity);
            Assert.Equal(positive.Intensity, positive.OriginalIntensity);
            var negative = file.Traces[1];
            Assert.Equal(new Transition(300.5, 150.2, Polarity.Negative), negative.Transition);
            Assert.Equal(-1, negative.Transition.CE);
            Assert.Same(file, negative.Owner);
            Assert.Equal(negative.Intensity, negative.OriginalIntensity);
            // Reading the same export under a comma-decimal culture without a schedule must give
            // identical m/z values and times, so parsing does not follow the current culture.
            var comma = await InCommaCulture(() => ReadShimadzu(Export, true, false, null));
            Assert.Equal(new[] { 200.25, 300.5 }, comma.Traces.Select(t => t.Transition.Q1));
            Assert.Equal(new[] { 100.75, 150.2 }, comma.Traces.Select(t => t.Transition.Q3));
            Assert.Equal(positive.Time, comma.Traces[0].Time);

            // Without combining, each block becomes its own trace (3 in all), and without a
            // schedule CE stays −1. With the by-Q1 flag on, only the 300.5 trace remains. Text
            // with no chromatogram section yields null.
            var separate = await ReadShimadzu(Export, false, false, null);
            Assert.Equal(3, separate.Traces.Count);
            Assert.Equal(-1, separate.Traces[0].Transition.CE);
            var filtered = await ReadShimadzu(Export, false, true, null);
            Assert.Equal(new[] { 300.5 }, filtered.Traces.Select(t => t.Transition.Q1).ToArray());
            Assert.Null(await ReadShimadzu("no data here\r\n", false, false, null));
        }

        static Task<DataFile> ReadMu(string text)
        {
            return WithFile(text, async path =>
            {
                using (var stream = File.OpenRead(path))
                    return await new MUTextDataHandler().CreateDataFromTextFileAsync(stream, CancellationToken.None);
            });
        }

        [Fact]
        public async Task Job2_mu_export_becomes_a_data_file_with_its_owner()
        {
            // IsValidFileFormat accepts the MU export and rejects the Shimadzu one.
            Assert.True(await WithFile(MuExport, MUTextDataHandler.IsValidFileFormat));
            Assert.False(await WithFile(Export, MUTextDataHandler.IsValidFileFormat));
            var file = await ReadMu(MuExport);

            Assert.Equal("run2.qgd", file.FileName);
            Assert.Equal("1", file.FileInfo["Version"]);
            var trace = file.Traces.Single();
            // The single m/z value becomes both Q1 and Q3, with CE 20 and positive polarity.
            Assert.Equal(new Transition(150.1, 150.1, 20, Polarity.Positive), trace.Transition);
            Assert.Equal(new[] { 0.5, 1.0, 1.5 }, trace.Time);
            Assert.Equal(new double[] { 100, 200, 50 }, trace.OriginalIntensity);
            Assert.Same(file, trace.Owner);
            // 8250 matches the trapezoid sum over the seconds column: 30 × (100 + 200) / 2 + 30 ×
            // (200 + 50) / 2 = 4500 + 3750.
            Assert.Equal(8250, trace.TotalArea, 9);
            // A declared point count that disagrees with the rows still yields the trace, but with
            // null TraceData.
            var miscounted = await ReadMu(MuExport.Replace("# of Points\t3", "# of Points\t4"));
            Assert.Null(miscounted.Traces.Single().TraceData);
            var comma = (await InCommaCulture(() => ReadMu(MuExport.Replace("m/z\t150.10", "m/z\t150.15")))).Traces.Single();
            Assert.Equal(150.15, comma.Transition.Q1);
            Assert.Equal(trace.Time, comma.Time);
        }

        [Fact]
        public async Task Job3_traces_file_round_trip_uses_the_checksum_as_guid()
        {
            // A file built in memory is serialized and read back through the TestFiles SaveAndLoad
            // helper. The loaded copy must reproduce the transition, times, intensities and vendor
            // info, and must own its trace.
            var made = new DataFile { SampleName = "s1", FileName = "s1.lcd" };
            made.VenderInfo["Vendor"] = "test";
            made.SetTraces(new[] { new SingleTrace(new Transition(200.25, 100.75, 25, Polarity.Negative), new TraceData(3) { Time = new[] { 1.0, 1.5, 2.0 }, Intensity = new[] { 3.0, 9.0, 4.0 } }, made) }.ToList());

            var loaded = await SaveAndLoad(made);
            // The loaded GUID is 32 lowercase hex digits. Saving the same content twice gives the
            // same GUID, while a different file gives a different one, so the GUID follows the
            // content.
            Assert.Matches("^[0-9a-f]{32}$", loaded.GUID);
            Assert.Equal(loaded.GUID, (await SaveAndLoad(made)).GUID);
            Assert.NotEqual(loaded.GUID, (await Load("s2", (new Transition(1, 1), Peak(3, 1)))).GUID);
            Assert.Equal("s1", loaded.SampleName);
            Assert.Equal("test", loaded.VenderInfo["Vendor"]);
            var trace = loaded.Traces.Single();
            Assert.Equal(made.Traces[0].Transition, trace.Transition);
            Assert.Equal(new[] { 1.0, 1.5, 2.0 }, trace.Time);
            Assert.Equal(new[] { 3.0, 9.0, 4.0 }, trace.Intensity);
            Assert.Equal(trace.Intensity, trace.OriginalIntensity);
            Assert.Same(loaded, trace.Owner);

            using (var stream = await DataFileHandler.SerializeDataAsync(made, CancellationToken.None))
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // A token cancelled before the call makes the stream overload return false and
                // leave the output file empty.
                var canceled = new CancellationTokenSource();
                canceled.Cancel();
                var path = Path.GetTempFileName();
                try
                {
                    using (var output = File.Create(path))
                        Assert.False(await DataFileHandler.SerializeDataAsync(made, output, canceled.Token));
                    Assert.Equal(0, new FileInfo(path).Length);

                    // Corrupting either the first byte or the byte 60 from the end must make
                    // deserialization throw ArgumentException rather than return data.
                    foreach (var broken in new[] { Flip(bytes, bytes.Length - 60), Flip(bytes, 0) })
                    {
                        File.WriteAllBytes(path, broken);
                        using (var input = File.OpenRead(path))
                            await Assert.ThrowsAsync<ArgumentException>(() => DataFileHandler.DeserializeDataAsync(input));
                    }
                }
                finally { File.Delete(path); }
            }
        }

        /// <summary>
        /// Inverts every bit of one byte in a copy, leaving the caller's array untouched.
        /// </summary>
        static byte[] Flip(byte[] bytes, int index)
        {
            var copy = (byte[])bytes.Clone();
            copy[index] ^= 0xFF;
            return copy;
        }

        static Task<bool> LoadSchedule(MrmSchedule schedule, string text)
        {
            return WithFile(text, async path =>
            {
                using (var stream = File.OpenRead(path))
                    return await schedule.LoadChannelsFromFileStream(stream);
            });
        }

        [Fact]
        public async Task Job4_schedule_events_segments_and_collision_energy()
        {
            var schedule = new MrmSchedule();
            // This list has a Type column and is accepted. The second list lacks Polarity and is
            // refused, with the stream loader returning false.
            Assert.True(await LoadSchedule(schedule, "Name\tType\tPolarity\tm/z(1)\tm/z(2)\tTarget Collision Energy\tStart Time\tEnd Time\r\n"
                + "A\t0\t0\t200.1\t100.1\t-20\t1\t3\r\nB\t0\t0\t210.1\t110.1\t-30\t1\t3\r\nC\t0\t1\t300.2\t150.2\t25\t2\t4\r\n"));
            Assert.False(await LoadSchedule(new MrmSchedule(), "Name\tType\tm/z(1)\tm/z(2)\tTarget Collision Energy\tStart Time\tEnd Time\r\nA\t0\t200.1\t100.1\t-20\t1\t3\r\n"));

            Assert.Equal(3, schedule.Channels.Count);
            // A and B share polarity and window, so they form one event; C forms the second.
            // Segments start at 1 and 2. Event 1 reports CE 20 for its positive transition and −1
            // when asked with negative polarity. TabSeparatedString adds an Event column.
            Assert.Equal(2, schedule.AssignChannelsToEvents());
            Assert.Equal(new[] { 2, 1 }, schedule.Events.Select(e => e.Channels.Count).ToArray());
            Assert.Equal(new[] { 1m, 2m }, schedule.Segments.Select(s => s.StartTime).ToArray());
            Assert.Equal(20, schedule.CollisionEnergyFromEvent(1, 200.1m, 100.1m, Polarity.Positive));
            Assert.Equal(-1, schedule.CollisionEnergyFromEvent(1, 200.1m, 100.1m, Polarity.Negative));
            var table = Rows(schedule.TabSeparatedString);
            Assert.Equal(new[] { "A", "B", "C" }, table.Select(row => row["Name"]).ToArray());
            Assert.Equal(new[] { "1", "1", "2" }, table.Select(row => row["Event"]).ToArray());
        }

        [Fact]
        public void Schedule_splits_full_windows_and_reads_short_headers()
        {
            var schedule = new MrmSchedule();
            // The short headers Q1, Q3 and CE are accepted. Channel i gets Q1 100 + i, so channel
            // 20 has Q1 120 and CE 20 from −20. All 100 channels share the 1–5 window.
            var list = "Name\tPolarity\tQ1\tQ3\tCE\tStart Time\tEnd Time\r\n"
                + string.Concat(Enumerable.Range(0, 100).Select(i => $"C{i}\t0\t{100 + i}\t50\t-20\t1\t5\r\n"));
            Assert.Empty(schedule.LoadChannelsFromString(list));
            Assert.Equal(100, schedule.Channels.Count);
            Assert.Equal(120m, schedule.Channels[20].Q1);
            Assert.Equal(20, schedule.Channels[20].Transition.CE);

            // The 100 channels are split into 4 events, and every channel stays assigned. The
            // segments end at 5 and 5.001. Calling again with no argument gives the same counts.
            Assert.Equal(4, schedule.AssignChannelsToEvents(new string[0]));
            Assert.Equal(100, schedule.Segments.Sum(s => s.ChannelCount));
            Assert.Equal(new[] { 5m, 5.001m }, schedule.Segments.Select(s => s.EndTime).ToArray());
            Assert.Equal(4, schedule.AssignChannelsToEvents());
            Assert.Equal(100, schedule.Segments.Sum(s => s.ChannelCount));
        }

        [Fact]
        public void Schedule_rejects_missing_or_doubled_header_items()
        {
            // Dropping End Time and adding Q1 next to m/z(1) both give the same "Not Found" error.
            // A repeated Name column gives "Redundant" and loads no channels.
            Assert.Equal(new[] { "Error: Required Header Item(s) Not Found" }, new MrmSchedule().LoadChannelsFromString(ChannelList.Replace("\tEnd Time", "")));
            Assert.Equal(new[] { "Error: Required Header Item(s) Not Found" }, new MrmSchedule().LoadChannelsFromString(ChannelList.Replace("m/z(1)", "Q1\tm/z(1)")));
            var doubled = new MrmSchedule();
            Assert.Equal(new[] { "Error: Header Items Redundant" }, doubled.LoadChannelsFromString(ChannelList.Replace("Name\t", "Name\tName\t").Replace("A\t", "A\tA\t")));
            Assert.Empty(doubled.Channels);
        }

        [Fact]
        public void Job5_thermo_method_events_and_scan_filter()
        {
            var method = "Method Type: Regular\r\nSegment 1:\r\n1: + c ESI SRM ms2 Skimmer Offset 10\r\n"
                + "100.1 50.1 0.01 0.1 20 0.7 0.7 80\r\n100.1 60.1 0.01 0.1 25 0.7 0.7\r\n200.2 70.1 0.01 0.1 30 0.7 0.7 90\r\n"
                + "2: - p ESI SRM ms2 Skimmer Offset 5\r\n300.3 80.1 0.01 0.1 35 0.7 0.7 95\r\n";
            // Each transition row becomes an event. A row without an eighth value gets TubeLens
            // −1. Event numbers are 1, 1, 2, 3: the repeated Q1 100.1 shares a number, and a new
            // Q1 or a new event header advances it. Polarity and SkimmerOffset come from each
            // event's header line.
            var events = ThermoInstMethodStringAnalyzer.ExtractEventsFromString(method);
            Assert.Equal(new[] { 100.1, 100.1, 200.2, 300.3 }, events.Select(e => e.Q1).ToArray());
            Assert.Equal(new[] { 20.0, 25, 30, 35 }, events.Select(e => e.CE).ToArray());
            Assert.Equal(new[] { 80.0, -1, 90, 95 }, events.Select(e => e.TubeLens).ToArray());
            Assert.Equal(new[] { 1, 1, 2, 3 }, events.Select(e => e.EventNo).ToArray());
            Assert.Equal(new[] { Polarity.Positive, Polarity.Positive, Polarity.Positive, Polarity.Negative }, events.Select(e => e.Polarity).ToArray());
            Assert.Equal(5, events[3].SkimmerOffset);
            // A method type other than Regular yields no events.
            Assert.Empty(ThermoInstMethodStringAnalyzer.ExtractEventsFromString(method.Replace("Regular", "Custom")));

            // The scan filter's minus sign gives negative polarity, and sid=15.5 turns on source
            // CID with value 15.5.
            var filter = new ThermoScanFilter("FTMS - p ESI sid=15.5 SRM ms2 649.78@hcd29.00 [186.22-1126.96]");
            Assert.Equal(Polarity.Negative, filter.polarity);
            Assert.Equal(IonizationMode.ESI, filter.ionizationMode);
            Assert.Equal(ScanType.SRM, filter.scanType);
            Assert.True(filter.sourceCID);
            Assert.Equal(15.5, filter.sourceCIDValue);
        }
    }
}
