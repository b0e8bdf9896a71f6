using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Traces.Formula {
    /// <summary>
    /// Masses, abundances and abundance ratios of isotopes.
    /// </summary>
    public static class Constants {
        public const double massE = 0.00054857990946;// from CODATA2006
        public const double mass1H = 1.00782503207; // from CODATA2006
        public const double mass2H = 2.0141017778; // from Wikipedia
        public const double mass3H = 3.0160492777; // from Wikipedia
        public const double mass12C = 12.0; // from Wikipedia
        public const double mass13C = 13.0033548378; // from Wikipedia
        public const double mass14C = 14.003241989; // from Wikipedia
        public const double mass14N = 14.0030740048; // from CODATA2006
        public const double mass15N = 15.0001088982; // from CODATA2006
        public const double mass16O = 15.99491461956; // from CODATA2006
        public const double mass17O = 16.9991317; // from Wikipedia
        public const double mass18O = 17.999161; // from Wikipedia
        public const double massP = 30.97376163; // from CODATA2006
        public const double mass32S = 31.972071; // from Wikipedia
        public const double mass33S = 32.97145876; // from Wikipedia
        public const double mass34S = 33.9678669; // from Wikipedia
        public const double mass36S = 35.96708076; // from Wikipedia

        public const double isoE = 1.0;          // -
        public const double iso1H = 0.999885;     // from Wikipedia
        public const double iso2H = 0.000115;     // from Wikipedia
        public const double iso3H = 0.0;          // -
        public const double iso12C = 0.9893;      // from Wikipedia
        public const double iso13C = 0.0107;      // from Wikipedia
        public const double iso14C = 0.0;          // -
        public const double iso14N = 0.99636;     // from Wikipedia
        public const double iso15N = 0.00364;     // from Wikipedia
        public const double iso16O = 0.99757;     // from Wikipedia
        public const double iso17O = 0.00038;     // from Wikipedia
        public const double iso18O = 0.00205;     // from Wikipedia
        public const double isoP = 1.0;          // -
        public const double iso32S = 0.9499;      // from Wikipedia
        public const double iso33S = 0.0075;      // from Wikipedia
        public const double iso34S = 0.0425;      // from Wikipedia
        public const double iso36S = 0.0001;      // from Wikipedia

        /// <summary>
        /// Ratios are taken against the most abundant isotope, so each term scales relative to the
        /// monoisotopic peak rather than giving absolute abundance.
        /// </summary>
        public const double ratio2H = 0.00011501322652104991; // iso2H/iso1H
        public const double ratio13C = 0.010815728292732234; // iso13C/iso12C
        public const double ratio15N = 0.0036532980047372433; // iso15N/iso14N
        public const double ratio17O = 0.00038092564932786676; // iso17O/iso16O
        public const double ratio18O = 0.002054993634531913; // iso18O/iso16O
    }

    /// <summary>
    /// Operations on chemical formula strings.
    /// </summary>
    public class Formula {
        /// <summary>
        /// Determines number of atoms from a given formula.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <param name="atom">The atom (and single capital letter).</param>
        /// <returns></returns>
        public static int atomCountsFromFormula(string formula, string atom) {
            var result = 0;

            // Upper-casing makes "Cl" count as one C plus text that is ignored, and makes "c"
            // count as C. Only C, H, N, O and P are counted.
            formula = formula.ToUpper();
            atom = atom.ToUpper();
            if (atom != "C" && atom != "H" && atom != "O" && atom != "N" && atom != "P") return 0;

            // Every occurrence is summed, so "CH3CH3" gives C=2. A bare letter counts as 1.
            foreach (Match match in Regex.Matches(formula, atom + @"[0-9]*")) {
                if (match.Length > 1)
                    result += int.Parse(match.ToString().Substring(1));
                else result += 1;
            }
            return result;
        }

        /// <summary>
        /// Determines the number of each atom in a given formula.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <returns></returns>
        public static Dictionary<string, int> GetFormulaInDictionary(string formula) {
            formula = formula.ToUpper();

            var atoms = new List<string>();
            atoms.Add("C");
            atoms.Add("H");
            atoms.Add("N");
            atoms.Add("O");
            atoms.Add("P");

            var dict = new Dictionary<string, int>();
            foreach (string atom in atoms) {
                var result = 0;
                foreach (Match match in Regex.Matches(formula, atom + @"[0-9]*")) {
                    if (match.Length > 1)
                        result += int.Parse(match.ToString().Substring(1));
                    else result += 1;
                }
                // Every one of C, H, N, O and P gets a key, even when its count is 0.
                dict.Add(atom, result);
            }
            return dict;
        }

        /// <summary>
        /// Standardizes the format of the formula string.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <returns></returns>
        public static string parseFormulaString(string formula) {
            int num;
            var f = new StringBuilder();
            // Drops atoms with a zero count and always writes the count explicitly, for example
            // "CH4O" becomes "C1H4O1".
            if ((num = atomCountsFromFormula(formula, "C")) > 0) {
                f.Append("C");
                f.Append(num.ToString());
            }
            if ((num = atomCountsFromFormula(formula, "H")) > 0) {
                f.Append("H");
                f.Append(num.ToString());
            }
            if ((num = atomCountsFromFormula(formula, "N")) > 0) {
                f.Append("N");
                f.Append(num.ToString());
            }
            if ((num = atomCountsFromFormula(formula, "O")) > 0) {
                f.Append("O");
                f.Append(num.ToString());
            }
            if ((num = atomCountsFromFormula(formula, "P")) > 0) {
                f.Append("P");
                f.Append(num.ToString());
            }
            return f.ToString();
        }

        /// <summary>
        /// Determines the exact mass for a given formula and a charge number.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <param name="chargeNumber">The charge number.</param>
        /// <returns></returns>
        public static double exactMassFromFormula(string formula, int chargeNumber) {
            int nc = atomCountsFromFormula(formula, "C");
            int nh = atomCountsFromFormula(formula, "H");
            int nn = atomCountsFromFormula(formula, "N");
            int no = atomCountsFromFormula(formula, "O");
            int np = atomCountsFromFormula(formula, "P");
            // Electrons are subtracted per unit of charge, so a positive charge lowers the mass; a
            // charge of 0 gives the neutral monoisotopic mass.
            return ((((0.0 + ((nc * Constants.mass12C) + (nh * Constants.mass1H)) + (nn * Constants.mass14N))
                    + (no * Constants.mass16O)) + (np * Constants.massP)) - (chargeNumber * Constants.massE));
        }

        /// <summary>
        /// Subtracts the second formula from the first; returns null when any atom count would be negative.
        /// </summary>
        /// <param name="formula1">The formula1.</param>
        /// <param name="formula2">The formula2.</param>
        /// <returns></returns>
        public static string Subtract(string formula1, string formula2) {
            int c1 = atomCountsFromFormula(formula1, "C");
            int h1 = atomCountsFromFormula(formula1, "H");
            int n1 = atomCountsFromFormula(formula1, "N");
            int o1 = atomCountsFromFormula(formula1, "O");
            int p1 = atomCountsFromFormula(formula1, "P");

            int c2 = atomCountsFromFormula(formula2, "C");
            int h2 = atomCountsFromFormula(formula2, "H");
            int n2 = atomCountsFromFormula(formula2, "N");
            int o2 = atomCountsFromFormula(formula2, "O");
            int p2 = atomCountsFromFormula(formula2, "P");

            int cs = c1 - c2;
            int hs = h1 - h2;
            int ns = n1 - n2;
            int os = o1 - o2;
            int ps = p1 - p2;

            // Any negative difference returns null. An exact match returns an empty string.
            if (cs < 0 || hs < 0 || ns < 0 || os < 0 || ps < 0) return null;

            var f = new StringBuilder();
            if (cs > 0) {
                f.Append("C");
                f.Append(cs.ToString());
            }
            if (hs > 0) {
                f.Append("H");
                f.Append(hs.ToString());
            }
            if (ns > 0) {
                f.Append("N");
                f.Append(ns.ToString());
            }
            if (os > 0) {
                f.Append("O");
                f.Append(os.ToString());
            }
            if (ps > 0) {
                f.Append("P");
                f.Append(ps.ToString());
            }

            return f.ToString();
        }

        /// <summary>
        /// Subtracts the atom counts of the second formula from the first.
        /// </summary>
        /// <param name="formula1">The formula1.</param>
        /// <param name="formula2">The formula2.</param>
        /// <returns></returns>
        public static Dictionary<string, int> Subtract(Dictionary<string, int> formula1, Dictionary<string, int> formula2) {
            var result = new Dictionary<string, int>();
            foreach (var kv in formula1) {
                // Unlike the string version, this allows negative counts, and it throws when
                // formula2 lacks a key found in formula1.
                result.Add(kv.Key, formula1[kv.Key] - formula2[kv.Key]);
            }
            return result;
        }
    }
}
