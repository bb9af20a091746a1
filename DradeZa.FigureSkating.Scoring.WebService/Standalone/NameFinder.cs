/*
 * Turns executed element codes, possibly joined with '+', into display forms. It can cut a
 * trailing digit or upper-case 'B', drop a leading digit, or strip error marks. Each '+' part is
 * handled alone, and the parts are joined again with '+'. The public level methods all delegate to
 * the private GetNameWithoutLevel, whose flags decide whether marks are dropped and whether
 * referee or judge rules skip some parts. The category-aware variants then remove '<' for some
 * synchronized categories.
 */
using System.Text;
using System.Text.RegularExpressions;
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone
{
    public class NameFinder : INameFinder
    {
        public string GetNameWithoutErrorMarksAndLevel(string executedElement)
        {
            return GetNameWithoutLevel(executedElement, true, false, false);
        }

        public string GetNameWithoutLevel(string executedElement)
        {
            return GetNameWithoutLevel(executedElement, false, false, false);
        }

        public string GetNameWithoutLevelJudge(CategoryType categoryType, string executedElement)
        {
            // Judge output also applies the referee rules. D1 to D4 parts and 'b' marks are
            // dropped as well as parts starting with "KP", and '<' is then removed for both
            // synchronized categories.
            string name = GetNameWithoutLevel(executedElement, false, true, true);
            if (categoryType != CategoryType.TrainingSynchronized && categoryType != CategoryType.SynchronizedSkating)
            {
                return name;
            }

            return name.Replace('<'.ToString(), string.Empty);
        }

        public string GetNameWithoutLevelReferee(CategoryType categoryType, string executedElement)
        {
            // Referee output drops D1 to D4 parts and 'b' marks; '<' is removed only for
            // TrainingSynchronized.
            string name = GetNameWithoutLevel(executedElement, false, true, false);
            if (categoryType != CategoryType.TrainingSynchronized)
            {
                return name;
            }

            return name.Replace('<'.ToString(), string.Empty);
        }

        public string GetNameWithoutRevolution(string executedElement)
        {
            if (string.IsNullOrEmpty(executedElement))
            {
                return string.Empty;
            }

            StringBuilder strBuilder = new StringBuilder();
            string[] elements = executedElement.Split('+');
            foreach (string subElement in elements)
            {
                bool isInvalid = subElement.IsInvalid();
                string cleaned = subElement.RemoveInvalidSigns();
                // Example: "3Lz*+2T" gives "Lz*" and "T", joined as "Lz*+T". Only one leading
                // digit is cut, and the '*' is moved to the end of its part.
                strBuilder.Append(Regex.IsMatch(cleaned, "^[0-9]") ? cleaned.Remove(0, 1) : cleaned);
                if (isInvalid)
                {
                    strBuilder.Append('*');
                }

                strBuilder.Append('+');
            }

            // Removes the '+' appended after the last part.
            return strBuilder.ToString().TrimEnd('+');
        }

        public string RemoveErrorMarks(string executedElement)
        {
            string? preName = executedElement;
            if (string.IsNullOrEmpty(executedElement))
            {
                return string.Empty;
            }

            // A bare "s" is returned unchanged, because the final TrimEnd('s') would otherwise
            // leave it empty.
            if (string.Equals(executedElement, "s"))
            {
                return executedElement;
            }

            preName = preName.Replace('!'.ToString(), string.Empty);
            preName = preName.Replace("b1", string.Empty);
            preName = preName.Replace("b2", string.Empty);
            preName = preName.Replace("b3", string.Empty);
            preName = preName.Replace('<'.ToString(), string.Empty);
            preName = preName.TrimEnd('V');
            // The jump test runs on the original, marked input. Trailing 'b', 'q' and 'e' are cut
            // only for jumps and throws, so "3Lzq" becomes "3Lz" while other codes keep these
            // letters.
            if (executedElement.IsJumpElement() || executedElement.IsThrow())
            {
                preName = preName.TrimEnd('b');
                preName = preName.TrimEnd('q');
                preName = preName.TrimEnd('e');
            }

            // Every code loses its trailing 's' letters, after all other trims.
            preName = preName.TrimEnd('s');
            return preName;
        }

        private string GetNameWithoutLevel(string executedElement, bool removeErrorMarks, bool referee, bool judge)
        {
            if (string.IsNullOrEmpty(executedElement))
            {
                return string.Empty;
            }

            StringBuilder strBuilder = new StringBuilder();
            string[] elements = executedElement.Split('+');
            foreach (string subElement in elements)
            {
                string cleanedSubElement = subElement.RemoveInvalidSigns();
                // The difference between the raw part and this cleaned name becomes removedLevel
                // below.
                string subElementWithoutmarks = RemoveErrorMarks(cleanedSubElement);
                string upperCase = subElementWithoutmarks.ToUpper();

                // Skipped parts add nothing, not even a '+', so under referee rules "X+D2" yields
                // just "X".
                if ((upperCase.Equals("D1") || upperCase.Equals("D2") || upperCase.Equals("D3") || upperCase.Equals("D4")) && referee || upperCase.StartsWith("KP") && judge)
                {
                    continue;
                }

                // One empty part, as in "3Lz+", empties the whole result. The check also keeps the
                // Substring below in range.
                if (string.IsNullOrEmpty(subElementWithoutmarks))
                {
                    return string.Empty;
                }

                // Holds the marks removed from this part, not its level: for "StSq3<" the cleaned
                // name is "StSq3" and this is "<". Every 'V' is dropped from it.
                string removedLevel = subElement.Replace(subElementWithoutmarks, string.Empty).Replace("V", string.Empty);
                if (referee)
                {
                    removedLevel = removedLevel.Replace('b'.ToString(), string.Empty);
                }

                string lastChar = subElementWithoutmarks.Substring(subElementWithoutmarks.Length - 1, 1);

                string names = subElementWithoutmarks;
                // A trailing digit is cut, so "StSq3" becomes "StSq".
                if (Regex.IsMatch(lastChar, "[0-9]$"))
                {
                    names = subElementWithoutmarks.Remove(subElementWithoutmarks.Length - 1, 1);
                }

                // A trailing upper-case 'B' is also cut, except for the whole names listed. The
                // regex is case-sensitive, so a lower-case 'b' stays.
                if (Regex.IsMatch(lastChar, "B$") && !subElementWithoutmarks.ToUpper().Equals("1MB") && !subElementWithoutmarks.ToUpper().Equals("MB") && !subElementWithoutmarks.ToUpper().Equals("B") && !subElementWithoutmarks.ToUpper().Equals("AB") &&
                    !subElementWithoutmarks.ToUpper().Equals("PB"))
                {
                    names = subElementWithoutmarks.Remove(subElementWithoutmarks.Length - 1, 1);
                }

                // A name whose level was cut off is not cleaned again, so "FiDs3" keeps its 's'.
                names = removeErrorMarks && names == subElementWithoutmarks ? RemoveErrorMarks(names) : names;
                strBuilder.Append(names);
                // Without mark removal the marks follow the name, giving "StSq<" for "StSq3<";
                // with mark removal only a '*' from the original part is kept.
                if (!removeErrorMarks)
                {
                    strBuilder.Append(removedLevel);
                }
                else if (subElement.IsInvalid())
                {
                    strBuilder.Append('*');
                }

                strBuilder.Append('+');
            }

            // Removes the '+' appended after the last part.
            return strBuilder.ToString().TrimEnd('+');
        }
    }
}
