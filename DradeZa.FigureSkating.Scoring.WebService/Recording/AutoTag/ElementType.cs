namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;

/// <summary>
/// Represents the ISU element types with their corresponding type codes.
/// </summary>
public enum ElementType
{
    /// <summary>
    /// Each member carries one TypeCode that maps it to a code string. Codes are case-sensitive, so
    /// "A" and "a" name different types; any lookup by code must compare ordinally, not
    /// case-insensitively.
    /// </summary>
    [TypeCode("A")]
    DeathSpiral,            // A

    [TypeCode("B")]
    Move,                   // B

    [TypeCode("C")]
    JumpCombo,              // C

    [TypeCode("D")]
    PivotingBlock,          // D

    [TypeCode("E")]
    RotatingCircle,         // E

    [TypeCode("F")]
    LinearLine,             // F

    [TypeCode("G")]
    MovesInTheField,        // G

    [TypeCode("H")]
    MovementInIsolation,    // H

    [TypeCode("I")]
    Intersection,           // I

    [TypeCode("J")]
    Jump,                   // J

    [TypeCode("K")]
    ComboElement,           // K

    [TypeCode("L")]
    JumpSequence,           // L

    [TypeCode("M")]
    Lift,                   // M

    [TypeCode("N")]
    TwistLift,              // N

    [TypeCode("O")]
    Spin,                   // O

    /// <summary>
    /// Codes are not all one character. "OCF", "CO" and "COCF" share letters with "O" and "C", so
    /// matching by prefix or first character would pick the wrong member; compare whole codes.
    /// </summary>
    [TypeCode("OCF")]
    SpinChangeFoot,         // OCF

    [TypeCode("CO")]
    ComboSpin,              // CO

    [TypeCode("COCF")]
    ComboSpinChangeFoot,    // COCF

    [TypeCode("P")]
    PairElement,            // P

    [TypeCode("Q")]
    PairSpin,               // Q

    [TypeCode("S")]
    StepSequence,           // S

    [TypeCode("T")]
    Twizzle,                // T

    [TypeCode("U")]
    SpiralSequence,         // U

    [TypeCode("V")]
    ThrowJump,              // V

    [TypeCode("W")]
    TravelingWheel,         // W

    [TypeCode("X")]
    LiftCombo,              // X

    [TypeCode("Y")]
    PivotFigure,            // Y

    /// <summary>
    /// From here on the codes are lower-case letters, which reuse the upper-case alphabet; keep
    /// each code unique across the enum when adding members.
    /// </summary>
    [TypeCode("a")]
    Pattern,                // a

    [TypeCode("b")]
    SpiralElement,          // b

    [TypeCode("c")]
    ComboSetTwizzles,       // c

    [TypeCode("d")]
    BlockStepSequence,      // d

    [TypeCode("e")]
    CircleStepSequence,     // e

    [TypeCode("f")]
    CreativeElement,        // f

    [TypeCode("g")]
    GroupLiftElement,       // g

    [TypeCode("h")]
    MoveElement,            // h

    [TypeCode("i")]
    ChoreoElement,          // i

    [TypeCode("j")]
    ComboStepSequence,      // j

    [TypeCode("k")]
    PivotingLine,           // k

    [TypeCode("l")]
    TravelingCircle,        // l

    [TypeCode("m")]
    MixedElement,           // m

    [TypeCode("n")]
    TwizzleElement,         // n

    [TypeCode("o")]
    LinearBlock,            // o

    [TypeCode("p")]
    RotatingWheel,          // p

    [TypeCode("q")]
    ArtisticBlock,          // q

    [TypeCode("r")]
    ArtisticCircle,         // r

    [TypeCode("s")]
    ArtisticLine,           // s

    [TypeCode("t")]
    ArtisticWheel,          // t

    [TypeCode("u")]
    Edge,                   // u
}
