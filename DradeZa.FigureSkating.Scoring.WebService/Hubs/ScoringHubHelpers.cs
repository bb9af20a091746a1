/*
 * Static helpers classify a client name by its prefix ("Judge", "Expert", "Exam", "Cutter") into a
 * receiver group, a judge type and a judge order, and map an order back to a type or judge name.
 * HubClientList and ScoringHub use them on connect. The type and order methods throw
 * ArgumentException for names they cannot classify, and callers catch this to mark the client
 * NotAssigned or invalid.
 */
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

public static class ScoringHubHelpers
{
    /// <summary>
    /// Formats the value with milliseconds and an offset, without converting it to UTC first; null
    /// gives an empty string.
    /// </summary>
    public static string DateTimeToStringUtc(DateTime? dateTime)
    {
        if (dateTime.HasValue)
        {
            return dateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefixes are tested in this order and case-sensitively, so "judge1", an unknown prefix, null
    /// or empty all give None.
    /// </summary>
    public static MessageReceiverGroup GetClientType(string? client)
    {
        if (string.IsNullOrEmpty(client))
        {
            return MessageReceiverGroup.None;
        }

        if (client.StartsWith("Judge"))
        {
            return MessageReceiverGroup.AllJudges;
        }

        if (client.StartsWith("Expert"))
        {
            return MessageReceiverGroup.TechnicalPanel;
        }

        if (client.StartsWith("Exam"))
        {
            return MessageReceiverGroup.Exam;
        }

        if (client.StartsWith("Cutter"))
        {
            return MessageReceiverGroup.Cutter;
        }

        return MessageReceiverGroup.None;
    }

    public static string GetJudgeClientByOrder(int judgeOrder)
    {
        return $"Judge{judgeOrder}";
    }

    public static int GetJudgeOrderByClient(string client)
    {
        if (client.StartsWith("Judge"))
        {
            try
            {
                // The text after "Judge" is the number, so "Judge12" gives 12. "JudgeX" or a bare
                // "Judge" throws FormatException, which is rethrown as ArgumentException. A number
                // outside the int range throws OverflowException, which passes through.
                return Convert.ToInt32(client[5..]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Format is not JudgeN.", client ?? "");
            }
        }

        // Non-judge roles get fixed negative orders, which GetJudgeTypeByOrder maps back to their
        // types.
        if (client.StartsWith("Expert"))
        {
            return -1;
        }

        if (client.StartsWith("Cutter"))
        {
            return -2;
        }

        if (client.StartsWith("Exam"))
        {
            return -3;
        }

        throw new ArgumentException("No Judge order available.", client ?? "");
    }

    public static JudgeType GetJudgeType(string? client)
    {
        if (string.IsNullOrEmpty(client))
        {
            throw new ArgumentException(nameof(GetJudgeType), client ?? "");
        }

        // Tested before the general Judge prefix, so any name beginning "Judge0", such as
        // "Judge05", is a Referee.
        if (client.StartsWith("Judge0"))
        {
            return JudgeType.Referee;
        }

        if (client.StartsWith("Judge"))
        {
            return JudgeType.Judge;
        }

        if (client.StartsWith("Expert"))
        {
            return JudgeType.TechnicalPanel;
        }

        if (client.StartsWith("Cutter"))
        {
            return JudgeType.Cutter;
        }

        if (client.StartsWith("Exam"))
        {
            return JudgeType.Exam;
        }

        // An unknown prefix throws just as null and empty do, and ScoringHub reports this as a
        // client that is not implemented.
        throw new ArgumentException(nameof(GetJudgeType), client ?? "");
    }

    public static JudgeType GetJudgeTypeByOrder(int order)
    {
        // Any order other than the three fixed negatives, including 0, maps to Judge, so Referee
        // is not recovered from an order.
        return order switch
        {
            -1 => JudgeType.TechnicalPanel,
            -2 => JudgeType.Cutter,
            -3 => JudgeType.Exam,
            _ => JudgeType.Judge,
        };
    }
}
