/*
 * Computes the start and end times of scored elements, in seconds from the start of the skater's
 * recording, so that the recording can be cut around each element. An element name is classified
 * into a type-code string by a chain of name predicates, and the string comes from the
 * TypeCodeAttribute on the matching ElementType value. That code selects a per-type cut-in offset
 * from a JSON configuration read from the folder named in the settings profile. Whether tagging is
 * configured is read once, in the constructor, from the "autoTag" setting. ProcessElementUpdate
 * does nothing while tagging is disabled; otherwise it writes End and Start directly onto the
 * element it is given.
 */
using Microsoft.OpenApi;
using Newtonsoft.Json;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.FigureSkating.Scoring.WebService.Standalone;
using DradeZa.Calvilia.Base.Configuration.Interface;
using System;
using System.Linq;
using System.IO;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag
{
	public class AutoTagManager : IAutoTagManager
	{
		private readonly IConfigurationSettingsProfileHandler _settingsProfile;
		private readonly ILoggingWrapper _loggingWrapper;

		/// <summary>
		/// Can change after construction, through the property or SetAutoTaggingPermitted;
		/// ProcessElementUpdate checks this flag.
		/// </summary>
		private bool _isAutoTaggingEnabled;
		/// <summary>
		/// Fixed in the constructor; gates both file loading and SetAutoTaggingPermitted.
		/// </summary>
		private bool _isAutoTaggingConfigured;
		/// <summary>
		/// Replaced by every LoadAutoTagConfig call; it is an empty configuration when tagging is
		/// unconfigured or the file is missing or unreadable.
		/// </summary>
		private AutoTagConfiguration _autoTagConfig;
		private readonly IRecordingState _recordingState;

		public bool IsAutoTaggingEnabled
		{
			get
			{
				return _isAutoTaggingEnabled;
			}
			// Unlike SetAutoTaggingPermitted, this setter does not consult
			// _isAutoTaggingConfigured; when tagging is unconfigured, LoadAutoTagConfig still
			// yields an empty configuration.
			set
			{
				// Only a real change reloads the configuration.
				if (_isAutoTaggingEnabled != value)
				{
					_isAutoTaggingEnabled = value;
					_autoTagConfig = LoadAutoTagConfig();
				}
			}
		}

		public AutoTagManager(ILoggingWrapper loggingWrapper, IConfigurationSettingsProfileHandler settingsProfile, IRecordingState recordingState)
		{
			_settingsProfile = settingsProfile;
			// _settingsProfile must be assigned before this call, because it reads the "autoTag"
			// setting.
			GetConfigurationValues();

			_loggingWrapper = loggingWrapper;

			_recordingState = recordingState;
			// Must come after the logger and the configured flag are set, because loading logs its
			// outcome and is skipped when tagging is unconfigured.
			_autoTagConfig = LoadAutoTagConfig();
			
		}

		/// <inheritdoc />
		public string GetAutoTagType(ElementDto element, SegmentConfiguration segment = null)
		{
			// Synchronized skating uses its own predicate list, and this check comes before every
			// name-based check below.
			if (segment != null && segment.CategoryType == CategoryType.SynchronizedSkating)
			{
				return GetAutoTagTypeSynchronized(element);
			}

			// In pattern and final segments, every element gets the Pattern code whatever its
			// name.
			if(segment != null && (segment.SegmentType == SegmentType.Pattern || segment.SegmentType == SegmentType.Final))
			{
				// The result is null if the enum member carries no TypeCodeAttribute; the ! only
				// silences the nullable warning.
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Pattern)?.Value!;
			}

			// The first matching predicate wins, so order matters: the more specific checks sit
			// above the general ones (for example, change-foot combo spin before change-foot spin
			// before combo spin before spin).
			if (element.Name.IsPatternElement())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Pattern)?.Value!;

			if (element.Name.IsJumpCombination())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.JumpCombo)?.Value!;

			if (element.Name.IsJumpSequence())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.JumpSequence)?.Value!;

			if (element.Name.IsLiftCombination())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.LiftCombo)?.Value!;

			// A step-sequence name with the combination flag returns ComboStepSequence here,
			// before the plain step-sequence check further down can match it.
			if (element.Name.IsStepSequence() && element.Name.HasCombinationFlag())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboStepSequence)?.Value!;

			if (element.Name.IsComboSetTwizzles())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboSetTwizzles)?.Value!;

			if (element.Name.IsComboStepSequence())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboStepSequence)?.Value!;

			if (element.Name.IsCombination())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboElement)?.Value!;

			if (element.Name.IsJumpElement())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Jump)?.Value!;

			if (element.Name.IsLift())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Lift)?.Value!;

			if (element.Name.IsTwistLift())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TwistLift)?.Value!;

			if (element.Name.IsPairSpin())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.PairSpin)?.Value!;

			if (element.Name.IsTwizzle())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Twizzle)?.Value!;

			if (element.Name.IsStepSequence())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.StepSequence)?.Value!;

			if (element.Name.IsThrow())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ThrowJump)?.Value!;

			if (element.Name.IsChangeFootComboSpin())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboSpinChangeFoot)?.Value!;

			if (element.Name.IsChangeFootSpin())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.SpinChangeFoot)?.Value!;

			if (element.Name.IsComboSpin())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboSpin)?.Value!;

			if (element.Name.IsSpin())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Spin)?.Value!;

			if (element.Name.IsDeathSpiral())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.DeathSpiral)?.Value!;

			if (element.Name.IsSpiralElement())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.SpiralElement)?.Value!;

			if (element.Name.IsPivotFigure())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.PivotFigure)?.Value!;

			if (element.Name.IsChoreographic())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ChoreoElement)?.Value!;

			if (element.Name.IsEdgeElement())
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Edge)?.Value!;

			// This fallback applies only when no name predicate matched; the null-conditional
			// access lets a null segment fall through to the empty result.
			if (segment?.CategoryType == CategoryType.IceDance || segment?.CategoryType == CategoryType.SinglesPairGroup)
				return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Pattern)?.Value!;

			// An empty code finds no matching config entry in ProcessElementUpdate, so that
			// element gets DefaultOffset unless an entry has an empty TypeCode.
			return string.Empty;
		}

		/// <summary>
		/// Returns true if the reloaded configuration lists at least one element type, or if
		/// tagging is not configured at all.
		/// </summary>
		public bool ReloadConfig()
		{
			_autoTagConfig = LoadAutoTagConfig();
			return HasValidConfig();
		}

		/// <summary>
		/// segment must be non-null; ProcessElementUpdate passes its segment straight in, so a null
		/// one throws here.
		/// </summary>
		private static bool IsPatternDance(SegmentConfiguration segment)
		{
			return segment.SegmentType == SegmentType.Pattern || segment.SegmentType == SegmentType.Final;
		}     

        public void ProcessElementUpdate(ElementDto element, ElementDto previousElement, SegmentConfiguration segment)
        {
            if(!_isAutoTaggingEnabled || element == null) 
            { 
                return; 
            }

            var now = DateTime.Now;
            // End is the number of seconds since StartTimeSkaterRecording; if no start is
            // recorded, the difference is now minus now, so End is 0 and the block below is
            // skipped, leaving Start unchanged.
            element.End = Convert.ToDecimal((now - (_recordingState.Item.StartTimeSkaterRecording ?? now)).TotalSeconds); 
            
            if (element.End > 0)
            {
                int cutInOffsetInSeconds;

                // Pattern dances chain elements end to end, so each one starts where the previous
                // one ended, and the first one starts at 0.
                if (IsPatternDance(segment))
                {
                    element.Start = previousElement == null ? 0 : previousElement.End;
                    // This offset is used only if End is clamped below. Convert.ToInt32 rounds to
                    // the nearest whole number before the integer division; for example, Start 30
                    // and End 75.2 give 45.2, which becomes 45 and then an offset of 4.
                    cutInOffsetInSeconds = Convert.ToInt32(element.End - element.Start) / 10;
                }
                else
                {
                    var typeCode = GetAutoTagType(element, segment);
                    // The offset falls back to DefaultOffset when no entry matches the type code,
                    // and also, just below, when the matching entry has Offset 0.
                    cutInOffsetInSeconds = _autoTagConfig.ElementTypes.FirstOrDefault(item => item.TypeCode == typeCode)?.Offset ?? _autoTagConfig.DefaultOffset;
                    if (cutInOffsetInSeconds == 0)
                    {
                        cutInOffsetInSeconds = _autoTagConfig.DefaultOffset;
                    }
                    // Start is End minus the offset, floored at zero: End 12.4 with offset 5 gives
                    // Start 7.4, while End 3.0 with offset 5 gives Start 0.
                    element.Start = Math.Max(element.End.Value - cutInOffsetInSeconds, 0.0M); 
                }

                // End is capped at the recorded length only when both recording timestamps exist.
                if (_recordingState.Item.EndTimeSkaterRecording.HasValue && _recordingState.Item.StartTimeSkaterRecording.HasValue)
                {
                    var maxElementEndTime = Convert.ToDecimal((_recordingState.Item.EndTimeSkaterRecording.Value - _recordingState.Item.StartTimeSkaterRecording.Value).TotalSeconds);
                    if (element.End > maxElementEndTime)
                    {
                        element.End = maxElementEndTime;
                        // Start is recomputed from the capped End with the same offset; for
                        // example, a 120-second recording, a computed End of 123.7 and an offset
                        // of 5 give End 120 and Start 115. In pattern dances this replaces the
                        // previous element's End as Start.
                        element.Start = Math.Max(element.End.Value - cutInOffsetInSeconds, 0.0M); 
                    }
                }
            }
        }

        /// <summary>
        /// Tagging can only be turned on if it was configured; unlike the property setter, this
        /// does not reload the configuration.
        /// </summary>
        public void SetAutoTaggingPermitted(bool value)
        {
            _isAutoTaggingEnabled = _isAutoTaggingConfigured && value;
        }

        /// <summary>
        /// Works the same way as the general chain: the first matching predicate wins and an empty
        /// string means no match. Note that a traveling-element name yields the TravelingWheel
        /// code.
        /// </summary>
        private string GetAutoTagTypeSynchronized(ElementDto element)
        {
            if (element.Name.IsPivotingBlock())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.PivotingBlock)?.Value!;

            if (element.Name.IsPivotingLine())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.PivotingLine)?.Value!;

            if (element.Name.IsLinearLine())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.LinearLine)?.Value!;

            if (element.Name.IsLinearBlock())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.LinearBlock)?.Value!;

            if (element.Name.IsArtisticBlock())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ArtisticBlock)?.Value!;

            if (element.Name.IsArtisticCircle())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ArtisticCircle)?.Value!;

            if (element.Name.IsArtisticWheel())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ArtisticWheel)?.Value!;

            if (element.Name.IsArtisticLine())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ArtisticLine)?.Value!;

            if (element.Name.IsIntersection())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.Intersection)?.Value!;

            if (element.Name.IsCreativeElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.CreativeElement)?.Value!;

            if (element.Name.IsMixedElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.MixedElement)?.Value!;

            if (element.Name.IsMoveElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.MoveElement)?.Value!;

            if (element.Name.IsTwizzleElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TwizzleElement)?.Value!;

            if (element.Name.IsComboElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.ComboElement)?.Value!;

            if (element.Name.IsRotatingWheel())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.RotatingWheel)?.Value!;

            if (element.Name.IsRotatingCircle())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.RotatingCircle)?.Value!;
            
            if (element.Name.IsTravelingElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TravelingWheel)?.Value!;

            if (element.Name.IsPairElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.PairElement)?.Value!;

            if (element.Name.IsStepSequence())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.StepSequence)?.Value!;

            if (element.Name.IsGroupLiftElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.GroupLiftElement)?.Value!;

            if (element.Name.IsTwizzleElement())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TwizzleElement)?.Value!;

            if (element.Name.IsBlockStepSequence())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.BlockStepSequence)?.Value!;

            if (element.Name.IsCircleStepSequence())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.CircleStepSequence)?.Value!;

            if (element.Name.IsTravelingCircle())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TravelingCircle)?.Value!;

            if (element.Name.IsTravelingWheel())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.TravelingWheel)?.Value!;

            if (element.Name.IsMovesInTheField())
                return Microsoft.OpenApi.Extensions.EnumExtensions.GetAttributeOfType<TypeCodeAttribute>(ElementType.MovesInTheField)?.Value!;

            return string.Empty;
        }

        private AutoTagConfiguration LoadAutoTagConfig()
        {
            // When tagging is unconfigured, the file is never touched and an empty configuration
            // is returned.
            if (_isAutoTaggingConfigured)
            {
                var filePath = BuildConfigFilePath();

                // A missing file is logged at Info level rather than as an error, and falls
                // through to the empty configuration.
                if (File.Exists(filePath))
                {
                    try
                    {
                        var json = File.ReadAllText(filePath);
                        var config = JsonConvert.DeserializeObject<AutoTagConfiguration>(json);
                        _loggingWrapper.Info($"Loaded AutoTag configuration successfully from {filePath}");
                        return config;
                    }
                    catch (Exception ex)
                    {
                        // Read or parse failures are logged and swallowed, so callers always get
                        // the empty configuration instead of an exception.
                        _loggingWrapper.Error(ex, $"Error loading AutoTag configuration from {filePath}");
                    }
                }
                else
                {
                    _loggingWrapper.Info($"No AutoTag configuration found in {filePath}");
                }
            }

            return new AutoTagConfiguration();
        }

        private void GetConfigurationValues()
        {
            // bool.TryParse accepts only "true" or "false" in any letter case; a missing or other
            // value leaves tagging unconfigured. The enabled flag starts out equal to the
            // configured flag.
            _isAutoTaggingConfigured = bool.TryParse(_settingsProfile.GetValue("autoTag"), out var value) && value;
            _isAutoTaggingEnabled = _isAutoTaggingConfigured;
        }

        private string BuildConfigFilePath()
        {
            // This is called outside the try block in LoadAutoTagConfig, so a null folder setting
            // makes Path.Combine throw to the caller.
            var folder = _settingsProfile.GetValue("fskConfigFolder");
            return Path.Combine(folder, "autoTag.json");
        }

        private bool HasValidConfig()
        {
            // An unconfigured manager counts as valid even though its configuration is empty.
            return _autoTagConfig.ElementTypes.Count > 0 || !_isAutoTaggingConfigured;
        }

    }
}
