/*
 * Sorts skating element codes such as "3Lz+3T" into element kinds by looking for substrings in the
 * upper-cased code, and strips flag and mark suffixes from codes. Single-kind checks such as
 * IsJump, IsSpin or IsLift first call IsCustomElementType. That method looks the exact code up in
 * the ElementTypeExtension registry, and a registered match returns true before any substring rule
 * runs. IsCombination decides whether a code is combined with '+'. The combination checks split
 * the code on '+' and test each part with the matching single-element check. Flag tests ignore
 * case, while the Remove methods replace exact spellings only.
 */
using System.Globalization;
using System.Linq;
using Microsoft.OpenApi.Extensions;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone
{
    public static class ElementExtension
    {
        /// <summary>
        /// Marker word that the flag checks look for after a '+', as in "3A+2A+COMBO".
        /// </summary>
        private const string COMBINATION_FLAG = "COMBO";

        private const string SEQUENCE_FLAG = "SEQ";

        public static bool HasCombinationFlag(this string unitName)
        {
            // Needs the '+' before "COMBO"; IsCombinationFlag instead tests a whole part that
            // equals the word.
            return unitName.ToUpper().Contains("+" + COMBINATION_FLAG);
        }

        public static bool HasExtraElementFlag(this string unitName)
        {
            return unitName.ToUpper().Contains("+EXEL");
        }

        public static bool HasRepetitionFlag(this string unitName)
        {
            return unitName.ToUpper().Contains("+REP");
        }

        public static bool HasSequenceFlag(this string unitName)
        {
            return unitName.ToUpper().Contains("+" + SEQUENCE_FLAG);
        }

        public static bool IsChoreographic(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.ChoreoElement)) return true;
            // Any code that starts with "CH" in any case and is not combined counts. IsSpin,
            // IsLift, IsTwistLift and IsTwizzle reject codes that pass this test.
            return unitName.ToUpper().StartsWith("CH") && !unitName.IsCombination();
        }

        /// <summary>
        /// Example: "3Lz+REP" loses "+REP", has no '+' left and gives false. "3Lz+3T" gives true.
        /// "X+kp1" gives false because the upper-case test finds "+KP".
        /// </summary>
        public static bool IsCombination(this string unitName)
        {
            // Key-point suffixes such as "+KP..." and the repetition flag "+REP" do not make an
            // element a combination.
            return unitName.RemoveJumpRepetitionFlag().Contains('+') && !unitName.ToUpper().Contains("+KP");
        }

        public static bool IsCombinationFlag(this string unitName)
        {
            return unitName.ToUpper().Equals(COMBINATION_FLAG);
        }

        public static bool IsCombinationLadyMan(this string unitName)
        {
            // True when the code is combined and contains one of the patterns tested by the five
            // helpers; each helper calls IsCombination itself.
            return unitName.IsCombinationOneFootStepSequence() || unitName.IsCombinationPatternDanceTypeStepSequence() || unitName.IsComboSetTwizzles() || unitName.IsComboStepSequence() || unitName.IsCombinationOneFootTurnsStepSequence();
        }

        public static bool IsDeathSpiral(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.DeathSpiral)) return true;
            // Any "DS" inside a code counts unless the code starts with "D", so "XDS1" passes and
            // "DS1" does not.
            return unitName.ToUpper().Contains("DS") && !unitName.ToUpper().StartsWith("D");
        }

        public static bool IsEdgeElement(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.Edge)) return true;
            // Only codes that are not combined count, which lets IsEdgeElementCombination test
            // each '+' part on its own.
            return unitName.ToUpper().Contains("EE") && !unitName.IsCombination();
        }

        public static bool IsEdgeElementCombination(this string unitName)
        {
            string[] elements = unitName.ToUpper().Split('+');
            // Each '+' part must contain "EE" and the whole code must be combined, so a lone edge
            // code gives false here.
            return elements.All(subElement => subElement.IsEdgeElement()) && unitName.IsCombination();
        }

        public static bool IsExtraElementFlag(this string unitName)
        {
            return unitName.ToUpper().Equals("EXEL");
        }

        public static bool IsInvalid(this string unitName)
        {
            // A '*' anywhere marks the code invalid; RemoveInvalidSigns strips every '*' again.
            return unitName.Contains('*');
        }

        public static bool IsJump(this string unitName)
        {
            // Null or empty is never a jump; the later steps call methods on the string.
            if (string.IsNullOrEmpty(unitName))
            {
                return false;
            }

            if (unitName.IsCustomElementType(ElementType.Jump))
            {
                return true;
            }

            // Bare flag words and edge codes are rejected first. These Equals calls are
            // case-sensitive, so only upper-case flag words match here.
            if (unitName.Equals(SEQUENCE_FLAG) || unitName.Equals(COMBINATION_FLAG) || unitName.Equals("REP") || unitName.IsEdgeElement())
            {
                return false;
            }

            string shortName = unitName.RemoveJumpRepetitionFlag();
            // Lower-casing lets RemoveJumpErrorSigns match its lower-case marks such as "b1" and
            // the trailing 'b', 'q' or 'e'. Upper-casing again gives one form for the comparison
            // below.
            string cleanedUnitName = shortName.ToLower().RemoveJumpErrorSigns().ToUpper();
            bool startsWithDigit = cleanedUnitName.Length > 0 && char.IsDigit(cleanedUnitName[0]);

            if (startsWithDigit)
            {
                // Only the first character is dropped, and only when it is a digit.
                cleanedUnitName = cleanedUnitName.Substring(1);
            }

            // Example: "3Lz<<" becomes "3lz<<", loses "<<" to give "3lz", is upper-cased to "3LZ"
            // and loses its digit. That leaves "LZ", which matches.
            return cleanedUnitName.Equals("LZ") || cleanedUnitName.Equals("LO") || cleanedUnitName.Equals("T") || cleanedUnitName.Equals("S") ||
                   cleanedUnitName.Equals("F") || cleanedUnitName.Equals("A") || cleanedUnitName.Equals("EU") || cleanedUnitName.Equals("WZ") || cleanedUnitName.Equals("HF") || cleanedUnitName.Equals("HLZ");
        }

        public static bool IsJumpCombination(this string unitName)
        {
            string shortName = unitName.RemoveJumpRepetitionFlag().ToUpper();
            string[] elements = shortName.Split('+');
            // Every part must be a jump or the bare "COMBO" word. The parts are upper case here,
            // which IsJump handles through its own lower-casing. "3LZ+3T" passes, and
            // IsCombination on the original code gives true.
            bool isJumpCombination = !elements.Any(subElement => !subElement.IsJump() && !subElement.IsCombinationFlag());
            return isJumpCombination && unitName.IsCombination();
        }

        public static bool IsJumpElement(this string unitName)
        {
            // Any of the three shapes counts; NameFinder.RemoveErrorMarks uses this to decide
            // whether to trim trailing jump marks.
            return unitName.IsJump() || unitName.IsJumpCombination() || unitName.IsJumpSequence();
        }

        public static bool IsJumpSequence(this string unitName)
        {
            string shortName = unitName.RemoveJumpRepetitionFlag().ToUpper();
            string[] elements = shortName.Split('+');
            bool areElementsValid = !elements.Any(subElement => !subElement.IsJump() && !subElement.IsSequenceFlag());
            if (!areElementsValid)
            {
                return false;
            }

            // The code must also be combined and carry "+SEQ". "3A+2A+SEQ" passes, while "3A+2A"
            // fails here even though both parts are jumps.
            if (!unitName.IsCombination() || !shortName.HasSequenceFlag())
            {
                return false;
            }

            return true;
        }

        public static bool IsKeyPoint(this string unitName)
        {
            return unitName.ToUpper().StartsWith("KP");
        }

        public static bool IsLift(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.Lift)) return true;
            // Choreographic and combined codes are excluded, so IsLiftCombination can apply this
            // to each part.
            return unitName.ToUpper().Contains("LI") && !unitName.IsChoreographic() && !unitName.IsCombination();
        }

        public static bool IsLiftCombination(this string unitName)
        {
            string[] elements = unitName.ToUpper().Split('+');
            return elements.All(subElement => subElement.IsLift()) && unitName.IsCombination();
        }

        public static bool IsPairSpin(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.PairSpin)) return true;
            // Needs both the "P" prefix and IsSpin, so the code must also contain "SP" or be
            // registered as a spin.
            return unitName.ToUpper().StartsWith("P") && unitName.IsSpin();
        }

        public static bool IsPivotFigure(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.PivotFigure)) return true;
            return unitName.ToUpper().Contains("PIF");
        }

        public static bool IsRepetitionFlag(this string unitName)
        {
            return unitName.ToUpper().Equals("REP");
        }

        public static bool IsSequence(this string unitName)
        {
            // Plain substring test with no registry lookup; "SQ" anywhere counts, including codes
            // that IsTwizzle accepts.
            return unitName.ToUpper().Contains("SQ");
        }

        public static bool IsSequenceFlag(this string unitName)
        {
            return unitName.ToUpper().Equals(SEQUENCE_FLAG);
        }

        public static bool IsSpin(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.Spin)) return true;
            // Codes that contain "EE" or pass IsChoreographic are excluded even when they contain
            // "SP".
            return unitName.ToUpper().Contains("SP") && !unitName.ToUpper().Contains("EE") && !unitName.IsChoreographic();
        }

        public static bool IsComboSpin(this string unitName)
        {
            // Stricter than IsSpin: it needs "COSP" and has no registry lookup.
            return unitName.ToUpper().Contains("COSP") && !unitName.ToUpper().Contains("EE") && !unitName.IsChoreographic();
        }

        public static bool IsStepSequence(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.StepSequence)) return true;
            return unitName.ToUpper().Contains("ST") || unitName.ToUpper().Contains("OFT") && !unitName.IsChoreographic();
        }

        public static bool IsThrow(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.ThrowJump)) return true;
            return unitName.ToUpper().Contains("TH") && !unitName.IsCombination();
        }

        public static bool IsTwistLift(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.TwistLift)) return true;
            string uuName = unitName.ToUpper();
            // The substring rules here and in IsTwizzle never both hold. Both need "TW", but this
            // rule rejects "SQ", "SY" and "SO", while IsTwizzle requires one of them.
            return uuName.Contains("TW") && !uuName.Contains("SQ") && !uuName.Contains("SY") && !uuName.Contains("ST") && !uuName.Contains("SO") && !uuName.Contains("OFT") && !unitName.IsChoreographic();
        }

        public static bool IsTwizzle(this string unitName)
        {
            if (unitName.IsCustomElementType(ElementType.Twizzle)) return true;
            string uuName = unitName.ToUpper();
            return uuName.Contains("TW") && (uuName.Contains("SQ") || uuName.Contains("SY") || uuName.Contains("SO")) && !unitName.IsChoreographic();
        }

        public static bool IsComboSetTwizzles(this string unitName)
        {
            string uuName = unitName.ToUpper();
            // Matches only combined codes; "SQTW" or "SYTW" may appear in any part.
            return unitName.IsCombination() && (uuName.Contains("SQTW") || uuName.Contains("SYTW"));
        }

        public static bool IsComboStepSequence(this string unitName)
        {
            string uuName = unitName.ToUpper();
            return unitName.IsCombination() && (uuName.Contains("MIST") || uuName.Contains("DIST") || uuName.Contains("CIST") || uuName.Contains("SEST"));
        }

        public static string RemoveExtraElementFlag(this string unitName)
        {
            // Only these two spellings are stripped, while HasExtraElementFlag matches any casing.
            return unitName.Replace("+EXEL", string.Empty).Replace("+ExEl", string.Empty);
        }

        public static string RemoveInvalidSigns(this string unitName)
        {
            return unitName.Replace('*'.ToString(CultureInfo.InvariantCulture), string.Empty);
        }

        public static string RemoveJumpCombinationFlag(this string unitName)
        {
            return unitName.Replace("+" + COMBINATION_FLAG, string.Empty);
        }

        public static string RemoveJumpRepetitionFlag(this string unitName)
        {
            // Case-sensitive, and removes every occurrence. IsCombination, IsJump and the jump
            // combination and sequence checks call this before looking at '+'.
            return unitName.Replace("+REP", string.Empty);
        }

        public static string RemoveJumpSequenceFlag(this string unitName)
        {
            return unitName.Replace("+" + SEQUENCE_FLAG, string.Empty);
        }

        private static bool IsCombinationOneFootStepSequence(this string unitName)
        {
            string uuName = unitName.ToUpper();
            return unitName.IsCombination() && uuName.Contains("OFST");
        }

        private static bool IsCombinationOneFootTurnsStepSequence(this string unitName)
        {
            string uuName = unitName.ToUpper();
            return unitName.IsCombination() && uuName.Contains("OFT");
        }

        private static bool IsCombinationPatternDanceTypeStepSequence(this string unitName)
        {
            string uuName = unitName.ToUpper();
            return unitName.IsCombination() && uuName.Contains("PST");
        }

        private static bool IsCustomElementType(this string abbreviation, ElementType elementType)
        {
            // Reads the TypeCodeAttribute on the enum member and passes null when the member has
            // none. The lookup key is the code exactly as given, so case matters.
            return ElementTypeExtension.IsSkatingElementType(abbreviation, elementType.GetAttributeOfType<TypeCodeAttribute>()?.Value);
        }

        private static string RemoveJumpErrorSigns(this string unitName)
        {
            string element = unitName.Replace("<<", string.Empty).Replace('<'.ToString(), string.Empty).Replace('*'.ToString(), string.Empty).Replace('!'.ToString(), string.Empty).Replace("b1", string.Empty).Replace("b2", string.Empty)
                .Replace("b3", string.Empty);

            // Runs on lower-case input from IsJump. The trims run in the order b, q, e, so "3lzeq"
            // loses both 'q' and 'e', but "3lzqe" loses only the 'e'.
            return element.TrimEnd('b').TrimEnd('q').TrimEnd('e');
        }
    }
}
