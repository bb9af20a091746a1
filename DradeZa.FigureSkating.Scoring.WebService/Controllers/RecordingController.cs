/*
 * Receives competition, competitor, recording and element updates over HTTP and turns them into
 * calls on the shared recording state, the record manager, OvrInput and the auto-tag manager.
 * SetEvent and SetCompetitor fill RecordingState first. The recording endpoints then start and
 * stop the global recording and the per-competitor playlist through RecordManager. The element
 * endpoints write each change into RecordingState between OvrInput calls, and the status and time
 * endpoints read back from RecordManager and RecordingState. Each endpoint reports its outcome
 * through the StatusCode and Message of the object it returns.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using System.Net;
using DradeZa.FigureSkating.Scoring.WebService.Recording;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
using DradeZa.FigureSkating.Scoring.WebService.Hubs;


namespace DradeZa.FigureSkating.Scoring.WebService.Controllers
{
    /// <summary>
    /// Every action route below starts with "/", which makes it absolute, so the "[controller]"
    /// prefix on this class is not part of any URL.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class RecordingController : ControllerBase
    {
        #region instance variables
        /// <summary>
        /// Used only by the two element endpoints, which push element changes on with
        /// forwardToRemoteServer set.
        /// </summary>
        private readonly OvrInput _ovrInput;
        /// <summary>
        /// Consulted only by UpdateElement, and only for non-verify updates of elements that are
        /// not yet approved.
        /// </summary>
        private readonly IAutoTagManager _autoTagManager;

        public ILoggingWrapper LoggingWrapper { get; }
        /// <summary>
        /// Holds the current event, current competitor, element list and recording flags and times
        /// that several endpoints read and replace.
        /// </summary>
        public IRecordingState RecordingState { get; }
        public IJudgingState JudgingState { get; }

        public IRecordManager RecordManager { get; }
        #endregion
        #region constructor
        /// <summary>
        /// All dependencies come from dependency injection and are stored as given, without null
        /// checks.
        /// </summary>
        public RecordingController(
            ILoggingWrapper loggingWrapper,
            IRecordManager recordManager,
            IJudgingState judgingState,
            IRecordingState recordingState,
            OvrInput ovrInput,
            IAutoTagManager autoTagManager
            )
        {
            this.LoggingWrapper = loggingWrapper;
            this.RecordManager = recordManager;
            this.RecordingState = recordingState;
            this.JudgingState = judgingState;

            this._ovrInput = ovrInput;
            this._autoTagManager = autoTagManager;

        }
        #endregion
        #region public methods
        /// <summary>
        /// Set the current competitor.
        /// </summary>
        /// <param name="competitor">The competitor object.</param>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Wrong competitor ID.</response>
        [HttpPost]
        [Route("/events/{eventId}/currentCompetitor")]
        public ActionResult<IServerResponse> SetCompetitor([FromBody] CompetitorDto? competitor)
        {
            String statusString;
            // A null body and an Id of 0 are both rejected; for a null body the interpolated Id is
            // empty.
            if (competitor is null || competitor.Id == 0)
            {
                statusString = $"SetCompetitor: Wrong competitor ID: {competitor?.Id}";
                this.LoggingWrapper.Info(statusString);
                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Message = statusString
                };
            }

            statusString = $"Set Competitor: New competitor {competitor.Name} with ID {competitor.Id} set.";

            // Three cases follow: no competitor yet, a different Id, or the same Id again.
            if (this.RecordingState.Item.CurrentCompetitor is null)
            {
                // Competitor was null
                this.LoggingWrapper.Info(statusString);
                this.RecordingState.SetCurrentCompetitor(competitor, true);

            }
            else if (!this.RecordingState.Item.CurrentCompetitor.Id.Equals(competitor.Id))
            {
                // Competitor was changed
                this.LoggingWrapper.Info(statusString);
                // If a skater recording is running for the old competitor, its playlist creation
                // is stopped before the new competitor is stored.
                if (this.RecordingState.Item.IsSkaterRecording)
                    this.RecordManager.StopPlaylistCreation();
                this.RecordingState.SetCurrentCompetitor(competitor, true);
            }
            else
            {
                // competior updated -> do not stop recording!
                statusString = "SetCompetitor: same competitor ID received, current state not changed";
                this.LoggingWrapper.Info(statusString);
            }

            // All three branches answer OK, including the unchanged case.
            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = statusString
            };
        }

        /// <summary>
        /// Set the competition (event).
        /// </summary>
        /// <param name="evt">The event object.</param>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        [HttpPost]
        [Route("/events")]
        public ActionResult<IServerResponse> SetEvent([FromBody] EventDto? evt)
        {
            // Only a missing body is rejected; unlike SetCompetitor, an event Id of 0 is accepted.
            if (evt is null)
            {
                return new ServerResponse { StatusCode = HttpStatusCode.BadRequest, Message = "SetEvent: no event" };
            }
            String logMessage = $"Competition {evt.Name} with ID {evt.Id} set";
            this.LoggingWrapper.Info(logMessage);
            // The current event is replaced unconditionally, even while a recording is running.
            this.RecordingState.SetCurrentEvent(evt, true);

            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = logMessage
            };
        }

        /// <summary>
        /// This method is for testing if the connection to the backend server works.
        /// </summary>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        [HttpGet]
        [Route("/test")]
        public ActionResult<IServerResponse> Test()
        {
            // Touches no state; it only confirms that the endpoint is reachable and logging works.
            LoggingWrapper.Info("test successful");
            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = "http get test success"
            };
        }

        /// <summary>
        /// Start the global recording.
        /// </summary>
        /// <param name="eventId">id of the competition</param>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        [HttpPost]
        [RequestSizeLimit(2000)]
        [Route("/events/{eventId}/recording/start")]
        public ActionResult<IServerResponse> StartRecording(int eventId)
        {
            string statusString = "Global recording starting";
            // A second start request while global recording runs makes no call on the record
            // manager but still answers OK.
            if (RecordingState.Item.IsGlobalRecording)
            {
                statusString = "Global recording already running";
            }
            else
            {
                // The global recording belongs to no competitor, so the invalid-competitor marker
                // is passed with the event Id from the route.
                this.RecordManager.StartRecording(eventId, Recording.RecordManager.INVALID_COMPETITOR_ID);
            }

            this.LoggingWrapper.Info(statusString);
            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = statusString
            };
        }


        /// <summary>
        /// Stop the global recording.
        /// </summary>
        /// <returns>A response object.</returns>
        [HttpPost]
        [RequestSizeLimit(2000)]
        [Route("/events/{eventId}/recording/stop")]
        public ActionResult<IServerResponse> StopRecording()
        {
            // Differs from ForceStopRecording only in passing false. It answers OK whatever the
            // record manager does, and the route's eventId is not read.
            this.RecordManager.StopRecording(false);

            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = "Global recording stopped"
            };
        }

        /// <summary>
        /// Force the global recording to stop.
        /// </summary>
        /// <returns>A response object.</returns>
        [HttpPost]
        [Route("/events/{eventId}/recording/force-stop")]
        [RequestSizeLimit(2000)]
        public ActionResult<IServerResponse> ForceStopRecording()
        {
            // Same call as StopRecording but with true; the answer is OK in every case.
            this.RecordManager.StopRecording(true);

            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = "Global recording forced to stop"
            };
        }

        /// <summary>
        /// Start the creation of the playback-file for a performance.
        /// </summary>
        /// <param name="eventId">id of the competition</param>
        /// <param name="competitorId">id of the competitor</param>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Competitor ID not valid.</response>
        [HttpPost]
        [RequestSizeLimit(2000)]
        [Route("/events/{eventId}/recordings/{competitorId}/start")]
        public ActionResult<IServerResponse> StartPlaylistCreation(int eventId, int competitorId)
        {
            // Only 0 is rejected; negative Ids pass. Unlike the other bad requests, this one is
            // logged as an error.
            if (competitorId == 0)
            {
                string statusStrError = $"Competitor ID {competitorId} not valid";
                this.LoggingWrapper.Error(statusStrError);
                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Message = statusStrError
                };
            }

            string statusString = $"Playlist creation for competitor with id {competitorId} started";
            this.LoggingWrapper.Info(statusString);
            // Nothing here checks that a global recording runs or that competitorId matches
            // RecordingState's current competitor.
            this.RecordManager.StartPlaylistCreation(eventId, competitorId);

            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = statusString
            };
        }

        /// <summary>
        /// Stop the creation of the playlist files for a performance.
        /// </summary>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        [HttpPost]
        [RequestSizeLimit(2000)]
        [Route("/events/{eventId}/recordings/{competitorId}/stop")]
        public ActionResult<IServerResponse> StopPlaylistCreation()
        {
            string statusString = "Stop Playlist creation";
            this.LoggingWrapper.Info(statusString);
            // The eventId and competitorId in the route are not read, so this stops whatever
            // playlist creation is running.
            this.RecordManager.StopPlaylistCreation();

            return new ServerResponse
            {
                StatusCode = HttpStatusCode.OK,
                Message = statusString
            };
        }
        /// <summary>
        /// Update the element list.
        /// </summary>
        /// <param name="cutterElements">List of elements</param>
        /// <returns>A response object.</returns>
        [HttpPut]
        [Route("/events/{eventId}/recordings/{competitorId}/elements")]
        public ActionResult<IServerResponse> UpdateElementList([FromBody] List<ElementDto>? cutterElements)
        {
            // For a null body the count is logged as empty before the null check rejects it.
            this.LoggingWrapper.Info($"Elements {cutterElements?.Count}  received.");
            try
            { 
                // ArgumentNullException derives from ArgumentException, so a missing list ends in
                // the BadRequest branch below.
                ArgumentNullException.ThrowIfNull(cutterElements);
                // This runs before RecordingState.UpdateElements, so state read during the call
                // still holds the previous list; swapping these two lines changes what it sees.
                this._ovrInput.UpdateGoeAfterInsertOrRemoveElement(cutterElements, true);
                this.RecordingState.UpdateElements(cutterElements, true);
                // Runs after the state update, so it works from the new list; here the first
                // argument is false, whereas UpdateElement passes true.
                this._ovrInput.UpdateElementList(false, forwardToRemoteServer: true);
                // A successful replacement answers Created (201) with the number of elements
                // received.
                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.Created,
                    Message = $"Element created: {cutterElements.Count}"
                };
            }
            catch (ArgumentException e)
            {
                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Message = e.Message
                };
            }
        }




        /// <summary>
        /// Update the state of an element (in a post)
        /// </summary>
        /// <param name="cutterElement">The element</param>
        /// <param name="verify">Verify the element list instead of updating it</param>
        /// <returns>A response object.</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Element not found.</response>
        [HttpPut]
        [Route("/events/{eventId}/recordings/{competitorId}/elements/{elementId}/{verify}")]
        public ActionResult<IServerResponse> UpdateElement([FromBody] ElementDto? cutterElement, bool verify)
        {
            this.LoggingWrapper.Info($"Update for element {cutterElement?.Name} with Id {cutterElement?.Id} Index {cutterElement?.Order} received.");

            try
            {
                ArgumentNullException.ThrowIfNull(cutterElement);
                // Auto-tagging runs only for a real update (not verify) of a named element whose
                // review state is neither Approved nor CatSit.
                if (!verify
                    && !string.IsNullOrWhiteSpace(cutterElement.Name)
                    && cutterElement.ReviewState is not ElementReviewState.Approved
                    && cutterElement.ReviewState is not ElementReviewState.CatSit)
                {
                    // determine the previous element
                    ElementDto previousElement = RecordingState.Item.GetPreviousElement(cutterElement);
                    // Reads CurrentEvent.SegmentConfiguration, so an event must have been set
                    // through SetEvent before an update reaches this branch.
                    this._autoTagManager.ProcessElementUpdate(cutterElement, previousElement, RecordingState.Item.CurrentEvent.SegmentConfiguration);
                    
                }
                // The element is stored in both modes; verify changes only which OvrInput call
                // follows.
                this.RecordingState.UpdateElement(cutterElement);

                // Verify mode checks the stored list through VerifyElementList; otherwise the list
                // is pushed on through UpdateElementList.
                if (verify) 
                { 
                    this._ovrInput.VerifyElementList(forwardToRemoteServer: true); 
                } 
                else 
                { 
                    this._ovrInput.UpdateElementList(true, forwardToRemoteServer: true); 
                }

                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.OK,
                    Message = $"Element updated: {cutterElement.Order + 1}-{cutterElement.Name}"
                };
            }
            catch (ArgumentException e)
            {
                return new ServerResponse
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Message = e.Message
                };
            }
        }

        /// <summary>
        /// Get the recording process state.
        /// </summary>
        /// <param name="eventId">id of the competition</param>
        /// <returns>A response object.</returns>
        [HttpGet]
        [Route("/events/{eventId}/recording/status")]
        public ActionResult<ProcessStateDto> GetRecordingStatus(string eventId)
        {
            // The eventId parameter is not read; the record manager's current process state is
            // returned as is.
            return this.RecordManager.GetProcessState();
        }
        /// <summary>
        /// Endpoint to get the StartTimePlsUtc needed to calculate the time delay of the playback video
        /// </summary>
        /// <returns>A response object with properties StartTimePlsUtc, DelayPlsInMilliseconds and CurrentServerTimeUtc</returns>
        [HttpGet]
        [Route("/events/{eventId}/recordings/{competitorId}/time")]
        public ActionResult<RecordingTime> GetRecordingTime()
        {

            // One timestamp serves both the delay and the reported server time, so the two agree.
            // It is local time, and DateTime subtraction ignores DateTimeKind.
            var currentDT = DateTime.Now;

            var result = new RecordingTime
            {
                StartTimePlsUtc = ScoringHubHelpers.DateTimeToStringUtc(this.RecordingState.Item.StartTimeSkaterRecording),
                DelayPlsInMilliseconds = this.RecordingState.Item.StartTimeSkaterRecording is not null ? Convert.ToInt32((currentDT - (DateTime)this.RecordingState.Item.StartTimeSkaterRecording).TotalMilliseconds) : 0,
                CurrentServerTimeUtc = ScoringHubHelpers.DateTimeToStringUtc(currentDT)
            };

            // The delay is logged so that a client's playback offset can be compared with the
            // server's value.
            this.LoggingWrapper.Info($"GetRecordingTime:Delay sent as {result.DelayPlsInMilliseconds} ms");

            return result;
        }

        #endregion


    }
}
