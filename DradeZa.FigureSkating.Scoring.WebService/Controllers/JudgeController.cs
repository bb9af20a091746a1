/*
 * Exposes HTTP endpoints through which a judge raises a help request, confirms scores, and submits
 * component scores, deductions and element GOEs for the current competitor. Each action builds a
 * JudgeDto from the judge order in the route and passes the data on to OvrInput. The help and
 * confirmation actions also record their flag in IJudgingState. The three score actions first
 * check the body and the event id against the judging state's current event, answering BadRequest
 * on a mismatch, and log the received ids before forwarding.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using Task = System.Threading.Tasks.Task;

namespace DradeZa.FigureSkating.Scoring.WebService.Controllers;

public class JudgeController : ControllerBase
{
    
    private readonly ILoggingWrapper        _loggingWrapper;
    private readonly IJudgingState          _judgingState;
    private          IConfigurationSettingsProfileHandler _settings;
    private readonly OvrInput               _ovrInput;
    
    /// <summary>
    /// All four dependencies arrive through the constructor; the settings profile is stored through
    /// SetSettingsProfile rather than assigned directly.
    /// </summary>
    public JudgeController (ILoggingWrapper loggingWrapper, IJudgingState judgingState, IConfigurationSettingsProfileHandler settingsProfile, OvrInput ovrInput)
    {
        _loggingWrapper    = loggingWrapper;
        _judgingState      = judgingState;
        _ovrInput          = ovrInput;
        SetSettingsProfile (settingsProfile);
    }

    [HttpPost]
    [Route ("/events/{eventId}/judges/{judgeOrder}/help")]
    public ActionResult<IServerResponse> HelpRequest (string eventId, int judgeOrder)
    {
        // The route carries only the judge order, so it fills both Id and Order, and the type
        // stays NotAssigned.
        var  judgeDto = new JudgeDto {Id = judgeOrder, Order = judgeOrder, Type = JudgeType.NotAssigned};
        // set before asking: standalone mode resolves the help at once, inside HelpRequest
        _judgingState.UpdateHelpRequest (judgeDto, true, true);
        // The returned task is discarded, so OK is sent before OvrInput finishes, and a failure
        // there never reaches this caller.
        _ = _ovrInput.HelpRequest (judgeOrder);

        return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK, Message = $"Help for judge order={judgeOrder} received."
            };
    }

    [HttpPut]
    [Route ("events/{eventId}/currentcompetitor/judge/{judgeOrder}/scores-confirmed")]
    public ActionResult<IServerResponse> ScoresConfirmed (string eventId, int judgeOrder, [FromQuery] bool confirmed)
    {
        var  judgeDto = new JudgeDto {Id = judgeOrder, Order = judgeOrder, Type = JudgeType.NotAssigned};
        // This task is not awaited either; the response below returns at once and judging state is
        // updated later by the continuation.
        var scoresConfirmedTask = _ovrInput.ScoresConfirmed (judgeDto, confirmed);
        scoresConfirmedTask.ContinueWith (t =>
                           {
                               // The state is updated only when OvrInput returned a result. It
                               // takes the ScoresConfirmed value from that result, not the
                               // confirmed query flag, so the stored state follows what OvrInput
                               // reports.
                               if (t.Result != null)
                               {
                                   _judgingState.UpdateScoresConfirmed (judgeDto, t.Result!.ScoresConfirmed, true);
                               }
                           }
                          );

        return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK, Message = $"Scores confirmed for judge id={judgeOrder} received."
            };
    }

    [HttpPut]
    [Route ("events/{eventId}/currentcompetitor/judge/{judgeOrder}/componentscores")]
    public ActionResult<IServerResponse> UpdateComponentScores (int eventId, int judgeOrder, [FromBody] List<ComponentScoreDto> scores)
    {
        try
        {
            if (scores == null)
            {
                throw new ArgumentException ("Component Score list is null");
            }

            // Unlike the help and confirmation routes, here eventId binds as an int and must equal
            // the judging state's current event id. For example, a route with event 12 while the
            // current event is 7 yields BadRequest "No Current Event Id=12".
            if (eventId != _judgingState.Item.CurrentEvent.Id)
            {
                throw new ArgumentException ($"No Current Event Id={eventId}");
            }

            // Logging is skipped for an empty list because scores[0] supplies the competitor id.
            // An empty list still passes on to OvrInput below.
            if (scores.Count > 0)
            {
                var componentIds = new StringBuilder ();

                // Builds a space-separated id list; for ids 3 and 5 the log reads "component Ids=3
                // 5 " with a trailing space.
                scores.ForEach (item =>
                                {
                                    componentIds.Append (item.Id);
                                    componentIds.Append (" ");
                                }
                               );

                _loggingWrapper.Info (
                                      $"Update for judge Order={judgeOrder} component Ids={componentIds} competitor Id={scores[0].CompetitorId} received."
                                     );
            }

            // Only Order is set here, whereas the deductions action also fills Id and Type.
            var judgeDto = new JudgeDto {Order = judgeOrder};
            _ovrInput.UpdateComponentScores (judgeDto, scores, true);

            return new ServerResponse
                           {
                               StatusCode = HttpStatusCode.OK, Message = "Component scores updated."
                           };
        }
        catch (ArgumentException argumentException)
        {
            // Only ArgumentException, from the null and event checks or from OvrInput, becomes a
            // BadRequest carrying its message; other exceptions are not caught here.
            return new ServerResponse {StatusCode = HttpStatusCode.BadRequest, Message = argumentException.Message};
        }
    }

    [HttpPut]
    [Route ("events/{eventId}/currentcompetitor/judge/{judgeOrder}/deductions")]
    public ActionResult<IServerResponse> UpdateDeductions (int eventId, int judgeOrder, [FromBody] List<DeductionScoreDto> scores)
    {
        try
        {
            if (scores == null)
            {
                throw new ArgumentException ("Deduction Score list is null");
            }

            // Same current-event check as for component scores, so deductions for any other event
            // are refused before anything is logged or forwarded.
            if (eventId != _judgingState.Item.CurrentEvent.Id)
            {
                throw new ArgumentException ($"No Current Event Id={eventId}");
            }

            // Writes one log line per deduction instead of a joined id list, so an empty list logs
            // nothing but is still forwarded.
            scores.ForEach (item => _loggingWrapper.Info (
                                                          $"Update for judge Order={judgeOrder} deduction Id={item.Id} competitor Id={item.CompetitorId} received."
                                                         )
                           );

            // The judge DTO is built the same way as in the help and confirmation actions, with Id
            // and Order both set to the judge order.
            _ovrInput.UpdateDeductions (new JudgeDto {Id = judgeOrder, Order = judgeOrder, Type = JudgeType.NotAssigned}, scores, true);

            return new ServerResponse
                           {
                               StatusCode = HttpStatusCode.OK, Message = "Deductions updated."
                           };
        }
        catch (ArgumentException argumentException)
        {
            return new ServerResponse {StatusCode = HttpStatusCode.BadRequest, Message = argumentException.Message};
        }
    }

    [HttpPut]
    [Route ("events/{eventId}/currentcompetitor/judge/{judgeOrder}/elementgoes")]
    public ActionResult<IServerResponse> UpdateElementGoe (int eventId, int judgeOrder, [FromBody] List<ElementScoreDto> scores)
    {
        try
        {
            if (scores == null)
            {
                throw new ArgumentException ("Element Score list is null");
            }

            if (eventId != _judgingState.Item.CurrentEvent.Id)
            {
                throw new ArgumentException ($"No Current Event Id={eventId}");
            }

            // As with component scores, the first element's competitor id stands for the whole
            // list in the log line.
            if (scores.Count > 0)
            {
                var elementIds = new StringBuilder ();

                scores.ForEach (item =>
                                {
                                    elementIds.Append (item.Id);
                                    elementIds.Append (" ");
                                }
                               );

                _loggingWrapper.Info (
                                      $"Update for judge Order={judgeOrder} element Ids={elementIds} competitor Id={scores[0].CompetitorId} received."
                                     );
            }

            // Like component scores, only the judge order is set on the DTO passed to OvrInput.
            var judgeDto = new JudgeDto {Order = judgeOrder};
            _ovrInput.UpdateElementGoes (judgeDto, scores, true);

            return new ServerResponse
                           {
                               StatusCode = HttpStatusCode.OK, Message = "Element scores updated."
                           };
        }
        catch (ArgumentException argumentException)
        {
            return new ServerResponse {StatusCode = HttpStatusCode.BadRequest, Message = argumentException.Message};
        }
    }

    /// <summary>
    /// Called once from the constructor; it just stores the injected profile in the non-readonly
    /// field.
    /// </summary>
    private void SetSettingsProfile (IConfigurationSettingsProfileHandler settingsProfile)
    {
        _settings = settingsProfile;
    }
}
