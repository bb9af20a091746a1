/*
 * Holds the element marks as compile-time constants, some as single chars and some as
 * multi-character strings, so they work in switch cases and patterns as well as in plain
 * comparisons.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.Standalone;

public static class ErrorSigns
{
    public const char SMALL_ERROR_SIGN = '!';
    public const char WRONG_EDGE = 'e';
    public const char UNDER_ROTATED = '<';
    /// <summary>
    /// "&lt;&lt;" begins with UNDER_ROTATED's '&lt;', just as "F2" and "F3" begin with 'F' and "b1"
    /// to "b3" begin with 'b', so a test for the single char also matches the longer mark.
    /// </summary>
    public const string DOWN_GRADED = "<<";
    public const char LIFT_TOO_LONG = '>';
    public const char SPIN_ERROR = 's';
    public const char JUMP_LANDED_ON_THE_QUARTER = 'q';
    public const char NO_CLEAR_VISIBLE_SPIN = 'V';
    public const string REPETITION = "REP";
    public const char FALL_PER_ELEMENT_MINUS_ONE = 'F';
    public const string FALL_PER_ELEMENT_MINUS_TWO = "F2";
    public const string FALL_PER_ELEMENT_MINUS_THREE = "F3";
    public const char JUMP_BONUS = 'b';
    public const string JUMP_BONUS_1 = "b1";
    public const string JUMP_BONUS_2 = "b2";
    public const string JUMP_BONUS_3 = "b3";
    public const char SEPARATION = 'S';
    public const string EXTRA_ELEMENT = "ExEl";
    public const char ELEMENT_INVALID_SIGN = '*';
    public const char ELEMENT_SEPARATOR = '+';
}
