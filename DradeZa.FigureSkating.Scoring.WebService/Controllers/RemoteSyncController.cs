/*
 * Receives state pushed from another scoring server over HTTP PUT and copies it into the local
 * recording and judging state, but only while the recording state reports the hot backup feature
 * as on. Every action follows the same order: trace the route, check the backup gate, reject
 * missing payload parts, then hand the data to the state services. Failures are turned into a
 * ServerResponse rather than thrown: ArgumentException becomes 400, InvalidOperationException
 * becomes 403, and anything else becomes 500, each carrying the exception message. The panel state
 * action may also start an export of the current skater before it overwrites the local panel
 * state.
 */
using Microsoft.AspNetCore.Mvc;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Recording;
using DradeZa.FigureSkating.Scoring.WebService.State;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;


namespace DradeZa.FigureSkating.Scoring.WebService.Controllers;

/// <summary>
/// Routes are absolute, so each action defines its full path. The controller holds no sync data of
/// its own and only forwards to the injected state and record services.
/// </summary>
public class RemoteSyncController : ControllerBase
{
    private readonly IRecordingState _recordingState;
    private readonly IJudgingState _judgingState;
    private IConfigurationSettingsProfileHandler _settings;
    private readonly ILoggingWrapper _loggingWrapper;
    private readonly IRecordManager _recordManager;

    public RemoteSyncController(ILoggingWrapper loggingWrapper, IConfigurationSettingsProfileHandler settingsProfile,
        IRecordingState recordingState, IJudgingState judgingState,
        IRecordManager recordManager)
    {
        _loggingWrapper = loggingWrapper;
        SetSettingsProfile(settingsProfile);
        _recordingState = recordingState;
        _judgingState = judgingState;
        _recordManager = recordManager;
    }


