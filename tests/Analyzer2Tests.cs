/*
 * Exercises Analyzer2 end to end on synthetic files built by the shared TestFiles helpers (Load,
 * Peak, TextStream, Rows, Time, WaitUntil). Each test adds files to a fresh analyzer, which
 * creates channels from their traces. It then imports targets or library references from
 * tab-separated text and checks the outcome through areas, result tables and the links between
 * entries. Covered are totals, deisotoping, alignment anchors, grouping, found features,
 * confirmation tables, calibration, internal-standard normalization and the round trip of targets
 * and anchors. The two helpers here import text as entries and pick the channel of a transition.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Traces.Formula;
using Traces.Utility;
using Xunit;
using static Traces.Tests.TestFiles;

namespace Traces.Tests
{
    /// <summary>
    /// Jobs 6 and 9–18: Analyzer2 with its channels, targets and library entries, on files loaded
    /// from .traces files.
    /// </summary>
    public class Analyzer2Tests
    {
        /// <summary>
        /// A1 lies exactly 1.0 above A in both Q1 and Q3, one isotope step, which the deisotoping
        /// test relies on. B is far from both.
        /// </summary>
        static readonly Transition A = new Transition(200.1, 100.1, Polarity.Positive);
        static readonly Transition A1 = new Transition(201.1, 101.1, Polarity.Positive);
        static readonly Transition B = new Transition(300.2, 150.2, Polarity.Positive);

        /// <summary>
        /// CE is left empty. The windows, 2.5–3.5 and 4.5–5.5, bracket the peaks that the tests
        /// place at times 3 and 5.
        /// </summary>
        const string TargetList = "Name\tQ1\tQ3\tCE\tPolarity\tIntegrationStartTime\tIntegrationEndTime\r\n"
            + "CompoundA\t200.1\t100.1\t\tPositive\t2.5\t3.5\r\n"
            + "CompoundB\t300.2\t150.2\t\tPositive\t4.5\t5.5\r\n";

        /// <summary>
        /// The library columns add Formula, MS2Formula and MS2FormulaType, which a reference needs
        /// before it can contribute an isotope ratio.
        /// </summary>
        const string LibraryHeader = "Name\tQ1\tQ3\tCE\tPolarity\tFormula\tMS2Formula\tMS2FormulaType\tIntegrationStartTime\tIntegrationEndTime\r\n";

        /// <summary>
        /// Returns the parsed entries in row order; they are not yet added to the analyzer, so
        /// callers still pass them to AddTargets or AddLibraryItems.
        /// </summary>
        static IntegrationTarget[] Import(Analyzer2 analyzer, string text, IntegrationTargetType type)
        {
            return IntegrationTargetImporter.ImportTargets(analyzer, TextStream(text), null, type);
        }

        /// <summary>
        /// Single throws when no channel, or more than one, has the transition, so each call also
        /// checks that channels are unique per transition.
        /// </summary>
        static IntegrationTarget Channel(Analyzer2 analyzer, Transition transition)
        {
            return analyzer.Channels.Single(channel => channel.Transition.Equals(transition));
        }

        [Fact]
        public async Task Job9_channels_areas_totals_and_result_table()
        {
            var file1 = await Load("s1", (A, Peak(3, 1000)), (B, Peak(5, 500)));
            // file2 lacks B, so channel B ends up with a null trace list for it.
            var file2 = await Load("s2", (A, Peak(3, 2000)));
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(file1);
            analyzer.AddDataFile(file2);
            analyzer.CalculateAllAreas();

            Assert.Equal(2, analyzer.Channels.Count);
            var channelA = Channel(analyzer, A);
            var channelB = Channel(analyzer, B);
            double areaA = channelA.AreasOfRegionOfInterests[channelA][file1][0].Area;
            double areaB = channelB.AreasOfRegionOfInterests[channelB][file1][0].Area;
            // The expected value is the Gaussian area 1000·0.2·√(2π) ≈ 501.33 times 60, about
            // 30079.6, checked to whole units.
            Assert.Equal(1000 * 0.2 * Math.Sqrt(2 * Math.PI) * 60, areaA, 0);
            // TotalArea is rebuilt from the channel areas whenever a channel recomputes, so it
            // equals A plus B.
            Assert.Equal(areaA + areaB, file1.TotalArea, 6);
            Assert.Equal(file1.GetTotalSignal(), file1.TotalArea, 6);
            // With no B trace in file2, CalculateAreas still stores an empty list under file2
            // rather than leaving the key out.
            Assert.Empty(channelB.AreasOfRegionOfInterests[channelB][file2]);

            var rows = Rows(analyzer.ResultText);
            // There are three rows: A and B in s1, and A in s2. B has no trace in s2 and so gives
            // no row.
            Assert.Equal(3, rows.Count);
            var rowB = rows.Single(row => row["Target"] == B.TransitionString);
            Assert.Equal("s1", rowB["SampleName"]);
            // Fraction(ppm) is 1e6·area/TotalArea. For example, half of the total would read
            // 500000.
            Assert.Equal(1e6 * areaB / file1.TotalArea, double.Parse(rowB["Fraction(ppm)"]), 3);

            var trace = file2.Traces[0];
            // Smoothing changes the trace data in place. The expected area is taken after this, so
            // the check proves that recalculation reads the current data.
            trace.TraceData.Smooth(5);
            double smoothed = trace.Integrate(0, 120)[0];
            // The pass runs in the background; each channel and the final regrouping raise one notice.
            int notices = 0;
            // The handler may run on a background thread, hence Interlocked.
            analyzer.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Analyzer2.GroupedAreasForSelectedChannel)) System.Threading.Interlocked.Increment(ref notices); };
            analyzer.CalculateAreaForDataFile(file2);
            // With two channels this waits for three notices: one per channel plus the final
            // regrouping.
            await WaitUntil(() => notices >= analyzer.Channels.Count + 1);
            Assert.Equal(smoothed, channelA.AreasOfRegionOfInterests[channelA][file2][0].Area, 6);

            // B had traces only in s1, so removing s1 also removes channel B, leaving only A.
            analyzer.RemoveDataFile(file1);
            Assert.Equal(new[] { channelA }, analyzer.Channels.ToArray());
            Assert.Equal(new[] { file2 }, channelA.DataFiles.ToArray());
            Assert.False(channelA.AreasOfRegionOfInterests[channelA].ContainsKey(file1));
            Assert.Empty(file1.Channels);
        }

        [Fact]
        public async Task Job10_targets_library_and_compound_search()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Peak(3, 1000)), (B, Peak(5, 500))));
            // RefA's Q1 of 200.15 is 0.05 off A, close enough for the reference to be linked to
            // channel A.
            await analyzer.AddLibraryItems(Import(analyzer, LibraryHeader + "RefA\t200.15\t100.1\t\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n", IntegrationTargetType.Reference));
            var targets = Import(analyzer, TargetList, IntegrationTargetType.Target);

            Assert.Equal(2, analyzer.AddTargets(targets).Count());
            // A second import yields entries equal to those already added (same kind, name,
            // transition and window), and AddTargets returns null for them.
            Assert.Null(analyzer.AddTargets(Import(analyzer, TargetList, IntegrationTargetType.Target)));

            var file = analyzer.DataFiles[0];
            var rowA = Rows(analyzer.ResultTargetText).Single(row => row["Target"] == "CompoundA");
            // The target shows the names of the references linked to its channel.
            Assert.Equal("RefA", rowA["PutativeCompoundNames"]);
            // The Area column is the baseline-corrected value, index 2 of Integrate, over the
            // target's 2.5–3.5 window.
            Assert.Equal(file.Traces.Single(t => t.Transition.Equals(A)).Integrate(2.5, 3.5)[2], double.Parse(rowA["Area"]), 6);
            // Without an internal standard the normalized area stays -1, which the table prints as
            // n.a.
            Assert.Equal("n.a.", rowA["Normalized_Area"]);

            var channelB = Channel(analyzer, B);
            Assert.Equal(new[] { true }, analyzer.RemoveTargets(new[] { targets[1] }).ToArray());
            // Removal also unlinks the target from the channel it was related to.
            Assert.DoesNotContain(targets[1], channelB.RelatedTargets);
            Assert.DoesNotContain(Rows(analyzer.ResultTargetText), row => row["Target"] == "CompoundB");

            var helper = new MrmDataBaseHelper();
            helper.SetStaticDataSource(analyzer.LibraryItems);
            Assert.Equal("RefA", (await helper.SearchCompoundForTransition(new Transition(200.3, 100.0, Polarity.Positive), true)).Single().CompoundName);
            // A Q1 offset of 0.15 from RefA matches, while 0.25 does not.
            Assert.Empty(await helper.SearchCompoundForTransition(new Transition(200.4, 100.1, Polarity.Positive), true));
            Assert.Equal(new[] { Channel(analyzer, A) }, A.FindTargets(analyzer.Channels).ToArray());
            // (250, 125) lies 49.9/24.9 from A and 50.2/25.2 from B, both inside the tolerance of
            // 51/26, so both channels are found.
            Assert.Equal(2, new Transition(250, 125, Polarity.Positive).FindTargetsWithTolerance(analyzer.Channels, new TransitionTolerance { Q1 = 51, Q3 = 26 }).Count());
        }

        [Fact]
        public async Task Job11_deisotoping_subtracts_the_lighter_channel_and_rewinds()
        {
            var lighter = Peak(3, 10000);
            var heavier = Peak(6, 1000);
            // The heavier channel carries its own peak at 6 plus a tenth of the lighter peak at 3,
            // the share that deisotoping should strip out.
            double[] mixed = heavier.Zip(lighter, (h, l) => h + 0.1 * l).ToArray();
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, lighter), (A1, mixed)));
            // Two references on A with different formulas give two candidate ratios for the step
            // from A to A1.
            await analyzer.AddLibraryItems(Import(analyzer, LibraryHeader
                + "Sugar\t200.1\t100.1\t\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n"
                + "Amine\t200.1\t100.1\t\tPositive\tC10H15N\tC2H5N\tConstantProduct\t0\t10\r\n", IntegrationTargetType.Reference));
            var channelA = Channel(analyzer, A);
            var channelA1 = Channel(analyzer, A1);
            // The last two arguments are the Q1 and Q3 steps from A to A1, both 1.
            double sugar = Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantProduct, 10, 1, 1);
            double amine = Isotope.iRatio("C10H15N", "C2H5N", MS2FormulaType.ConstantProduct, 10, 1, 1);
            Assert.NotEqual(sugar, amine);

            Assert.Equal("", analyzer.ResolveAllIsotopeEffects2(DeisotopeStrategy.Defensive));
            // Defensive picks the smaller of the two ratios.
            Assert.Equal(Math.Min(sugar, amine), channelA1.DeisotopedByTargets[channelA], 12);
            // A second pass overwrites the stored factor with the larger, Aggressive ratio.
            analyzer.ResolveAllIsotopeEffects(DeisotopeStrategy.Aggressive);
            double factor = Math.Max(sugar, amine);
            Assert.Equal(factor, channelA1.DeisotopedByTargets[channelA], 12);
            // The factor is recorded on both ends of the pair: on A1 as lighter-by and on A as
            // heavier.
            Assert.Equal(factor, channelA.DeisotopeTargets[channelA1], 12);
            // A is never the heavier side, because A1 − A gives a Q1 step of −1, below the minimum
            // of 1.
            Assert.Empty(channelA.DeisotopedByTargets);
            // One lighter/heavier pair counts as 1.
            Assert.Equal(1, analyzer.CountDeisotopingNumbers());

            var trace = channelA1.TargetTraces.Values.Single()[0];
            analyzer.DeisotopeAllTargets();
            Assert.True(analyzer.IsDeisotoped);
            for (int i = 0; i < Time.Length; i++)
            {
                // The expected intensity clips negative differences to 0. For example, where the
                // 0.1·lighter share exceeds what remains, the point reads 0.
                Assert.Equal(Math.Max(0, mixed[i] - factor * lighter[i]), trace.Intensity[i], 6);
            }
            var file = analyzer.DataFiles[0];
            // Deisotope recomputes the channel's areas, so the stored area matches the modified
            // trace.
            Assert.Equal(trace.Integrate(0, 120)[0], channelA1.AreasOfRegionOfInterests[channelA1][file][0].Area, 6);

            analyzer.RemoveDeisotopingResultsForAllTargets();
            // Rewinding restores the exact mixed intensities.
            Assert.Equal(mixed, trace.Intensity);
            Assert.False(analyzer.IsDeisotoped);
        }

        [Fact]
        public async Task Job12_selection_grouping_and_display_ranges()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("ctrl_1", (A, Peak(3, 1000))));
            analyzer.AddDataFile(await Load("treat_1", (A, Peak(3, 3000))));
            var target = Import(analyzer, TargetList, IntegrationTargetType.Target)[0];
            analyzer.AddTargets(new[] { target });
            var channel = Channel(analyzer, A);
            // The tag CTRL groups the file named ctrl_1, so matching ignores case, and the group
            // key keeps the tag's spelling.
            analyzer.GroupingTags = new System.Collections.Generic.HashSet<string> { "CTRL", "treat" };

            // A channel that the analyzer does not hold cannot be selected.
            Assert.False(analyzer.SelectChannel(new IntegrationTarget("x", B, 0, 120, IntegrationTargetType.Channel, analyzer)));
            Assert.True(analyzer.SelectChannel(channel));
            var grouped = analyzer.GroupedAreas;
            // Each group holds one list per file, here with one area per trace.
            Assert.Equal(channel.AreasOfRegionOfInterests[channel][analyzer.DataFiles[0]][0].Area, grouped["CTRL"].Single().Single());
            Assert.Equal(channel.AreasOfRegionOfInterests[channel][analyzer.DataFiles[1]][0].Area, grouped["treat"].Single().Single());
            Assert.Equal(0, analyzer.DisplayTimeWindow.start);
            Assert.Equal(10, analyzer.DisplayTimeWindow.end);
            // Without zoom, the display spans 0–10 and the intensity range reaches the highest
            // peak, 3000.
            Assert.Equal(3000, analyzer.DisplayIntensityRange.max, 6);

            Assert.True(analyzer.SelectTarget(target));
            // Selecting a target groups the target's own areas on the linked channel.
            Assert.Equal(target.AreasOfRegionOfInterests[channel][analyzer.DataFiles[1]][0].Area, analyzer.GroupedAreas["treat"].Single().Single());
            analyzer.IsInZoomMode = true;
            Assert.Equal(CustomDisplayTimeWindowType.IntegrationTimeWindowWithMargin, analyzer.CustomDisplayTimeWindowType);
            Assert.Equal(1.0, analyzer.DisplayTimeWindow.start, 9);
            // For the 2.5–3.5 window, the margin yields 1.0–5.0, 1.5 on each side.
            Assert.Equal(5.0, analyzer.DisplayTimeWindow.end, 9);
            Assert.Equal(3000, analyzer.DisplayIntensityRange.max, 6);

            analyzer.analyzerMode = Analyzer2.AnalyzerMode.Target;
            analyzer.DeselectTarget();
            Assert.Null(analyzer.SelectedTarget);
            Assert.True(analyzer.SelectTarget(target));
            // In Target mode, reselecting after a deselect leaves the grouped areas empty.
            Assert.Empty(analyzer.GroupedAreas);
        }

        [Fact]
        public async Task Job13_alignment_anchors_each_file_on_the_mean_peak_time()
        {
            var file1 = await Load("s1", (A, Peak(3.0, 1000)));
            var file2 = await Load("s2", (A, Peak(3.4, 1000)));
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(file1);
            analyzer.AddDataFile(file2);
            var target = Import(analyzer, TargetList, IntegrationTargetType.Target)[0];
            analyzer.AddTargets(new[] { target });
            var channel = Channel(analyzer, A);
            // The channel window is widened to 2.0–4.5 so that both peaks, at 3.0 and 3.4, lie
            // inside it for the peak search.
            channel.IntegrationTimeWindow.Set(2.0, 4.5);
            analyzer.SelectChannel(channel);

            analyzer._FindPeakAndAddAnchor();

            // Each file's peak time is anchored to the mean of the two peaks, (3.0 + 3.4)/2 = 3.2.
            Assert.Equal(3.2, file1.RetentionTimeAnchorPoints[3.0], 9);
            Assert.Equal(3.2, file2.RetentionTimeAnchorPoints[3.4], 9);
            Assert.Same(channel, file1.RetentionTimeAnchorSourceTraces[3.0]);
            var trace = file2.Traces[0];
            Assert.Equal(3.2, trace.GetCorrectedTime(34), 9);
            Assert.Equal(3.2, trace.CorrectedTime[34], 9);
            // Below the first anchor, times scale linearly from zero: 3.3 becomes 3.2·3.3/3.4 ≈
            // 3.106.
            Assert.Equal(3.2 * 3.3 / 3.4, trace.CorrectedTime[33], 9);
            double start = (Points.Lerp(2.5, file1.RetentionTimeAnchorPoints) + Points.Lerp(2.5, file2.RetentionTimeAnchorPoints)) / 2;
            // The target start 2.5 maps to about 2.667 in s1 and 2.353 in s2, and the window takes
            // their mean, about 2.510.
            Assert.Equal(start, target.IntegrationTimeWindow.start, 9);

            file2.AddRetentionTimeAnchor(channel, 8.0, 8.5);
            file2.RefineRetentionTimeAnchor(8.0, 9.0);
            // Index 80 is time 8.0. After refining, its anchor maps it to 9.0, and the trace's
            // cached corrected times follow.
            Assert.Equal(9.0, new CorrectedTime(file2.Traces[0].Time, file2.RetentionTimeAnchorPoints)[80], 9);
            Assert.Equal(9.0, trace.CorrectedTime[80], 9);
            file2.RemoveRetentionTimeAnchor(8.0);
            // Beyond the last anchor, that anchor's shift, 3.2 − 3.4 = −0.2, carries on, so 8.0
            // becomes 7.8.
            Assert.Equal(8.0 + 3.2 - 3.4, trace.CorrectedTime[80], 9);
            file2.ClearRetentionTimeAnchors();
            // With no anchors left, corrected time equals raw time.
            Assert.Equal(8.0, trace.CorrectedTime[80], 9);
        }

        [Fact]
        public async Task Job14_found_features_become_targets()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Peak(3, 1000)), (B, Peak(6, 800))));
            await analyzer.AddLibraryItems(Import(analyzer, LibraryHeader + "RefA\t200.1\t100.1\t\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n", IntegrationTargetType.Reference));

            var trace = analyzer.DataFiles[0].Traces.Single(t => t.Transition.Equals(A));
            Assert.Equal(1, analyzer.FindFeaturesAndAddTargets(trace));
            var feature = analyzer.Targets.Single();
            Assert.InRange(3.0, feature.IntegrationTimeWindow.start, feature.IntegrationTimeWindow.end);
            // Finding the same feature again adds nothing, so repeated runs create no duplicates.
            Assert.Equal(0, analyzer.FindFeaturesAndAddTargets(trace));

            analyzer.AddTargetsAboveIntensityThreshold(500, 1, 0.1, 0.1);
            var named = analyzer.Targets.Single(t => t.CompoundName.StartsWith("RefA("));
            // A region on a channel linked to a reference is named after it, followed by the
            // window. Channel B has no reference, so its name is only the window.
            Assert.Equal("RefA(2.7-3.3)", named.CompoundName);
            Assert.Equal(A, named.Transition);
            Assert.Equal(B, analyzer.Targets.Single(t => t.CompoundName == "(5.8-6.2)").Transition);
        }

        [Fact]
        public async Task Job16_confirmation_transition_tables()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Peak(3, 20000)), (B, Peak(5, 500))));
            await analyzer.AddLibraryItems(Import(analyzer, LibraryHeader
                + "RefA\t200.1\t100.1\t\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n"
                + "RefA\t200.1\t80.1\t\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n", IntegrationTargetType.Reference));
            analyzer.AddTargets(Import(analyzer, TargetList, IntegrationTargetType.Target));

            var rows = Rows(analyzer.ConfirmationMRMTransitions());
            // The two RefA transitions are listed in ascending m/z(2), not in library order.
            Assert.Equal(new[] { "80.1", "100.1" }, rows.Select(row => row["m/z(2)"]).ToArray());
            Assert.All(rows, row =>
            {
                Assert.Equal("RefA", row["Name"]);
                // Positive polarity is written as 0, and the empty CE as 0.
                Assert.Equal("0", row["Polarity"]);
                // Times come from CompoundA's window on channel A, 2.5–3.5.
                Assert.Equal("2.5", row["Start Time"]);
                Assert.Equal("3.5", row["End Time"]);
                Assert.Equal("1", row["Event"]);
                Assert.Equal("0", row["Target Collision Energy"]);
            });

            var old = Rows(analyzer.ConfirmationMRMTransitionsOldVersion());
            // The older table keeps library order, numbers the events 1 and 2, and uses the
            // library window 0–10.
            Assert.Equal(new[] { "100.1", "80.1" }, old.Select(row => row["m/z(2)"]).ToArray());
            Assert.Equal(new[] { "1", "2" }, old.Select(row => row["Event"]).ToArray());
            Assert.Equal("0", old[1]["Target Collision Energy"]);
            Assert.All(old, row => Assert.Equal("0", row["Start Time"]));
            Assert.All(old, row => Assert.Equal("10", row["End Time"]));

            var zero = new Analyzer2();
            zero.AddDataFile(await Load("s2", (new Transition(200.1, 100.1, 0, Polarity.Positive), Peak(3, 20000))));
            await zero.AddLibraryItems(Import(zero, LibraryHeader + "RefA\t200.1\t100.1\t0\tPositive\tC6H12O6\tC2H4O2\tConstantProduct\t0\t10\r\n", IntegrationTargetType.Reference));
            // An explicit CE of 0 is also written as 0.
            Assert.Equal("0", Rows(zero.ConfirmationMRMTransitionsOldVersion()).Single()["Target Collision Energy"]);
        }

        [Fact]
        public async Task Job17_standards_with_levels_give_a_calibration_curve()
        {
            var analyzer = new Analyzer2();
            var levels = new[] { 1.0, 2.0, 4.0 };
            foreach (var level in levels) analyzer.AddDataFile(await Load("std" + level, (A, Peak(3, 1000 * level))));
            var sample = await Load("sample", (A, Peak(3, 3000)));
            analyzer.AddDataFile(sample);
            var target = Import(analyzer, TargetList, IntegrationTargetType.Target)[0];
            analyzer.AddTargets(new[] { target });

            // The standards have peak heights 1000, 2000 and 4000 for levels 1, 2 and 4, so area
            // grows in step with level.
            for (int i = 0; i < levels.Length; i++) analyzer.SetDataFileType(analyzer.DataFiles[i], DataFileType.Standard, levels[i]);

            Assert.Equal(DataFileType.Standard, analyzer.DataFiles[0].DataFileType);
            Assert.Equal("STD:", analyzer.DataFiles[0].DataFileTypeShortString);
            Assert.Equal(2.0, analyzer.DataFiles[1].Level);
            var area = double.Parse(Rows(analyzer.ResultTargetText).Single(row => row["SampleName"] == "sample")["Area"]);
            // The sample peak of 3000 lies between these points and reads back as level 3.
            Assert.Equal(3.0, target.CalibrationCurve.AreaToConc(area), 6);

            analyzer.DataFiles[2].Level = 8;
            var stdArea = double.Parse(Rows(analyzer.ResultTargetText).Single(row => row["SampleName"] == "std4")["Area"]);
            // Setting Level directly and reading the table again rebuilds the curve from level 8.
            // The std4 area then no longer maps back to 4.
            Assert.NotEqual(4.0, target.CalibrationCurve.AreaToConc(stdArea), 3);
        }

        [Fact]
        public async Task Job18_internal_standard_normalization()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Peak(3, 1000)), (B, Peak(5, 4000))));
            var targets = Import(analyzer, TargetList, IntegrationTargetType.Target);
            analyzer.AddTargets(targets);
            var istd = targets[1];

            istd.IsInternalStandard = true;
            // Setting the flag enters the target in InternalStandards.
            Assert.Equal(new[] { istd }, analyzer.InternalStandards.ToArray());
            analyzer.SetNormalizedByTarget(targets[0], istd);
            analyzer.CalculateAllAreas();
            var rows = Rows(analyzer.ResultTargetText);
            var rowA = rows.Single(row => row["Target"] == "CompoundA");
            var rowB = rows.Single(row => row["Target"] == "CompoundB");
            Assert.Equal("CompoundB", rowA["InternalStandard"]);
            // The normalized area is A's area divided by B's: with peaks of 1000 and 4000 of equal
            // width, that is about 0.25.
            Assert.Equal(double.Parse(rowA["Area"]) / double.Parse(rowB["Area"]), double.Parse(rowA["Normalized_Area"]), 9);

            istd.IsInternalStandard = false;
            // Clearing the flag also detaches the targets normalized by it, and their column
            // reverts to n.a.
            Assert.Null(targets[0].NormalizedByTarget);
            Assert.Empty(analyzer.InternalStandards);
            Assert.Equal("n.a.", Rows(analyzer.ResultTargetText).Single(row => row["Target"] == "CompoundA")["Normalized_Area"]);
        }

        [Fact]
        public async Task Job6_targets_and_anchor_points_round_trip()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Peak(3, 1000))));
            var file = analyzer.DataFiles[0];
            var targets = Import(analyzer, TargetList, IntegrationTargetType.Target);
            Assert.Equal(new[] { "CompoundA", "CompoundB" }, targets.Select(t => t.CompoundName).ToArray());
            Assert.Equal(4.5, targets[1].IntegrationTimeWindow.start);
            analyzer.AddTargets(targets);
            file.AddRetentionTimeAnchor(Channel(analyzer, A), 3.0, 3.2);

            var combined = new MemoryStream();
            // Exporting with the data files writes the two targets plus the file's one anchor
            // point, three entries.
            Assert.Equal(3, (await IntegrationTargetImporter.ExportTargets(combined, targets, analyzer.DataFiles)).Length);
            var text = System.Text.Encoding.UTF8.GetString(combined.ToArray());

            var read = IntegrationTargetImporter.ImportTargetsAndRetentionTimeAnchorPoints(analyzer, TextStream(text), null, IntegrationTargetType.Target);
            // The anchor row reads back as a null entry among the targets, while ImportTargets
            // skips it.
            Assert.Equal(new[] { "CompoundA", "CompoundB", null }, read.Select(t => t?.CompoundName).ToArray());
            Assert.Equal(2, IntegrationTargetImporter.ImportTargets(analyzer, TextStream(text), null, IntegrationTargetType.Target).Length);

            var points = RetentionTimeAnchorPoint.LoadAnchorPointsFromStream(TextStream(text));
            Assert.Equal(file.GUID, points.Single().OwnerID);
            // Points are dropped when their owner is not among the given files.
            Assert.Empty(RetentionTimeAnchorPoint.ResolveOwners(points, new DataFile[0]));
            points = RetentionTimeAnchorPoint.ResolveOwners(points, new[] { file });
            Assert.Same(file, points.Single().Owner);

            file.ClearRetentionTimeAnchors();
            analyzer.SetRetentionTimeAnchor(points[0]);
            Assert.Equal(3.2, file.RetentionTimeAnchorPoints[3.0]);

            var a = new RetentionTimeAnchorPoint("x", null, null, 2.0, 5);
            var b = new RetentionTimeAnchorPoint("y", null, null, 2.4, 5);
            var c = new RetentionTimeAnchorPoint("z", null, null, 7.0, 2.2);
            RetentionTimeAnchorPoint.UpdateCorrectedTimes(new[] { a, b, c });
            // a and b share the value 5 and both get 2.2, the mean of 2.0 and 2.4; c, alone with
            // 2.2, keeps 7.0.
            Assert.Equal(new[] { 2.2, 2.2, 7.0 }, new[] { a.CorrectedTime, b.CorrectedTime, c.CorrectedTime }.Select(x => Math.Round(x, 9)).ToArray());

            var plain = new MemoryStream();
            await IntegrationTargetImporter.ExportTargets(plain, targets);
            var again = IntegrationTargetImporter.ImportTargets(analyzer, TextStream(System.Text.Encoding.UTF8.GetString(plain.ToArray())), null, IntegrationTargetType.Target);
            // Without data files the export holds only the targets, and they read back equal.
            Assert.Equal(targets, again);
        }
    }
}
