/*
 * Exposes three admin POST endpoints that each forward one call with no arguments: one asks the
 * injected OvrInput to reconnect, and the other two ask the scoring hub service to reload every
 * screen or every screen video. Each endpoint returns a ServerResponse. On success its StatusCode
 * is OK and its message is empty. When the call throws ArgumentException, the StatusCode is
 * BadRequest and the message is the exception's message. Any other exception is not caught by the
 * action. Each route is an absolute path set on its own action, because the class has no route
 * prefix.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.Services;
using DradeZa.Calvilia.Base.Configuration.ClientLib;
using DradeZa.Calvilia.Base.Configuration.Interface;
using System.Net;


namespace DradeZa.FigureSkating.Scoring.WebService.Controllers
{
    public class AdminController : ControllerBase
    {
        private readonly ILoggingWrapper _loggingWrapper;
        private readonly OvrInput _ovrInput;
        private readonly IScoringHubService _scoringHubService;

        public AdminController(ILoggingWrapper loggingWrapper, IScoringHubService scoringHubService, OvrInput ovrInput)
        {
            _loggingWrapper = loggingWrapper;
            _scoringHubService = scoringHubService;
            _ovrInput = ovrInput;
        }

        /// <summary>
        /// Reconnect to OVR
        /// </summary>
        /// <returns>Status</returns>
        [HttpPost]
        [Route("admin/reconnect")]
        public ActionResult<IServerResponse> Reconnect()
        {
            try
            {
                // The entry is logged before Reconnect runs, so the attempt is recorded even if
                // Reconnect throws.
                _loggingWrapper.Info($"Start reconnect to OVR");
                _ovrInput.Reconnect();
                // The status is carried inside the response body. The value becomes an
                // ActionResult by implicit conversion, so the framework sets the HTTP status line,
                // not StatusCode, and callers must read StatusCode from the body.
                return new ServerResponse() { StatusCode = HttpStatusCode.OK, Message = "" };
            }
            catch (ArgumentException aex)
            {
                return new ServerResponse() { StatusCode = HttpStatusCode.BadRequest, Message = aex.Message };
            }
        }

        /// <summary>
        /// Reload Screen (All)
        /// </summary>
        /// <returns>Status</returns>
        [HttpPost]
        [Route("admin/reloadscreenall")]
        public ActionResult<IServerResponse> ReloadScreenAll()
        {
            try
            {
                _scoringHubService.ReloadScreenAll();
                return new ServerResponse() { StatusCode = HttpStatusCode.OK, Message = "" };
            }
            catch (ArgumentException aex)
            {
                return new ServerResponse() { StatusCode = HttpStatusCode.BadRequest, Message = aex.Message };
            }
        }

        /// <summary>
        /// Reload Screen Video (All)
        /// </summary>
        /// <returns>Status</returns>
        [HttpPost]
        [Route("admin/reloadvideoall")]
        public ActionResult<IServerResponse> ReloadVideoAll()
        {
            try
            {
                _scoringHubService.ReloadVideoAll();
                return new ServerResponse() { StatusCode = HttpStatusCode.OK, Message = "" };
            }
            catch (ArgumentException aex)
            {
                return new ServerResponse() { StatusCode = HttpStatusCode.BadRequest, Message = aex.Message };
            }
        }
    }
}
