/*
 * Computes how high an isotope peak lying delta nominal mass units above the monoisotopic peak is,
 * relative to that peak, from the C, H, N and O counts of a formula. The public overloads take a
 * formula string, a count dictionary, or a precursor plus an MS2 formula, and each ends in the
 * private count-based iRatio. That core method asks GetIsotopeCombination for the ways to build
 * delta from 13C, 2H, 15N and 17O steps of 1 and 18O steps of 2. It then sums the products of
 * per-element Abundance factors. The MS2 overloads split the precursor into product ion and
 * fragment parts and multiply the ratios of the two parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Formula {
    /// <summary>
    /// Calculates isotope abundance ratios for formulas.
    /// </summary>
    public class Isotope {
        /// <summary>
        /// Calculates the isotope ratio of a formula for a given mass shift.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <param name="delta">The mass shift.</param>
        /// <returns>The isotope ratio.</returns>
        public static double iRatio(string formula, int delta) {
            // A shift of zero is the monoisotopic peak itself, so its ratio to itself is 1
            // whatever the formula.
            if (delta == 0) return 1;

            // Normalizing merges lower-case or repeated symbols, e.g. "ch3ch3" becomes "C2H6".
            // Only C, H, N and O feed the ratio; P is parsed but has no isotope term here.
            formula = Formula.parseFormulaString(formula);

            return iRatio(
                  Formula.atomCountsFromFormula(formula, "C"),
                  Formula.atomCountsFromFormula(formula, "H"),
                  Formula.atomCountsFromFormula(formula, "N"),
                  Formula.atomCountsFromFormula(formula, "O"),
                  delta);
        }

        /// <summary>
        /// Calculates the isotope ratio of a formula for a given mass shift.
        /// </summary>
        /// <param name="formula">The formula as atom counts.</param>
        /// <param name="delta">The mass shift.</param>
        /// <returns>The isotope ratio.</returns>
        public static double iRatio(Dictionary<string, int> formula, int delta) {
            if (delta == 0) return 1;

            // The dictionary must hold C, H, N and O keys, or the indexer throws
            // KeyNotFoundException; any other keys, such as P, are ignored.
            return iRatio(
                          formula["C"],
                          formula["H"],
                          formula["N"],
                          formula["O"],
                          delta);
        }

        /// <summary>
        /// Calculates the isotope ratios of a precursor and its MS2 part up to a given depth.
        /// </summary>
        /// <param name="PrecursorFormula">The precursor formula.</param>
        /// <param name="MS2Formula">The MS2 formula.</param>
        /// <param name="type">The MS2 formula type.</param>
        /// <param name="depth">The depth.</param>
        /// <returns>The isotope ratios.</returns>
        public static double[][] iRatio(string PrecursorFormula, string MS2Formula, MS2FormulaType type, int depth) {
            // Depth 0 has only the monoisotopic row. A negative depth yields null, as does a
            // subtraction that would leave a negative atom count.
            if (depth == 0) return new double[][] { new double[] { 1 } };
            if (depth < 0) return null;

            string ProductIonFormula = "";
            string FragmentFormula = "";
            // With ConstantNeutralLoss the MS2 formula is used as the product ion and the rest of
            // the precursor as the fragment; ConstantProduct assigns them the other way round.
            // With NotDefined both stay empty, which means zero atoms.
            if (type == MS2FormulaType.ConstantNeutralLoss) {
                ProductIonFormula = MS2Formula;
                FragmentFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                if (FragmentFormula == null) return null;
            } else if (type == MS2FormulaType.ConstantProduct) {
                ProductIonFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                FragmentFormula = MS2Formula;
                if (ProductIonFormula == null) return null;
            }

            // Row i splits a total precursor shift of i into j on the fragment and i - j on the
            // product ion, so the table is triangular. With depth 1, row 0 is {1} and row 1 is
            // {product ratio at 1, fragment ratio at 1}.
            double[][] ratios = new double[depth + 1][];

            for (int i = 0; i < (depth + 1); i++) {
                ratios[i] = new double[i + 1];
                for (int j = 0; j < (i + 1); j++) {
                    ratios[i][j] = iRatio(ProductIonFormula, i - j) * iRatio(FragmentFormula, j);
                }
            }
            return ratios.ToArray();
        }

        /// <summary>
        /// Calculates a single isotope ratio of a precursor and its MS2 part.
        /// </summary>
        public static double iRatio(string PrecursorFormula, string MS2Formula, MS2FormulaType type, int depth, int i, int j) {
            // Here depth only selects the early results, 1 for 0 and 0 for negative values; i and
            // j are used as given. The fragment cannot carry more shift than the total, so i < j
            // gives 0.
            if (depth == 0) return 1;
            if (depth < 0) return 0;
            if (i < j) return 0;

            string ProductIonFormula = "";
            string FragmentFormula = "";
            switch (type) {
                case MS2FormulaType.ConstantProduct:
                    ProductIonFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                    if (ProductIonFormula == null) return 0;
                    FragmentFormula = MS2Formula;
                    break;
                case MS2FormulaType.ConstantNeutralLoss:
                    FragmentFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                    if (FragmentFormula == null) return 0;
                    ProductIonFormula = MS2Formula;
                    break;
                default:
                    break;
            }

            // This is one cell of the table overload, e.g. i = 2, j = 1 multiplies the product ion
            // ratio at 1 by the fragment ratio at 1. With NotDefined both formulas are empty,
            // giving 1 when i and j are 0 and 0 otherwise.
            return iRatio(ProductIonFormula, i - j) * iRatio(FragmentFormula, j);
        }


        /// <summary>
        /// Calculates a single isotope ratio of a precursor and its MS2 part.
        /// </summary>
        public static double iRatio(Dictionary<string, int> PrecursorFormula, Dictionary<string, int> MS2Formula, MS2FormulaType type, int depth, int i, int j) {
            if (depth == 0) return 1;
            if (depth < 0) return 0;
            if (i < j) return 0;

            Dictionary<string, int> ProductIonFormula;
            Dictionary<string, int> FragmentFormula;
            switch (type) {
                case MS2FormulaType.ConstantProduct:
                    ProductIonFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                    if (ProductIonFormula == null) return 0;
                    FragmentFormula = MS2Formula;
                    break;
                case MS2FormulaType.ConstantNeutralLoss:
                    FragmentFormula = Formula.Subtract(PrecursorFormula, MS2Formula);
                    if (FragmentFormula == null) return 0;
                    ProductIonFormula = MS2Formula;
                    break;
                default:
                    // With an undefined type, both parts hold no atoms, as the empty formulas of
                    // the string overload do.
                    ProductIonFormula = new Dictionary<string, int> { { "C", 0 }, { "H", 0 }, { "N", 0 }, { "O", 0 } };
                    // The copy keeps the two parts from sharing one dictionary instance.
                    FragmentFormula = new Dictionary<string, int>(ProductIonFormula);
                    break;
            }

            return iRatio(ProductIonFormula, i - j) * iRatio(FragmentFormula, j);
        }

        /// <summary>
        /// Each factor is a probability for that many heavy atoms relative to none, so the sum is
        /// the peak height relative to the monoisotopic one. For C2 with delta 1, only the 13C
        /// combination is non-zero: 2 × ratio13C ≈ 0.0216.
        /// </summary>
        private static double iRatio(int countC, int countH, int countN, int countO, int delta) {
            if (delta == 0) return 1.0;
            double result = 0;
            // The step weights follow the column order used below: 13C, 2H, 15N and 17O add 1
            // each, and 18O adds 2.
            int[][] combList = GetIsotopeCombination(new int[] { 1, 1, 1, 1, 2 }, delta);

            for (int i = 0; i < combList.Length; i++) {
                double term = 1.0;
                term *= Abundance(Constants.ratio13C, countC, combList[i][0]);     // 13-C
                term *= Abundance(Constants.ratio2H, countH, combList[i][1]);     // deuterium
                term *= Abundance(Constants.ratio15N, countN, combList[i][2]);     // 15-N
                term *= Abundance(Constants.ratio17O, countO, combList[i][3]);     // 17-O

                // An oxygen already counted as 17O cannot also be 18O, so the 18O factor draws on
                // the oxygens left over.
                term *= Abundance(Constants.ratio18O, countO - combList[i][3], combList[i][4]);     // 18-O

                result += term;
            }
            return result;
        }


        /// <summary>
        /// Same calculation as the count-based overload, with counts read by position: 0 is C, 1 is
        /// H, 2 is N and 3 is O.
        /// </summary>
        private static double iRatio(List<int> counts, int delta) {
            if (delta == 0) return 1.0;
            double result = 0;
            int[][] combList = GetIsotopeCombination(new int[] { 1, 1, 1, 1, 2 }, delta);
            
            for (int i = 0; i < combList.Length; i++) {
                double term = 1.0;
                term *= Abundance(Constants.ratio13C, counts[0], combList[i][0]);     // 13-C
                term *= Abundance(Constants.ratio2H, counts[1], combList[i][1]);     // deuterium
                term *= Abundance(Constants.ratio15N, counts[2], combList[i][2]);     // 15-N
                term *= Abundance(Constants.ratio17O, counts[3], combList[i][3]);     // 17-O
                term *= Abundance(Constants.ratio18O, counts[3]-combList[i][3], combList[i][4]);     // 18-O

                result += term;
            }
            return result;
        }

        /// <summary>
        /// Lists the step-count vectors whose weighted sum equals Delta, with columns in the
        /// caller's DeltaList order; Delta below 1 yields null. Array.Sort below reorders the
        /// caller's DeltaList array in place.
        /// </summary>
        private static int[][] GetIsotopeCombination(int[] DeltaList, int Delta) {
            if (Delta < 1) return null;

            int length = DeltaList.Length;
            int[] result = new int[length];
            int[] keys = new int[length];
            var answerList = new List<int[]>();
            int i, j;
            int dummyDelta;

            for (i = 0; i < length; i++)
                keys[i] = i;

            // The steps are sorted ascending, and keys records their original positions, so the
            // search can go from the largest step to the smallest. Each recorded vector is sorted
            // back by key so its columns match the caller's order.
            Array.Sort(DeltaList, keys);
            // The smallest step must be 1 so that any remainder left by the larger steps can be
            // filled exactly.
            if (DeltaList[0] != 1) return null;

            //*** FIND ALL POSSIBLE COMBINATIONS ***//
            dummyDelta = Delta;
            foreach (int num in result)
                result[num] = 0;

            // Greedy descent: from position i downward, each step takes as many units as fit into
            // what is left, and when nothing remains the vector is recorded. The count at that
            // position is then lowered by one and the remainder recomputed, so the next pass uses
            // smaller steps. For Delta 1 with {1,1,1,1,2}, four vectors come out, each with a
            // single 1-step atom.
            for (i = length - 1; i >= 0; i--) {
                for (j = i; j >= 0; j--) {
                    result[j] = dummyDelta / DeltaList[j];
                    i = j;
                    if (dummyDelta % DeltaList[j] == 0) {
                        int[] result_cp = new int[length];
                        int[] keys_cp = new int[length];
                        keys.CopyTo(keys_cp, 0);
                        result.CopyTo(result_cp, 0);
                        Array.Sort(keys_cp, result_cp);
                        answerList.Add(result_cp);
                        break;
                    } else {
                        dummyDelta = dummyDelta % DeltaList[j];
                        if (j == 0) break;
                    }
                }

                result[i]--;
                dummyDelta -= result[i] * DeltaList[i];

                // At position 0, the units held there go back into the remainder, and the next
                // higher position with a non-zero count is lowered by one. When no such position
                // is left, the count drops below zero and the search ends.
                if (i == 0) {
                    dummyDelta += result[0] * DeltaList[i];
                    result[0] = 0;
                    for (j = 1; j < length; j++) {
                        if (result[j] > 0) {
                            i = j;
                            break;
                        }
                    }
                    result[i]--;
                    if (result[i] < 0) break;

                    dummyDelta += DeltaList[i];
                }
            }
            //***  FIND ALL POSSIBLE COMBINATIONS ***//
            return answerList.ToArray();
        }

        // Another option is to not dos this "serial approach" but "parallel"...
        // ref: http://en.wikipedia.org/wiki/Binomial_distribution
        // ref: http://ja.wikipedia.org/wiki/二項分布
        // -----------------------------
        // R> dbinom(0:4, size=4, p=0.2)
        // [1] 0.4096 0.4096 0.1536 0.0256 0.0016
        // -----------------------------
        private static double Abundance(double IsotopeRatio, int TotalAtomNumber, int IsotopeNumber) {
            // More heavy atoms than atoms of the element gives zero. With zero heavy atoms, both
            // loops below are skipped and the factor is 1.
            if (IsotopeNumber > TotalAtomNumber) return 0;

            // calculation of R.Pow(IsotopeNumber)... >.<;
            int n = IsotopeNumber;
            double a = IsotopeRatio;
            double Power = 1;
            double factorialIN = 1;

            // Raises the ratio to IsotopeNumber by repeated squaring, multiplying in a whenever
            // the low bit of n is set; n = 3 gives r × r².
            while (n > 0) {
                if ((n & 1) == 1) {
                    Power *= a;
                }
                a *= a;
                n >>= 1;
            }
            // calculation of IsotopeNumber!
            for (int i = 0; i < IsotopeNumber; i++) {
                // Multiplies in the falling factorial of TotalAtomNumber and collects
                // IsotopeNumber factorial, so the result is the binomial coefficient times the
                // ratio power.
                Power *= TotalAtomNumber - i;
                factorialIN *= i + 1;
            }
            // From the table above: 4 atoms, ratio 0.25 (0.2 / 0.8) and 2 heavy atoms give 6 ×
            // 0.0625 = 0.375, which equals 0.1536 / 0.4096.
            return Power / factorialIN;
        }
    }
}
