/*
 * Keeps two process-wide registries that map an element code to a type string, one for skating
 * elements and one for synchronized elements. The Add methods insert or overwrite an entry, and
 * the Clear methods empty a registry. The Is methods answer whether a code is registered with
 * exactly the given type. ElementExtension reads the skating registry so that registered codes
 * override its substring rules.
 */
using System.Collections.Concurrent;

namespace DradeZa.FigureSkating.Scoring.WebService.Standalone
{
    public static class ElementTypeExtension
    {
        private static readonly ConcurrentDictionary<string, string> SkatingElementTypes = new ConcurrentDictionary<string, string>();

        private static readonly ConcurrentDictionary<string, string> SynchronizedElementTypes = new ConcurrentDictionary<string, string>();

        public static void AddSkatingElementType(string abbreviation, string type)
        {
            // For a known key the value is replaced and TryAdd below does nothing; for a new key
            // only TryAdd acts.
            if (SkatingElementTypes.ContainsKey(abbreviation) && SkatingElementTypes.TryGetValue(abbreviation, out string? currentType))
            {
                SkatingElementTypes.TryUpdate(abbreviation, type, currentType);
            }

            SkatingElementTypes.TryAdd(abbreviation, type);
        }

        public static void AddSynchronizedElementType(string abbreviation, string type)
        {
            if (SynchronizedElementTypes.ContainsKey(abbreviation) && SynchronizedElementTypes.TryGetValue(abbreviation, out string? currentType))
            {
                SynchronizedElementTypes.TryUpdate(abbreviation, type, currentType);
            }

            SynchronizedElementTypes.TryAdd(abbreviation, type);
        }

        public static void ClearSkatingElements()
        {
            SkatingElementTypes.Clear();
        }

        public static void ClearSynchronizedElements()
        {
            SynchronizedElementTypes.Clear();
        }

        public static bool IsSkatingElementType(string abbreviation, string elementType)
        {
            // Codes are compared with the dictionary's default case-sensitive comparer and types
            // with string equality; an unregistered code gives false.
            return SkatingElementTypes.ContainsKey(abbreviation) && SkatingElementTypes.TryGetValue(abbreviation, out string? type) && type == elementType;
        }

        public static bool IsSynchronizedElementType(string abbreviation, string elementType)
        {
            return SynchronizedElementTypes.ContainsKey(abbreviation) && SynchronizedElementTypes.TryGetValue(abbreviation, out string? type) && type == elementType;
        }
    }
}
