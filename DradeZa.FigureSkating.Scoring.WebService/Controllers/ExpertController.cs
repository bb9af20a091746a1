/*
 * Accepts technical-panel updates for the competitor currently being judged and passes them to
 * OvrInput. Both PUT endpoints first check that the route's eventId equals the Id of CurrentEvent
 * in the shared judging state, and any other event is rejected as BadRequest. For example, a call
 * to events/12/... while event 7 is current fails with "Invalid Event Id=12". Validation failures
 * are raised as ArgumentException, so the same catch handles them and any ArgumentException thrown
 * by OvrInput.
 */
using Microsoft.AspNetCore.Mvc;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using System.Net;

namespace DradeZa.FigureSkating.Scoring.WebService.Controllers
{
    public class ExpertController : ControllerBase
    {
        private readonly IJudgingState _judgingState;
        private readonly ILoggingWrapper _loggingWrapper;
        private readonly OvrInput _ovrInput;
        private IConfigurationSettingsProfileHandler _settings;

        public ExpertController(ILoggingWrapper loggingWrapper, IJudgingState judgingState,
            IConfigurationSettingsProfileHandler settingsProfile, OvrInput ovrInput)
        {
            _loggingWrapper = loggingWrapper;
            _judgingState = judgingState;
            _ovrInput = ovrInput;
            SetSettingsProfile(settingsProfile);
        }

        /// <summary>
        /// Deductions (Set)
        /// </summary>
        /// <returns>Status</returns>
        [HttpPut]
        [Route("events/{eventId}/currentcompetitor/expert/deductions")]
        public ActionResult<IServerResponse> UpdateDeductions(int eventId, [FromBody] List<DeductionScoreDto> scores)
        {
            try
            {
                // A missing or unbindable JSON body leaves the list null. This check turns that
                // case into BadRequest before CurrentEvent is read.
                if (scores == null)
                {
                    throw new ArgumentException("Deduction Score list is null");
                }
                if (eventId != _judgingState.Item.CurrentEvent.Id)
                {
                    throw new ArgumentException($"Invalid Event Id={eventId}");
                }
                // Every deduction is logged with its Id and CompetitorId before the batch is
                // forwarded, so the log shows the whole batch even if OvrInput then rejects it. An
                // empty list logs nothing and is still forwarded.
                scores.ForEach(item =>
                {
                    _loggingWrapper.Info($"Update for expert deduction Id={item.Id} competitor Id={item.CompetitorId} received.");
                });

                // The judge argument is a new JudgeDto with only Type set to TechnicalPanel, so no
                // individual judge is identified for these deductions.
                _ovrInput.UpdateDeductions(new JudgeDto() { Type = JudgeType.TechnicalPanel }, scores, true);
                return new ServerResponse() { StatusCode = HttpStatusCode.OK, Message = $"Expert Deductions updated." };
            }
            catch (ArgumentException aex)
            {
                return new ServerResponse() { StatusCode = HttpStatusCode.BadRequest, Message = aex.Message };
            }
        }

        /// <summary>
        /// Set Panel Status
        /// </summary>
        /// <returns>Status</returns>
        [HttpPut]
        [Route("events/{eventId}/currentcompetitor/expert/panelstatus")]
        public ActionResult<IServerResponse> UpdatePanelStatus(int eventId, [FromBody] PanelStateDto panelState)
        {
            try
            {
                if (eventId != _judgingState.Item.CurrentEvent.Id)
                {
                    throw new ArgumentException($"Invalid Event Id={eventId}");
                }

                _loggingWrapper.Info("Update for panel status received.");
                _ovrInput.UpdatePanelStatus(panelState);

                return new ServerResponse() { StatusCode = HttpStatusCode.OK, Message = $"Panel Status updated." };
            }
            catch (ArgumentException aex)
            {
                return new ServerResponse() { StatusCode = HttpStatusCode.BadRequest, Message = aex.Message };
            }
        }

        private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
        {
            _settings = settingsProfile;
        }
    }
}
