/*
 * Tests the legacy analysis layer: target import, the Analyzer pipeline, chart series, formula and
 * isotope arithmetic, experiment groups, and tab-separated text reading and writing. The Analyzer
 * test uses a fixed call order: add a data file and targets, resolve targets, resolve isotope
 * effects, deisotope, calculate areas, read the report, then rewind and recalculate. Synthetic
 * samples come from LoadSample, which builds traces with the TestFiles helpers. The only state the
 * tests share is the three static transitions; each test builds its own Analyzer, files and
 * readers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Traces.Formula;
using Traces.Text;
using Traces.TextFileHandler;
using Xunit;
using static Traces.Tests.TestFiles;

namespace Traces.Tests
{
    /// <summary>
    /// Jobs 7, 8, 19, 21 and 22: the older Analyzer with Target, the chart, formulas, experiment
    /// groups and tab-separated text.
    /// </summary>
    public class LegacyTests
    {
        /// <summary>
        /// Light and Heavy differ by 1.0 in both Q1 and Q3. All three transitions are positive and
        /// have no collision energy argument.
        /// </summary>
        static readonly Transition Light = new Transition(200.1, 100.1, Polarity.Positive);
        static readonly Transition Heavy = new Transition(201.1, 101.1, Polarity.Positive);
        static readonly Transition Other = new Transition(300.2, 150.2, Polarity.Positive);

        /// <summary>
        /// The Heavy trace is the Light trace scaled point by point by 0.1. Before deisotoping,
        /// Heavy's area is therefore exactly 0.1 of Light's, which the rewind check relies on.
        /// Other is an unrelated peak, so it adds to the file total without touching the isotope
        /// pair.
        /// </summary>
        static Task<DataFile> LoadSample(string name)
        {
            var light = Peak(3, 10000);
            return Load(name, (Light, light), (Heavy, light.Select(x => 0.1 * x).ToArray()), (Other, Peak(5, 2000)));
        }

        [Fact]
        public async Task Job7_legacy_targets_resolved_deisotoped_integrated_and_reported()
        {
            // The imported list keeps file order and includes LightB, and a target's CE reads as
            // 0. Freshly imported targets carry no trace data until ResolveAllTargets links them
            // to a file.
            var targets = TargetImporter.ImportTargets(DataPath("legacy_targets.txt"));
            Assert.Equal(new[] { "Light", "LightB", "Heavy", "Other" }, targets.Select(t => t.CompoundName).ToArray());
            Assert.Equal("C6H12O6", targets[0].Formula);
            Assert.Equal(0, targets[0].Transition.CE);
            // Re-importing under a comma-decimal culture must give the same Q1 values and an end
            // time of 3.5. This shows the importer parses numbers without depending on the current
            // culture.
            var comma = await InCommaCulture(() => Task.FromResult(TargetImporter.ImportTargets(DataPath("legacy_targets.txt"))));
            Assert.Equal(targets.Select(t => t.Transition.Q1), comma.Select(t => t.Transition.Q1));
            Assert.Equal(3.5, comma[0].IntegrationEndTime);
            Assert.False(targets[0].HasTraceData);

            var file = await LoadSample("s1");
            var analyzer = new Analyzer();
            analyzer.AddDataFile(file);
            analyzer.AddTarget(targets.ToList());
            analyzer.ResolveAllTargets();
            analyzer.ResolveAllIsotopeEffects();
            var light = analyzer.Targets.Single(t => t.CompoundName == "Light");
            var heavy = analyzer.Targets.Single(t => t.CompoundName == "Heavy");
            // The expected effect is computed here directly from the Light and product formulas.
            // Analyzer must store the same value in Light's DeisotopeTargets, keyed by the Heavy
            // target object, and count exactly one deisotoping pair.
            double effect = Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantProduct, 10, 1, 1);
            Assert.Equal(effect, light.DeisotopeTargets[heavy], 12);
            Assert.Equal(1, analyzer.CountDeisotopingNumbers());

            analyzer.DeisotopeAllTargets();
            analyzer.CalculateAllAreas();
            double lightArea = light.Areas[0];
            // Light's area is the integral of the file's first trace over its 2.5–3.5 window.
            // Heavy started at 0.1 × lightArea, and deisotoping removes effect × lightArea from
            // it, leaving (0.1 − effect) × lightArea.
            Assert.Equal(file.Traces[0].TraceData.Integrate(2.5, 3.5)[0], lightArea, 6);
            Assert.Equal((0.1 - effect) * lightArea, heavy.Areas[0], 3);

            // The report lists Light, Heavy and Other, but not LightB. Every row is marked
            // Deisotoped, and the TotalArea column equals the file's TotalArea, which is the sum
            // of the three reported targets' areas.
            var rows = Rows(analyzer.ResultText);
            Assert.Equal(new[] { "Light", "Heavy", "Other" }, rows.Select(row => row["Metabolite"]).ToArray());
            Assert.All(rows, row => Assert.Equal("Deisotoped", row["IsDeisotoped"]));
            Assert.Equal(file.TotalArea, double.Parse(rows[0]["TotalArea"]), 6);
            Assert.Equal(light.Areas.Sum() + heavy.Areas.Sum() + analyzer.Targets.Last().Areas.Sum(), file.TotalArea, 6);
            // Fraction(ppm) is 1e6 × area / total. For example, an area of 50 in a total of 200
            // gives 250000.
            Assert.Equal(1e6 * lightArea / file.TotalArea, double.Parse(rows[0]["Fraction(ppm)"]), 3);

            // RewindToOriginal discards the deisotoped intensities. Areas must be recalculated
            // afterwards, and then Heavy returns to 0.1 × lightArea.
            analyzer.RewindToOriginal();
            analyzer.CalculateAllAreas();
            Assert.Equal(0.1 * lightArea, heavy.Areas[0], 3);
            Assert.False(analyzer.IsDeisotoped);

            var method = new ShimadzuMRMMethod();
            Assert.True(method.LoadTargetsFromSettingFile(DataPath("legacy_targets.txt")));
            // Reducing by Q1 merges Light and LightB into one target named "Light / LightB" with
            // Q1 200.2. A missing settings file makes the load return false rather than throw.
            Assert.True(method.ReduceTargetsByQ1());
            Assert.Equal(new[] { "Light / LightB", "Heavy", "Other" }, method.Targets.Select(t => t.CompoundName).ToArray());
            Assert.Equal(200.2, method.Targets[0].Transition.Q1);
            Assert.False(new ShimadzuMRMMethod().LoadTargetsFromSettingFile(DataPath("missing.txt")));
        }

        [Fact]
        public void Legacy_target_list_without_a_formula_column_is_refused()
        {
            var path = System.IO.Path.GetTempFileName();
            try
            {
                // The header has Q1, Q3, CE, Polarity and the integration window but no Formula
                // column, and the CE cell is empty. The importer must return null for this list.
                System.IO.File.WriteAllText(path, "Name\tQ1\tQ3\tCE\tPolarity\tIntegrationStartTime\tIntegrationEndTime\r\nA\t1\t2\t\tPositive\t0\t1\r\n");
                Assert.Null(TargetImporter.ImportTargets(path));
            }
            finally { System.IO.File.Delete(path); }
        }

        [Fact]
        public async Task Job8_chart_of_a_target_and_its_image_on_the_clipboard()
        {
            var file = await LoadSample("s1");
            var analyzer = new Analyzer();
            analyzer.AddDataFile(file);
            // The target is added and resolved before charting so that LoadTraces has trace data
            // to plot.
            var target = new Target("Light", new Transition(200.1, 100.1, 0, Polarity.Positive), 2.5, 3.5);
            analyzer.AddTarget(target);
            analyzer.ResolveAllTargets();

            var chromatogram = new Chromatogram();
            // LoadTraces over 2–4 adds two series: the original intensities first, then the
            // current ones in red with width 2. The x values run from 2.0 to 4.0 in 0.1 steps,
            // which is the 21 points from Range(20, 21) divided by 10. With no deisotoping done,
            // both series hold the same y values.
            chromatogram.LoadTraces(target, 2, 4);
            Assert.Equal(2, chromatogram.chart.Series.Count);
            var original = chromatogram.chart.Series[0];
            var current = chromatogram.chart.Series[1];
            Assert.Equal(Color.Red, current.Color);
            Assert.Equal(2, current.BorderWidth);
            Assert.Equal(Enumerable.Range(20, 21).Select(i => i / 10.0).ToArray(), current.Points.Select(p => p.XValue).ToArray());
            Assert.Equal(10000, current.Points.Max(p => p.YValues[0]), 6);
            Assert.Equal(original.Points.Select(p => p.YValues[0]), current.Points.Select(p => p.YValues[0]));
            Assert.Equal(2, chromatogram.chartarea.AxisX.Minimum);
            Assert.Equal(4, chromatogram.chartarea.AxisX.Maximum);

            // Mono's clipboard does not hand the image back, so the copy is only run here.
            chromatogram.SaveImageToClipBoard();

            // Clear empties every series' points but keeps the series themselves. addSeries then
            // appends a third series, whose width follows its second argument (0 gives width 1).
            chromatogram.Clear();
            Assert.All(chromatogram.series, s => Assert.Empty(s.Points));
            chromatogram.addSeries(Color.Blue, 0);
            Assert.Equal(1, chromatogram.series.Last().BorderWidth);
            Assert.Equal(3, chromatogram.chart.Series.Count);
        }

        [Fact]
        public void Job19_formula_and_isotope_arithmetic()
        {
            // parseFormulaString writes an explicit count for every element, and
            // atomCountsFromFormula sums repeated elements: CH3CH3 has 1 + 1 = 2 carbons. The
            // dictionary form always holds C, H, N, O and P, with 0 for absent elements.
            Assert.Equal("C1H4O1", Formula.Formula.parseFormulaString("CH4O"));
            Assert.Equal(2, Formula.Formula.atomCountsFromFormula("CH3CH3", "C"));
            Assert.Equal(0, Formula.Formula.atomCountsFromFormula("CH4", "S"));
            Assert.Equal(new Dictionary<string, int> { { "C", 6 }, { "H", 12 }, { "N", 0 }, { "O", 6 }, { "P", 0 } }, Formula.Formula.GetFormulaInDictionary("C6H12O6"));
            Assert.Equal(12 + 4 * 1.00782503207, Formula.Formula.exactMassFromFormula("CH4", 0), 9);
            // The charge argument subtracts one electron mass per charge from the neutral mass: 12
            // plus four hydrogen masses.
            Assert.Equal(12 + 4 * 1.00782503207 - 0.00054857990946, Formula.Formula.exactMassFromFormula("CH4", 1), 9);
            // Subtract works element by element: C6H12O6 − C2H4O2 = C4H8O4. An all-zero result is
            // the empty string, and a negative count gives null. The dictionary overload instead
            // keeps the negative count, such as C: 1 − 2 = −1.
            Assert.Equal("C4H8O4", Formula.Formula.Subtract("C6H12O6", "C2H4O2"));
            Assert.Equal("", Formula.Formula.Subtract("CH4", "CH4"));
            Assert.Null(Formula.Formula.Subtract("CH4", "C2H4"));
            Assert.Equal(-1, Formula.Formula.Subtract(Formula.Formula.GetFormulaInDictionary("CH4"), Formula.Formula.GetFormulaInDictionary("C2H4"))["C"]);

            // A shift of 0 gives ratio 1. A shift of 1 on C2 is two carbons × ratio13C, and a
            // shift of 2 on O is ratio18O.
            Assert.Equal(1, Isotope.iRatio("C6H12O6", 0));
            Assert.Equal(2 * Formula.Constants.ratio13C, Isotope.iRatio("C2", 1), 12);
            Assert.Equal(Formula.Constants.ratio18O, Isotope.iRatio("O", 2), 12);
            Assert.Equal(Isotope.iRatio("C6H12O6", 1), Isotope.iRatio(Formula.Formula.GetFormulaInDictionary("C6H12O6"), 1), 12);
            // With a precursor shift of 2 and a product shift of 1 under ConstantProduct, the
            // ratio equals the M+1 ratio of the lost part C4H8O4 times the M+1 ratio of the
            // product C2H4O2. The table overload indexes the same value as [2][1].
            double shifted = Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantProduct, 3, 2, 1);
            Assert.Equal(Isotope.iRatio("C4H8O4", 1) * Isotope.iRatio("C2H4O2", 1), shifted, 12);
            Assert.Equal(shifted, Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantProduct, 3)[2][1], 12);
            Assert.Equal(shifted, Isotope.iRatio(Formula.Formula.GetFormulaInDictionary("C6H12O6"), Formula.Formula.GetFormulaInDictionary("C2H4O2"), MS2FormulaType.ConstantProduct, 3, 2, 1), 12);
            Assert.Equal(Isotope.iRatio("C2H4O2", 1), Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantNeutralLoss, 3, 1, 0), 12);
            // A product shift above the precursor shift gives 0. A product that is not contained
            // in the precursor gives 0 for single shifts and null for the table overload. With 0
            // as the fourth argument, the same invalid pair yields 1.
            Assert.Equal(0, Isotope.iRatio("C6H12O6", "C2H4O2", MS2FormulaType.ConstantProduct, 3, 1, 2));
            Assert.Equal(0, Isotope.iRatio("CH4", "C2H4", MS2FormulaType.ConstantProduct, 3, 1, 1));
            Assert.Null(Isotope.iRatio("CH4", "C2H4", MS2FormulaType.ConstantProduct, 3));
            Assert.Equal(1, Isotope.iRatio("CH4", "C2H4", MS2FormulaType.ConstantProduct, 0, 1, 1));
        }

        [Fact]
        public void Job21_experiment_groups_hold_each_file_once()
        {
            // Group names are compared case-sensitively, so "Control" is accepted next to
            // "control". Adding a file twice, or removing a file or group that is not there,
            // returns false and changes nothing.
            var experiment = new Experiment();
            Assert.True(experiment.AddGroup("control"));
            Assert.False(experiment.AddGroup("control"));
            Assert.True(experiment.AddGroup("Control"));
            var group = experiment.Groups[0];
            var file = new DataFile { SampleName = "s1" };
            Assert.True(group.AddDataFile(file));
            Assert.False(group.AddDataFile(file));
            Assert.Equal(new[] { file }, group.DataFiles.ToArray());
            Assert.True(group.RemoveDataFile(file));
            Assert.False(group.RemoveDataFile(file));
            Assert.True(experiment.RemoveGroup(group));
            Assert.False(experiment.RemoveGroup(group));
            experiment.Clear();
            Assert.Empty(experiment.Groups);
        }

        [Fact]
        public void Job22_tab_separated_text_read_and_written()
        {
            var reader = new TsvReader();
            // ReadTsv keys each row by header name. A trailing empty header cell is ignored, blank
            // lines are skipped, and data cells beyond the header are dropped.
            var rows = reader.ReadTsv("Name\tQ1\t\r\nA\t100\r\n\r\nB\t200\textra\r\n");
            Assert.Equal(new[] { "A", "B" }, rows.Select(r => r["Name"]).ToArray());
            Assert.Equal("200", rows[1]["Q1"]);
            // ReadTsv2 returns the header, then the rows, then the columns, so Item3[1] holds
            // every Q1 value. ReadTsv3 keeps empty cells in place.
            var split = reader.ReadTsv2("Name\tQ1\nA\t100\nB\t200\n");
            Assert.Equal(new[] { "Name", "Q1" }, split.Item1);
            Assert.Equal(new[] { "B", "200" }, split.Item2[1]);
            Assert.Equal(new[] { "100", "200" }, split.Item3[1]);
            Assert.Equal(new[] { "x", "", "y" }, reader.ReadTsv3("a\tb\nx\t\ty\n")[1]);

            // ReadTsv returns null for an empty header name between columns, a repeated header
            // name, or a row shorter than the header. ReadTsv2 returns null when there are no data
            // rows.
            Assert.Null(reader.ReadTsv("Name\t\tQ1\nA\tB\tC\n"));
            Assert.Null(reader.ReadTsv("Name\tName\nA\tB\n"));
            Assert.Null(reader.ReadTsv("Name\tQ1\nA\n"));
            Assert.Null(reader.ReadTsv2("Name\tQ1\n"));

            var builder = new TsvBuilder();
            // ToString is null until header and data are set. The header maps keys to column
            // titles, and a key missing from a row is written as an empty cell. Lines end with a
            // bare newline.
            Assert.Null(builder.ToString());
            builder.SetHeader(new Dictionary<string, string> { { "n", "Name" }, { "q", "Q1" } });
            builder.SetData(new List<IDictionary<string, string>> { new Dictionary<string, string> { { "n", "A" }, { "q", "1" } }, new Dictionary<string, string> { { "q", "2" } } });
            Assert.Equal("Name\tQ1\nA\t1\n\t2\n", builder.ToString());
        }
    }
}
