/*
 * Classifies synchronized-skating element names by their abbreviation prefix, as string extension
 * methods. Each check upper-cases the name and tests one or more fixed prefixes. All but the SYSP
 * and TRE checks also fall back to IsCustomElementType, which asks ElementTypeExtension whether
 * the name belongs to the given ElementType, using that enum member's TypeCode attribute. The
 * checks are independent, so a single name can satisfy several of them.
 */
using Microsoft.OpenApi.Extensions;
using DradeZa.FigureSkating.Scoring.WebService.Recording;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
using System;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone
{
    public static class SynchronizedElementExtension
    {
        /// <summary>
        /// ToUpper makes the prefix test case-insensitive, so "ab1" matches; a null name throws
        /// before the custom-type fallback is reached.
        /// </summary>
        public static bool IsArtisticBlock(this string unitName) =>
            unitName.ToUpper().StartsWith("AB") || IsCustomElementType(unitName, ElementType.ArtisticBlock);

        public static bool IsArtisticCircle(this string unitName) =>
            unitName.ToUpper().StartsWith("AC") || IsCustomElementType(unitName, ElementType.ArtisticCircle);

        public static bool IsArtisticLine(this string unitName) =>
            unitName.ToUpper().StartsWith("AL") || IsCustomElementType(unitName, ElementType.ArtisticLine);

        public static bool IsArtisticWheel(this string unitName) =>
            unitName.ToUpper().StartsWith("AW") || IsCustomElementType(unitName, ElementType.ArtisticWheel);

        public static bool IsBlockStepSequence(this string unitName) =>
            unitName.ToUpper().StartsWith("BSS") || IsCustomElementType(unitName, ElementType.BlockStepSequence);

        public static bool IsCircleStepSequence(this string unitName) =>
            unitName.ToUpper().StartsWith("CSS") || IsCustomElementType(unitName, ElementType.CircleStepSequence);

        /// <summary>
        /// Two prefixes are accepted, so both "CRI1" and "crl2" return true.
        /// </summary>
        public static bool IsCreativeElement(this string unitName) =>
            unitName.ToUpper().StartsWith("CRI") ||
            unitName.ToUpper().StartsWith("CRL") ||
            IsCustomElementType(unitName, ElementType.CreativeElement);

        public static bool IsGroupLiftElement(this string unitName) =>
            unitName.ToUpper().StartsWith("GL") || IsCustomElementType(unitName, ElementType.GroupLiftElement);

        public static bool IsIntersection(this string unitName) =>
            unitName.ToUpper().StartsWith("I") || IsCustomElementType(unitName, ElementType.Intersection);

        /// <summary>
        /// Any B-prefixed name except BSS matches, so "B1" is true while "BSS2" is true only if the
        /// custom lookup says so.
        /// </summary>
        public static bool IsLinearBlock(this string unitName) =>
            (unitName.ToUpper().StartsWith("B") && !unitName.ToUpper().StartsWith("BSS")) ||
            IsCustomElementType(unitName, ElementType.LinearBlock);

        /// <summary>
        /// Any L-prefixed name matches on the prefix alone, with no further letter checked.
        /// </summary>
        public static bool IsLinearLine(this string unitName) =>
            unitName.ToUpper().StartsWith("L") || IsCustomElementType(unitName, ElementType.LinearLine);

        public static bool IsMixedElement(this string unitName) =>
            unitName.ToUpper().StartsWith("MI") || IsCustomElementType(unitName, ElementType.MixedElement);

        public static bool IsMoveElement(this string unitName) =>
            unitName.ToUpper().StartsWith("ME") || IsCustomElementType(unitName, ElementType.MoveElement);

        public static bool IsMovesInTheField(this string unitName) =>
            unitName.ToUpper().StartsWith("MF") || IsCustomElementType(unitName, ElementType.MovesInTheField);

        public static bool IsPairElement(this string unitName) =>
            unitName.ToUpper().StartsWith("PA") || IsCustomElementType(unitName, ElementType.PairElement);

        public static bool IsPivotingBlock(this string unitName) =>
            unitName.ToUpper().StartsWith("PB") || IsCustomElementType(unitName, ElementType.PivotingBlock);

        public static bool IsPivotingLine(this string unitName) =>
            unitName.ToUpper().StartsWith("PL") || IsCustomElementType(unitName, ElementType.PivotingLine);

        /// <summary>
        /// C matches except for CSS, so "CRI1" and "CRL1", which IsCreativeElement accepts, satisfy
        /// this check too.
        /// </summary>
        public static bool IsRotatingCircle(this string unitName) =>
            (unitName.ToUpper().StartsWith("C") && !unitName.ToUpper().StartsWith("CSS")) ||
            IsCustomElementType(unitName, ElementType.RotatingCircle);

        /// <summary>
        /// Only a leading W matches, so "TW1" does not pass this check; the traveling checks handle
        /// TW names.
        /// </summary>
        public static bool IsRotatingWheel(this string unitName) =>
            unitName.ToUpper().StartsWith("W") || IsCustomElementType(unitName, ElementType.RotatingWheel);

        /// <summary>
        /// There is no custom-type fallback, so only the SYSP prefix is recognised.
        /// </summary>
        public static bool IsSynchronizedSpin(this string unitName) => unitName.ToUpper().StartsWith("SYSP");

        public static bool IsTravelingCircle(this string unitName) =>
            unitName.ToUpper().StartsWith("TC") || IsCustomElementType(unitName, ElementType.TravelingCircle);

        /// <summary>
        /// Prefix-only check; a custom TypeCode cannot make a name count as this type.
        /// </summary>
        public static bool IsTravelingElement(this string unitName) => unitName.ToUpper().StartsWith("TRE");

        public static bool IsTravelingWheel(this string unitName) =>
            unitName.ToUpper().StartsWith("TW") || IsCustomElementType(unitName, ElementType.TravelingWheel);

        /// <summary>
        /// Every TWE name also starts with TW, so IsTravelingWheel returns true for it as well.
        /// </summary>
        public static bool IsTwizzleElement(this string unitName) =>
            unitName.ToUpper().StartsWith("TWE") || IsCustomElementType(unitName, ElementType.TwizzleElement);

        /// <summary>
        /// Reads the Value of the enum member's TypeCode attribute and passes it, with the raw
        /// abbreviation, to IsSynchronizedElementType; the ?. passes null when the member has no
        /// such attribute.
        /// </summary>
        private static bool IsCustomElementType(string abbreviation, ElementType elementType) =>
            ElementTypeExtension.IsSynchronizedElementType(abbreviation, elementType.GetAttributeOfType<TypeCodeAttribute>()?.Value);
    }
}
