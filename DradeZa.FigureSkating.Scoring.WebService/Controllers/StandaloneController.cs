/*
 * Offers two POST actions that are allowed only in standalone mode, a flag read once from the
 * settings profile when the controller is built. Resetting the competitor clears it in the
 * recording state and then in the judging state, tells the scoring hub that the skater changed,
 * and resets OVR input temporary elements and fall deductions. Setting a segment first loads a
 * segment template into the recording state, copies the resulting event into the judging state,
 * runs the same reset sequence, and loads the element types for the category group from disk. Only
 * ArgumentException is turned into a 400 response; other exceptions leave the action.
 */
using Microsoft.AspNetCore.Mvc;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.Services;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Controllers;

public class StandaloneController : ControllerBase
{
    private readonly IJudgingState _judgingState;
    private readonly ILoggingWrapper _loggingWrapper;
    private readonly IRecordingState _recordingState;
    private readonly IScoringHubService _scoringHubService;
    private readonly OvrInput _ovrInput;
    private IConfigurationSettingsProfileHandler _settings;
    /// <summary>
    /// It defaults to false and stays false if reading the setting fails, so both actions then
    /// answer 403.
    /// </summary>
    private bool _standaloneMode;
    private readonly IFskConfiguration _fskConfiguration;

    public StandaloneController(ILoggingWrapper loggingWrapper, IJudgingState judgingState,
        IRecordingState recordingState, IConfigurationSettingsProfileHandler settingsProfile,
        IScoringHubService scoringHubService, OvrInput ovrInput, IFskConfiguration fskConfiguration)
    {
        _loggingWrapper = loggingWrapper;
        _judgingState = judgingState;
        _recordingState = recordingState;
        _scoringHubService = scoringHubService;
        _ovrInput = ovrInput;
        _fskConfiguration = fskConfiguration;
        SetSettingsProfile(settingsProfile);
    }


    [HttpPost]
    [Route("standalone/resetcompetitor")]
    public ActionResult<IServerResponse> ResetCompetitor()
    {
        try
        {
            // The mode check returns 403 directly instead of throwing, because only
            // ArgumentException is caught here.
            if (!_standaloneMode)
            {
                var forbiddenResponse = new ServerResponse();
                forbiddenResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                forbiddenResponse.Message = "Only allowed in Standalone Mode.";
                return forbiddenResponse;
            }

            _recordingState.ResetStandaloneCompetitor();
            _judgingState.ResetStandaloneCompetitor();

            _scoringHubService.SkaterChanged();

            _ovrInput.InitTempElements();
            _ovrInput.UpdateFallDeductions(false);

            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.Message = "Competitor reset.";
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
    }

    [HttpPost]
    [Route("standalone/setsegment/{categoryGroup}/{segment}/{level}")]
    public ActionResult<IServerResponse> SetSegment(CategoryGroup categoryGroup, SegmentType segment,
        CategoryLevel level)
    {
        try
        {
            if (!_standaloneMode)
            {
                var forbiddenResponse = new ServerResponse();
                forbiddenResponse.StatusCode = System.Net.HttpStatusCode.Forbidden;
                forbiddenResponse.Message = "Only allowed in Standalone Mode.";
                return forbiddenResponse;
            }

            // The template has to load first, because the event handed to the judging state below
            // is read from the recording state after this call.
            _recordingState.LoadSegmentTemplate(categoryGroup, segment, level);

            _recordingState.ResetStandaloneCompetitor();

            //update event stack
            _judgingState.SetCurrentEvent(_recordingState.Item.CurrentEvent, true, false);
            _judgingState.ResetStandaloneCompetitor();

            _scoringHubService.SkaterChanged();

            _ovrInput.InitTempElements();
            _ovrInput.UpdateFallDeductions(false);

            //load element types
            _fskConfiguration.LoadElementTypesFromDisk(categoryGroup);

            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.Message = "Category set.";
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
    }

    private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
    {
        _settings = settingsProfile;

        try
        {
            // A null value converts to false. A value that cannot be converted throws, which is
            // logged below and leaves standalone mode off.
            _standaloneMode = Convert.ToBoolean(_settings.GetValue("standaloneMode"));
        }
        catch (Exception exception)
        {
            _loggingWrapper.Error(exception, "StandaloneController.SetSettingsProfile standaloneMode");
        }
    }
}