    [HttpPut]
    [Route("remotesync/recordingstate")]
    public ActionResult<IServerResponse> RecordingState([FromBody] RemoteSyncDto data)
    {
        try
        {
            _loggingWrapper.TraceMessage("remotesync/recordingstate");

            // The gate is checked before the payload, so with the backup feature off the caller
            // gets 403 even when the body is null or incomplete.
            if (!_recordingState.ScoringHotBackup)
            {
                throw new InvalidOperationException("Backup feature not enabled.");
            }

            // A request with an empty body can bind to null, so this check turns that case into a
            // 400 instead of a null dereference later.
            if (data == null)
            {
                throw new ArgumentException("Data is null");
            }

            if (data.RecordingState == null)
            {
                throw new ArgumentException("Data.RecordingState is null");
            }

            // The whole incoming recording state is passed on in one call; this controller does
            // not merge field by field.
            _recordingState.SetFromRemoteSync(data.RecordingState);


            // A success response carries only the status code and no message.
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return response;
        }
        catch (ArgumentException e)
        {
            // ArgumentException subclasses such as ArgumentNullException also land here, so
            // argument errors thrown inside the state services are reported as 400 as well.
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
        catch (InvalidOperationException e)
        {
            // InvalidOperationException and its subclasses raised by the state services are
            // reported as 403 too, not only the disabled-backup case.
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.Forbidden;
            response.Message = e.Message;
            return response;
        }
        catch (Exception e)
        {
            // Any other exception becomes 500 with its message returned to the caller; this catch
            // does not log it.
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Message = e.Message;
            return response;
        }
    }

    [HttpPut]
    [Route("remotesync/eventstate")]
    public ActionResult<IServerResponse> EventState([FromBody] RemoteEventSyncDto data)
    {
        try
        {
            _loggingWrapper.TraceMessage("remotesync/eventstate");

            if (!_recordingState.ScoringHotBackup)
            {
                throw new InvalidOperationException("Backup feature not enabled.");
            }

            if (data == null)
            {
                throw new ArgumentException("Data is null");
            }

            // Only the event is required. CurrentCompetitor is not checked and is passed on as
            // received, including when it is null.
            if (data.CurrentEvent == null)
            {
                throw new ArgumentException("Data.CurrentEvent is null");
            }


            // The event is set before the competitor, so the competitor is applied against the
            // event that has just been synced.
            _judgingState.SetCurrentEvent(data.CurrentEvent, false, false);
            _judgingState.SetCurrentCompetitor(data.CurrentCompetitor, false);

            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
        catch (InvalidOperationException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.Forbidden;
            response.Message = e.Message;
            return response;
        }
        catch (Exception e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Message = e.Message;
            return response;
        }
    }

    [HttpPut]
    [Route("remotesync/judgestate")]
    public ActionResult<IServerResponse> JudgeState([FromBody] RemoteSyncDto data)
    {
        try
        {
            _loggingWrapper.TraceMessage("remotesync/judgestate");

            if (!_recordingState.ScoringHotBackup)
            {
                throw new InvalidOperationException("Backup feature not enabled.");
            }

            if (data == null)
            {
                throw new ArgumentException("Data is null");
            }

            if (data.OfficialEventArgs == null)
            {
                throw new ArgumentException("Data.OfficialEventArgs is null");
            }

            if (data.SingleJudgingState == null)
            {
                throw new ArgumentException("Data.SingleJudgingState is null");
            }

            // Only payloads addressed to a single official replace a judge's state, using
            // JudgeOrder to pick the slot. Any other ClientTypes value still passes validation and
            // returns 200 without changing anything.
            if (data.OfficialEventArgs.ClientTypes == MessageReceiverGroup.SingleOfficial)
            {
                _judgingState.ReplaceJudgeState(data.OfficialEventArgs.JudgeOrder, data.SingleJudgingState);
            }

            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
        catch (InvalidOperationException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.Forbidden;
            response.Message = e.Message;
            return response;
        }
        catch (Exception e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Message = e.Message;
            return response;
        }
    }

    [HttpPut]
    [Route("remotesync/expertstate")]
    public ActionResult<IServerResponse> ExpertState([FromBody] RemoteSyncDto data)
    {
        try
        {
            _loggingWrapper.TraceMessage("remotesync/expertstate");

            if (!_recordingState.ScoringHotBackup)
            {
                throw new InvalidOperationException("Backup feature not enabled.");
            }

            if (data == null)
            {
                throw new ArgumentException("Data is null");
            }

            if (data.ExpertDeductions == null)
            {
                throw new ArgumentException("Data.ExpertDeductions is null");
            }

            // The whole deduction set from the payload is handed to the judging state in one call.
            _judgingState.UpdateExpertDeductions(data.ExpertDeductions, false);

            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
        catch (InvalidOperationException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.Forbidden;
            response.Message = e.Message;
            return response;
        }
        catch (Exception e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Message = e.Message;
            return response;
        }
    }

    [HttpPut]
    [Route("remotesync/panelstate")]
    public ActionResult<IServerResponse> PanelState([FromBody] RemoteSyncDto data)
    {
        try
        {
            _loggingWrapper.TraceMessage("remotesync/panelstate");

            if (!_recordingState.ScoringHotBackup)
            {
                throw new InvalidOperationException("Backup feature not enabled.");
            }

            if (data == null)
            {
                throw new ArgumentException("Data is null");
            }

            if (data.PanelState == null)
            {
                throw new ArgumentException("JudgeState.PanelState is null");
            }

            //force export
            if (data.PanelState.ElementsAuthorized && !_judgingState.Item.PanelState.ElementsAuthorized)
            {
                // An export starts only when ElementsAuthorized switches from false locally to
                // true in the payload. For example, local false and incoming true exports, while
                // local true and incoming true does not. The event and competitor ids come from
                // the local recording state, not from the payload.
                _recordManager.ExportSingleSkater(true, _recordingState.CurrentEvent.Id,
                    _recordingState.CurrentCompetitor.Id, true);
            }

            // This must run after the export check, because the check compares against the local
            // panel state that this call overwrites.
            _judgingState.UpdatePanelStatus(data.PanelState, false);


            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            return response;
        }
        catch (ArgumentException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.BadRequest;
            response.Message = e.Message;
            return response;
        }
        catch (InvalidOperationException e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.Forbidden;
            response.Message = e.Message;
            return response;
        }
        catch (Exception e)
        {
            var response = new ServerResponse();
            response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            response.Message = e.Message;
            return response;
        }
    }

    /// <summary>
    /// The profile is only stored here; unlike StandaloneController, no setting is read from it.
    /// </summary>
    private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
    {
        _settings = settingsProfile;
    }
}
