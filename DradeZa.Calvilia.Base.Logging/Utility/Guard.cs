/*
 * Each check throws when its argument breaks one rule and otherwise returns without doing anything
 * else. The null-or-empty, white-space and file or directory checks test for null first, so a null
 * argument always gives ArgumentNullException before any ArgumentException for emptiness or
 * absence. The range checks compare through IComparable<T> and put the argument's value into the
 * ArgumentOutOfRangeException they throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeZa.Calvilia.Base.Utility.Attributes;

namespace DradeZa.Calvilia.Base.Utility
{
    /// <summary>
    /// Argument checks shared by the base parts: each throws the matching ArgumentException when
    /// the argument breaks its rule.
    /// </summary>
    internal static class Guard
    {
        public static void ArgumentNotNull<T>([ValidatedNotNull] T argumentValue, string argumentName)
        {
            // For a non-nullable value type this test is never true; a Nullable<T> with no value
            // does throw.
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void ArgumentNotNullOrEmpty([ValidatedNotNull] string argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            if (argumentValue.Length == 0)
            {
                throw new ArgumentException("The string must not be empty.", argumentName);
            }
        }

        public static void ArgumentNotNullOrEmpty<T>([ValidatedNotNull] IEnumerable<T> argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            // Any pulls at most the first element, so a lazy sequence is started once by this
            // check.
            if (!argumentValue.Any())
            {
                throw new ArgumentException("The sequence must not be empty.", argumentName);
            }
        }

        public static void ArgumentNotNullOrEmpty([ValidatedNotNull] Stream argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            // A stream that cannot seek always passes, since its length cannot be read. Length is
            // the whole length, not what remains after Position, so a seekable stream positioned
            // at its end still passes when its length is above zero.
            if (argumentValue.CanSeek && argumentValue.Length == 0)
            {
                throw new ArgumentException("The stream must not be empty.", argumentName);
            }
        }

        public static void ArgumentNotNullOrWhiteSpace([ValidatedNotNull] string argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            // This test rejects both "" and "   " with ArgumentException; null has already been
            // rejected above with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(argumentValue))
            {
                throw new ArgumentException("The string must not be empty or white space.", argumentName);
            }
        }

        public static void ArgumentNotNegativeValue<T>(T argumentValue, string argumentName) where T : IComparable<T>
        {
            // The value is compared with default(T), which is zero for the numeric types. For
            // example, -1 throws, while 0 and 1 pass.
            if (argumentValue.CompareTo(default) < 0)
            {
                throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value must not be negative.");
            }
        }

        public static void ArgumentNotZeroOrNegativeValue<T>(T argumentValue, string argumentName) where T : IComparable<T>
        {
            // Zero fails here as well: 0 throws and 1 passes.
            if (argumentValue.CompareTo(default) <= 0)
            {
                throw new ArgumentOutOfRangeException(argumentName, argumentValue, "The value must be greater than zero.");
            }
        }

        public static void ArgumentNotLowerThan<T>(T argumentValue, T lowerBound, string argumentName) where T : IComparable<T>
        {
            // The bound is inclusive, so a value equal to lowerBound passes.
            if (argumentValue.CompareTo(lowerBound) < 0)
            {
                throw new ArgumentOutOfRangeException(argumentName, argumentValue, $"The value must not be lower than {lowerBound}.");
            }
        }

        public static void ArgumentNotOutOfRange<T>(T argumentValue, T minimum, T maximum, string argumentName) where T : IComparable<T>
        {
            // Both bounds are inclusive: with 1 and 10 as bounds, 1 and 10 pass while 0 and 11
            // throw. With minimum above maximum, every value throws.
            if (argumentValue.CompareTo(minimum) < 0 || argumentValue.CompareTo(maximum) > 0)
            {
                throw new ArgumentOutOfRangeException(argumentName, argumentValue, $"The value must lie between {minimum} and {maximum}.");
            }
        }

        public static void ArgumentNotEqualTo<T>(T argumentValue, T forbiddenValue, string argumentName)
        {
            // The default comparer uses IEquatable<T> or Equals, and two nulls count as equal.
            if (EqualityComparer<T>.Default.Equals(argumentValue, forbiddenValue))
            {
                throw new ArgumentException($"The value must not be {forbiddenValue}.", argumentName);
            }
        }

        public static void ArgumentNotFileNotFound([ValidatedNotNull] FileInfo argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            // FileInfo.Exists is true only for a file, so a path naming a directory throws here
            // too.
            if (!argumentValue.Exists)
            {
                throw new ArgumentException($"The file '{argumentValue.FullName}' does not exist.", argumentName);
            }
        }

        public static void ArgumentNotFileNotFound([ValidatedNotNull] string argumentValue, string argumentName)
        {
            // Blank or white-space paths are rejected here, before a FileInfo is built.
            ArgumentNotNullOrWhiteSpace(argumentValue, argumentName);
            ArgumentNotFileNotFound(new FileInfo(argumentValue), argumentName);
        }

        public static void ArgumentNotDirectoryNotFound([ValidatedNotNull] string argumentValue, string argumentName)
        {
            ArgumentNotNullOrWhiteSpace(argumentValue, argumentName);
            // Directory.Exists is false for a path that names a file, and also when the directory
            // cannot be checked, so both cases throw.
            if (!Directory.Exists(argumentValue))
            {
                throw new ArgumentException($"The directory '{argumentValue}' does not exist.", argumentName);
            }
        }
    }
}
