/*
 * Declares the enums shared by the contract DTOs and the hub interfaces. No member sets an
 * explicit value, so each member's number is its position counting from 0, and the first member is
 * what any unset field of that type holds. Only JudgeType and PermissionForScoringFeatureDto lack
 * the StringEnumConverter attribute.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// StringEnumConverter makes Json.NET (REST, the FSM connection) write member names, but the
    /// judges' hub writes numbers, so neither renaming nor reordering members is safe.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CategoryGroup
    {
        Singles,
        Pairs,
        IceDance,
        PatternDance,
        SynchronizedSkating,
        SoloIceDance
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CategoryLevel
    {
        /// <summary>
        /// Junior is 0 and None is 10, so an unset CategoryLevel reads Junior, not None.
        /// </summary>
        Junior,
        Senior,
        BasicNovice,
        AdvancedNovice,
        IntermediateNovice,
        Adult,
        MixedAge,
        SeniorElite12,
        Masters,
        Custom,
        None
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CategoryType
    {
        Men,
        Women,
        /// <summary>
        /// CategoryType.Pairs is 2 but CategoryGroup.Pairs is 1, and IceDance is 3 against 2, so a
        /// value cannot be cast from one of these enums to the other.
        /// </summary>
        Pairs,
        IceDance,
        SynchronizedSkating,
        SoloIceDance,
        TrainingSynchronized,
        SinglesPairGroup,
        ICEDANCE_FD,
        ICEDANCE_FD_TEAM,
        ICEDANCE_PD_TEAM
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ElementGroupType
    {
        Simple,
        Levels,
        Turns,
        FCSpins
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ElementReviewState
    {
        None,
        Requested,
        Ongoing,
        Finished,
        Approved,
        CatSit
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ExpertReviewState
    {
        None,
        Ongoing,
        Finished
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ForceActionType
    {
        CheckComponents,
        CheckElements
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GivenBy
    {
        /// <summary>
        /// Majority is 0, so a DeductionDto built without setting GivenBy reads Majority, not
        /// Automatic.
        /// </summary>
        Majority,
        Referee,
        TechnicalPanel,
        Automatic
    }

    public enum JudgeType
    {
        /// <summary>
        /// With no converter attribute, JudgeType's JSON form follows whatever serializer settings
        /// apply. Judge is 0 and NotAssigned is 6, so a JudgeDto whose Type is never set reads
        /// Judge.
        /// </summary>
        Judge,
        Referee,
        JudgeReferee,
        TechnicalPanel,
        Cutter,
        Exam,
        NotAssigned,
        TechnicalSpecialist,
        Assistant
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageReceiverGroup
    {
        None,
        AllOfficials,
        SingleOfficial,
        AllJudges,
        TechnicalPanel,
        Cutter,
        Exam
    }


    [JsonConverter(typeof(StringEnumConverter))]
    public enum PerformanceState
    {
        /// <summary>
        /// None is 0, so a new RecordingStateDto reports PerformanceState.None until its state is
        /// set.
        /// </summary>
        None,
        Preparation,
        Performance,
        Judging,
        Started,
        Aborted
    }

    /// <summary>
    /// No converter here either; its only wire use is as the key of EnableFeatures' dictionary,
    /// which Json.NET writes by name. The Description attributes hold display text only.
    /// </summary>
    public enum PermissionForScoringFeatureDto
    {
        [Description("Hot Backup")]
        HotBackup,

        [Description("Scoring Backup Connection")]
        ScoringBackup,

        [Description("Scoring Auto Tag")]
        ScoringAutoTag,

        [Description("USFSA")]
        UsFederation,

        [Description("Scoring Hot Backup")]
        Scoring,

        [Description("FSM Hot Backup")]
        FSM,

        [Description("Auto Tag")]
        AutoTag
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SegmentType
    {
        Short,
        Free,
        PatternDanceWithKeyPoint,
        PatternDanceWithoutKeyPoint,
        RhythmDance,
        FreeDance,
        Pattern,
        Final
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum VerificationRule
    {
        /// <summary>
        /// Isu is 0 and None is 1, so an unset VerificationRule reads Isu, not None.
        /// </summary>
        Isu,
        None,
        Custom
    }
}
