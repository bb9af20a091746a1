/*
 * Declares string transforms that each take an executed element name and return a reduced name;
 * only the judge and referee variants also receive the category type.
 */
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone;

public interface INameFinder
{
    string GetNameWithoutErrorMarksAndLevel(string executedElement);
    string GetNameWithoutLevel(string executedElement);
    string GetNameWithoutLevelJudge(CategoryType categoryType, string executedElement);
    string GetNameWithoutLevelReferee(CategoryType categoryType, string executedElement);
    string GetNameWithoutRevolution(string executedElement);
}
