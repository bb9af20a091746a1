/*
 * Adds more checks on element code strings. Five of them return false for any input, and
 * IsPatternElement tests for a "PST" prefix. The two change-foot checks first require IsSpin or
 * IsComboSpin from ElementExtension, then compare the positions of "C" and "SP" in the upper-cased
 * code.
 */
using System;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone
{
    public static class MoreElementExtension
    {
        public static bool IsComboElement(this string unitName)
        {
            return false;
        }

        public static bool IsEdge(this string unitName)
        {
            return false;
        }

        public static bool IsMove(this string unitName)
        {
            return false;
        }

        public static bool IsSpiralElement(this string unitName)
        {
            return false;
        }

        public static bool IsSpiralSequence(this string unitName)
        {
            return false;
        }

        public static bool IsPatternElement(this string unitName)
        {
            return unitName.ToUpper().StartsWith("PST");
        }

        public static bool IsChangeFootSpin(this string unitName)
        {
            string uName = unitName.ToUpper();
            if (!unitName.IsSpin())
            {
                return false;
            }

            int spIndex = uName.IndexOf("SP", StringComparison.InvariantCulture);
            int cIndex = uName.IndexOf("C", StringComparison.InvariantCulture);
            int cospIndex = uName.IndexOf("COSP", StringComparison.InvariantCulture);
            if (cIndex >= 0)
            {
                // The first "C" must come more than one place before the first "SP", or more than
                // two places when "COSP" is present. Example: "CCOSP4" gives SP at 3, C at 0 and
                // threshold 2, so true. "COSP3" gives 2 - 0, which is not above 2, so false.
                return spIndex - cIndex > (cospIndex == -1 ? 1 : 2);
            }

            // A spin code without any "C" gives false.
            return false;
        }

        public static bool IsChangeFootComboSpin(this string unitName)
        {
            string uName = unitName.ToUpper();
            if (!unitName.IsComboSpin())
            {
                return false;
            }

            int spIndex = uName.IndexOf("SP", StringComparison.InvariantCulture);
            int cIndex = uName.IndexOf("C", StringComparison.InvariantCulture);
            int cospIndex = uName.IndexOf("COSP", StringComparison.InvariantCulture);
            if (cIndex >= 0)
            {
                // Same position test as IsChangeFootSpin, but only codes that pass IsComboSpin
                // reach it.
                return spIndex - cIndex > (cospIndex == -1 ? 1 : 2);
            }

            return false;
        }
    }
}
