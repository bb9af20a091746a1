/*
 * Maps a skating category and segment to a category group, and keeps per-group element groups and
 * element types as indented JSON files in the folder named by the "fskConfigFolder" setting.
 * Element groups are only read and returned; saving them and announcing them through
 * ElementGroupsChanged are separate calls that the caller combines. Element types are not
 * returned: once a file passes validation, they are loaded into the static ElementTypeExtension
 * registry. Synchronized skating has its own registry, and every other group shares the skating
 * one. Load failures are logged, not thrown, so a missing or broken file leaves the caller with
 * null or with the registry unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Standalone;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using Newtonsoft.Json;

namespace DradeZa.FigureSkating.Scoring.WebService.State
{
    public class FskConfiguration : IFskConfiguration
    {
        private readonly ILoggingWrapper _loggingWrapper;
        /// <summary>
        /// Read on every path build rather than cached, so a changed "fskConfigFolder" value
        /// applies to the next load or save.
        /// </summary>
        private readonly IConfigurationSettingsProfileHandler _settingsProfile;

        public FskConfiguration(IConfigurationSettingsProfileHandler settingsProfile, ILoggingWrapper loggingWrapper)
        {
            _settingsProfile = settingsProfile;
            _loggingWrapper = loggingWrapper;
        }

        public event EventHandler<ElementGroupsEventArgs>? ElementGroupsChanged;

        /// <summary>
        /// Ice dance and solo ice dance share the IceDance group for rhythm and free dance only;
        /// their other segments go to PatternDance or SoloIceDance. Any category not listed falls back
        /// to Singles.
        /// </summary>
        public CategoryGroup GetCategoryGroup(CategoryType categoryType, SegmentType segmentType)
        {
            switch (categoryType)
            {
                case CategoryType.IceDance:
                    return segmentType is SegmentType.RhythmDance or SegmentType.FreeDance
                        ? CategoryGroup.IceDance
                        : CategoryGroup.PatternDance;
                case CategoryType.SoloIceDance:
                    return segmentType is SegmentType.RhythmDance or SegmentType.FreeDance
                        ? CategoryGroup.IceDance
                        : CategoryGroup.SoloIceDance;
                case CategoryType.Pairs:
                    return CategoryGroup.Pairs;
                case CategoryType.SynchronizedSkating:
                    return CategoryGroup.SynchronizedSkating;
                default:
                    return CategoryGroup.Singles;
            }
        }

        /// <summary>
        /// A missing segment configuration gets the same Singles fallback as an unlisted category.
        /// </summary>
        public CategoryGroup GetCategoryGroup(SegmentConfiguration? segmentConf)
        {
            if (segmentConf != null)
            {
                return GetCategoryGroup(segmentConf.CategoryType, segmentConf.SegmentType);
            }

            return CategoryGroup.Singles;
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading or parsing fails, so callers
        /// can tell the cases apart only from the log. A file holding just the JSON literal null
        /// also yields null, but is logged as a successful load.
        /// </summary>
        public List<ElementGroupDto>? LoadElementGroupsFromDisk(CategoryGroup catGroup)
        {
            var filePath = BuildGroupsFilePath(catGroup);
            if (File.Exists(filePath))
            {
                try
                {
                    var content = File.ReadAllText(filePath);
                    var elementGroups = JsonConvert.DeserializeObject<List<ElementGroupDto>>(content);
                    _loggingWrapper.TraceMessage("Loaded element groups successfully from " + filePath);
                    return elementGroups;
                }
                catch (Exception ex)
                {
                    _loggingWrapper.Error(ex, "Error loading element groups from " + filePath);
                    return null;
                }
            }

            _loggingWrapper.Info("No element groups found in " + filePath);
            return null;
        }

        public List<ElementGroupDto>? LoadElementGroupsFromDisk(SegmentConfiguration? segmentConf)
        {
            return LoadElementGroupsFromDisk(GetCategoryGroup(segmentConf));
        }

        /// <summary>
        /// Serialization runs outside the try, so a serializer exception reaches the caller, while
        /// write failures are only logged. Null properties are left out of the file.
        /// </summary>
        public void SaveElementGroupsToDisk(CategoryGroup catGroup, List<ElementGroupDto> elGroups)
        {
            var filePath = BuildGroupsFilePath(catGroup);
            var content = JsonConvert.SerializeObject(elGroups, Formatting.Indented,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            try
            {
                File.WriteAllText(filePath, content);
            }
            catch (Exception ex)
            {
                _loggingWrapper.Error(ex, "Cannot write to file " + filePath);
            }
        }

        /// <summary>
        /// Raises the event only and does not write anything, so listeners can receive groups that
        /// were never saved.
        /// </summary>
        public void SendUpdate(CategoryGroup catGroup, List<ElementGroupDto> elGroups)
        {
            ElementGroupsChanged?.Invoke(this, new ElementGroupsEventArgs(catGroup, elGroups));
        }

        /// <summary>
        /// Every type is checked before UpdateElementTypeExtensions runs, so an empty, unparsable
        /// or incomplete file throws before the registry is cleared, and the previously loaded
        /// types stay in place.
        /// </summary>
        public void LoadElementTypesFromDisk(CategoryGroup catGroup)
        {
            var filePath = BuildTypesFilePath(catGroup);
            if (File.Exists(filePath))
            {
                try
                {
                    var content = File.ReadAllText(filePath);
                    var elementTypes = JsonConvert.DeserializeObject<List<ElementTypeDto>>(content);
                    // A null TypeCode must be rejected here because UpdateElementTypeExtensions
                    // calls Trim on it.
                    if (elementTypes == null || elementTypes.Any(type => type.TypeCode == null))
                    {
                        throw new JsonSerializationException("No element types or a type without type code");
                    }
                    _loggingWrapper.TraceMessage("Loaded element types successfully from " + filePath);
                    UpdateElementTypeExtensions(catGroup, elementTypes);
                }
                catch (Exception ex)
                {
                    _loggingWrapper.Error(ex, "Error loading element types from " + filePath);
                }
            }
            else
            {
                _loggingWrapper.Info("No element types found in " + filePath);
            }
        }

        /// <summary>
        /// The registry is updated before the file is written, so if the write fails (it is only
        /// logged) the new types stay active until the next load from disk.
        /// </summary>
        public void UpdateCustomElementTypes(CategoryGroup catGroup, List<ElementTypeDto> elTypes)
        {
            UpdateElementTypeExtensions(catGroup, elTypes);
            SaveElementTypesToDisk(catGroup, elTypes);
        }

        private string BuildGroupsFilePath(CategoryGroup catGroup)
        {
            var folder = _settingsProfile.GetValue("fskConfigFolder");
            // Enum ToString gives the member name, so Pairs becomes "elementGroups_Pairs.json"
            // inside the configured folder.
            return Path.Combine(folder, "elementGroups_" + catGroup.ToString() + ".json");
        }

        private string BuildTypesFilePath(CategoryGroup catGroup)
        {
            var folder = _settingsProfile.GetValue("fskConfigFolder");
            return Path.Combine(folder, "elementTypes_" + catGroup.ToString() + ".json");
        }

        /// <summary>
        /// Synchronized skating replaces only its own registry. Every other group clears and
        /// refills the one shared skating registry, so after loading Pairs and then Singles, only
        /// the Singles types remain.
        /// </summary>
        private void UpdateElementTypeExtensions(CategoryGroup catGroup, List<ElementTypeDto> elTypes)
        {
            if (catGroup == CategoryGroup.SynchronizedSkating)
            {
                ElementTypeExtension.ClearSynchronizedElements();
                foreach (var elementType in elTypes)
                {
                    // The registry gets the trimmed code, but SaveElementTypesToDisk writes the
                    // list exactly as passed in, untrimmed.
                    ElementTypeExtension.AddSynchronizedElementType(elementType.Abbreviation, elementType.TypeCode.Trim());
                }
            }
            else
            {
                ElementTypeExtension.ClearSkatingElements();
                foreach (var elementType in elTypes)
                {
                    ElementTypeExtension.AddSkatingElementType(elementType.Abbreviation, elementType.TypeCode.Trim());
                }
            }
        }

        private void SaveElementTypesToDisk(CategoryGroup catGroup, List<ElementTypeDto> elTypes)
        {
            var filePath = BuildTypesFilePath(catGroup);
            var content = JsonConvert.SerializeObject(elTypes, Formatting.Indented,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            try
            {
                File.WriteAllText(filePath, content);
            }
            catch (Exception ex)
            {
                _loggingWrapper.Error(ex, "Cannot write to file " + filePath);
            }
        }
    }
}
