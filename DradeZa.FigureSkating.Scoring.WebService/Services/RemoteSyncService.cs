/*
 * Forwards local recording, judging, panel and event state changes to a backup scoring server, but
 * only when hot backup is on and the event is flagged for forwarding. The backup server's URL is
 * read from the ScoringUrlOther setting. Event handlers pick or map the relevant state, wrap it in
 * a sync DTO, serialize it to camel-case JSON with enums as strings, and pass it to PublishData
 * with a route path. PublishData appends the request to one in-memory queue keyed by the backup
 * URL and chains another ProcessQueue run onto that URL's task. ProcessQueue sends the head item
 * by HTTP PUT and removes it only once DoPublishData reports it done, retrying every three seconds
 * otherwise, so requests leave in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using AutoMapper;

using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.State;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Services
{
    /// <summary>
    /// One pending PUT: the route path relative to the backup URL, the JSON body, and how many
    /// failed send attempts it has had.
    /// </summary>
    internal class RemoteSyncQueueItem
    {
        public RemoteSyncQueueItem(string path,
                                   string content)
        {
            Path = path;
            Content = content;
            NumTries = 0;
        }

        public string Path { get; set; }

        public string Content { get; set; }

        public int NumTries { get; set; }
    }

    public class RemoteSyncService
    {
        /// <summary>
        /// Name of the HttpClient configuration requested from the factory on every send attempt.
        /// </summary>
        public const string HttpClientOtherUrl = "BACKUP_SERVICE";
        /// <summary>
        /// Pause in milliseconds before the same head item is sent again after a failed attempt.
        /// </summary>
        public const int RetryIntervalMs = 3000;
        /// <summary>
        /// Configuration key read once in the constructor for the backup server's base URL.
        /// </summary>
        public const string SettingOtherUrl = "ScoringUrlOther";

        private readonly string _backupUrl;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// One queue and one worker task per backup URL; with the single configured URL, each
        /// dictionary holds at most one entry.
        /// </summary>
        private readonly Dictionary<string, ConcurrentQueue<RemoteSyncQueueItem>> _httpQueues;
        private readonly Dictionary<string, Task> _httpTasks;
        private readonly IJudgingState _judgingState;
        private readonly ILoggingWrapper _logger;
        private readonly IMapper _mapper;
        private readonly IRecordingState _recordingState;
        private JsonSerializerOptions _jsonSerializerOptions;

        /// <summary>
        /// The backup URL is stored in a readonly field, so a changed setting applies only to a new
        /// instance; the three event subscriptions are what drive every sync.
        /// </summary>
        public RemoteSyncService(IConfigurationSettingsProfileHandler settingsProfile,
                                 IHttpClientFactory httpClientFactory,
                                 IRecordingState recordingState,
                                 IJudgingState judgingState,
                                 ILoggingWrapper loggingWrapper,
                                 IMapper mapper)
        {
            _backupUrl = settingsProfile.GetValue(SettingOtherUrl);

            _httpClientFactory = httpClientFactory;

            _logger = loggingWrapper;

            _mapper = mapper;

            _recordingState = recordingState;
            _recordingState.StateChanged += OnRecordingStateChanged;
            _judgingState = judgingState;
            _judgingState.JudgingStateChanged += OnJudgeStateChanged;
            _judgingState.PanelStateChanged += OnPanelStateChanged;

            _jsonSerializerOptions = GetDefaultJsonSerializerOptions();

            _httpQueues = new Dictionary<string, ConcurrentQueue<RemoteSyncQueueItem>>();
            _httpTasks = new Dictionary<string, Task>();

            // Starts the worker while the queue is still empty, so that first task ends at once;
            // later sends come from continuations added in PublishData.
            InitProcessingTasksAndQueues();
        }

        /// <summary>
        /// Camel-case names and string enums fix the JSON shape the backup server receives.
        /// </summary>
        private static JsonSerializerOptions GetDefaultJsonSerializerOptions() =>
            new()
            {
                Converters = { new JsonStringEnumConverter() },
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

        private void OnRecordingStateChanged(object sender, OfficialEventArgs e)
        {
            try
            {
                // Every handler applies the same two guards: nothing is queued unless hot backup
                // is on and the event asks to be forwarded.
                if (!_recordingState.ScoringHotBackup)
                {
                    return;
                }

                if (!e.ForwardToRemoteServer)
                {
                    return;
                }

                // Maps the current recording item, which is then serialized together with the
                // event args in one RemoteSyncDto.
                RecordingStateDto dto = _mapper.Map<RecordingState, RecordingStateDto>(_recordingState.Item);
                PutRecordingState(e, dto);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed here, so a failed sync never propagates into
                // the code that raised the state change.
                _logger.Error(exception, "Error in OnRecordingStateChanged - " + exception.Message);
            }
        }

        private void PutRecordingState(OfficialEventArgs officialEventArgs,
                                       RecordingStateDto recordingState)
        {
            RemoteSyncDto model = new()
            {
                OfficialEventArgs = officialEventArgs,
                RecordingState = recordingState
            };

            PublishData("/remotesync/recordingstate",
                        JsonSerializer.Serialize(model, _jsonSerializerOptions));
        }

        private void OnJudgeStateChanged(object sender, OfficialEventArgs e)
        {
            try
            {
                if (!_recordingState.ScoringHotBackup)
                {
                    return;
                }

                if (!e.ForwardToRemoteServer)
                {
                    return;
                }

                // ClientTypes selects which slice of judging state is sent; any group not listed
                // below sends nothing.
                switch (e.ClientTypes)
                {
                    case MessageReceiverGroup.SingleOfficial:
                        // JudgeOrder picks which judge's entry from SingleJudge is sent.
                        PutJudgeState(e,
                                      _judgingState.Item.SingleJudge[e.JudgeOrder]);
                        break;

                    case MessageReceiverGroup.TechnicalPanel:
                        PutExpertState(e, _judgingState.Item.Expert);
                        break;

                    case MessageReceiverGroup.AllOfficials:
                        // AllOfficials changes send event and competitor state, not per-judge
                        // data.
                        PutEventState(_judgingState.Item.CurrentEvent,
                                      _judgingState.Item.CurrentCompetitor);
                        break;
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error in OnJudgeStateChanged - " + exception.Message);
            }
        }

        private void PutJudgeState(OfficialEventArgs officialEventArgs,
                                   SingleJudgingState singleJudgingState)
        {
            RemoteSyncDto model = new()
            {
                OfficialEventArgs = officialEventArgs,
                SingleJudgingState = singleJudgingState
            };

            PublishData("/remotesync/judgestate",
                        JsonSerializer.Serialize(model, _jsonSerializerOptions));
        }

        private void PutExpertState(OfficialEventArgs officialEventArgs,
                                    List<DeductionScoreDto> expertDeductions)
        {
            RemoteSyncDto model = new()
            {
                OfficialEventArgs = officialEventArgs,
                ExpertDeductions = expertDeductions
            };

            PublishData("/remotesync/expertstate",
                        JsonSerializer.Serialize(model, _jsonSerializerOptions));
        }

        private void OnPanelStateChanged(object sender, OfficialEventArgs e)
        {
            try
            {
                if (!_recordingState.ScoringHotBackup)
                {
                    return;
                }

                if (!e.ForwardToRemoteServer)
                {
                    return;
                }

                // Panel changes send only PanelState; unlike the other payloads, the event args
                // are not included.
                PutPanelState(_judgingState.Item.PanelState);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error in OnPanelStateChanged - " + exception.Message);
            }
        }

        private void PutPanelState(PanelStateDto panelState)
        {
            RemoteSyncDto model = new()
            {
                PanelState = panelState
            };

            PublishData("/remotesync/panelstate",
                        JsonSerializer.Serialize(model, _jsonSerializerOptions));
        }

        private void PutEventState(EventDto currentEvent,
                                   CompetitorDto currentCompetitor)
        {
            // Event state uses its own DTO type and carries no event args.
            RemoteEventSyncDto model = new()
            {
                CurrentEvent = currentEvent,
                CurrentCompetitor = currentCompetitor
            };

            PublishData("/remotesync/eventstate",
                        JsonSerializer.Serialize(model, _jsonSerializerOptions));
        }

        /// <summary>
        /// Reuses any queue already registered for the URL and starts a worker only if none exists,
        /// so repeated calls never add a second queue or worker.
        /// </summary>
        private void InitProcessingTasksAndQueues()
        {
            ConcurrentQueue<RemoteSyncQueueItem> queue;

            if (!_httpQueues.ContainsKey(_backupUrl))
            {
                queue = new ConcurrentQueue<RemoteSyncQueueItem>();
                _httpQueues.Add(_backupUrl, queue);
            }
            else
            {
                queue = _httpQueues[_backupUrl];
            }

            if (!_httpTasks.ContainsKey(_backupUrl))
            {
                // The task captures this queue instance, so later enqueues through
                // _httpQueues[_backupUrl] reach it.
                _httpTasks.Add(_backupUrl,
                               Task.Factory.StartNew(() => ProcessQueue(queue, _backupUrl)));
            }
        }

        private void ProcessQueue(ConcurrentQueue<RemoteSyncQueueItem> queue,
                                  string clientUri)
        {
            // Peek-then-dequeue keeps an item at the head until it is done, so later items never
            // overtake it. The loop ends only when the queue is empty, and a failing head item
            // holds up everything behind it, retried every RetryIntervalMs.
            while (queue.TryPeek(out RemoteSyncQueueItem headItem))
            {
                bool successful = DoPublishData(clientUri, headItem);
                if (successful)
                {
                    // DoPublishData also returns true for non-OK responses it gives up on, so
                    // those items are dropped here as well.
                    queue.TryDequeue(out _);
                }
                else
                {
                    headItem.NumTries++;
                    Thread.Sleep(RetryIntervalMs);
                }
            }
        }

        private void PublishData(string path,
                                 string content)
        {
            // With no backup URL configured, every publish does nothing and nothing is queued.
            if (string.IsNullOrWhiteSpace(_backupUrl))
            {
                return;
            }

            _logger.TraceMessage($"Adding request={path} to the remote sync queues ...");

            if (_httpQueues.ContainsKey(_backupUrl))
            {
                // Enqueue comes before chaining so the new run will find this item; if a run
                // already in progress sends it first, the new run finds an empty queue and returns
                // at once.
                _httpQueues[_backupUrl].Enqueue(new RemoteSyncQueueItem(path, content));
                lock (_httpQueues[_backupUrl])
                {
                    // Each publish appends one more ProcessQueue run after the current task, so
                    // runs never overlap. For example, three quick publishes chain three runs: the
                    // first drains all three items and the other two find the queue empty.
                    // ContinueWith without options runs whether the previous task completed or
                    // faulted.
                    _httpTasks[_backupUrl] = _httpTasks[_backupUrl].ContinueWith(_ => ProcessQueue(_httpQueues[_backupUrl], _backupUrl));
                }
            }
        }

        private bool DoPublishData(string clientUrl,
                                   RemoteSyncQueueItem data)
        {
            string routePath = data.Path;

            // Gets a fresh client from the named configuration on each attempt; its 5-second
            // Timeout and, below, its BaseAddress are set before the first request is made with
            // it.
            HttpClient httpClient = _httpClientFactory.CreateClient(HttpClientOtherUrl);
            httpClient.Timeout = TimeSpan.FromSeconds(5);

            try
            {
                httpClient.BaseAddress = new Uri(clientUrl);

                StringContent stringContent = new(data.Content, Encoding.UTF8, "application/json");
                using HttpRequestMessage httpRequestMessage = new(HttpMethod.Put, routePath);
                httpRequestMessage.Content = stringContent;

                using HttpResponseMessage responseMessage = httpClient.SendAsync(httpRequestMessage).Result;
                // Only 200 OK counts as success; other 2xx codes such as 204 go through the
                // logging path below.
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }

                _logger
                    .Error($"Error in {nameof(RemoteSyncService)} {httpClient.BaseAddress}{routePath} - {(int)responseMessage.StatusCode}:{responseMessage.ReasonPhrase}");

                // IsStatusCodeForRepeat is false for every code, so any non-OK response returns
                // true and the item is dequeued after logging rather than retried.
                return !IsStatusCodeForRepeat(responseMessage.StatusCode);
            }
            catch (HttpRequestException httpRequestException)
            {
                // Logs only the message, then returns false so ProcessQueue keeps the item for
                // another try.
                _logger
                    .Error($"Error in {nameof(RemoteSyncService)} - {httpClient.BaseAddress}{routePath} - {httpRequestException.Message}");

                return false;
            }
            catch (Exception exc)
            {
                // Reading .Result wraps a failed or timed-out send in an AggregateException, which
                // lands here, as does a malformed backup URL rejected by new Uri. Returning false
                // keeps the item at the head to be retried.
                _logger.Error(exc, $"Error in {nameof(RemoteSyncService)} - {httpClient.BaseAddress}{routePath}");
                return false;
            }
        }

        /// <summary>
        /// Constant false: no status code is treated as retryable.
        /// </summary>
        private static bool IsStatusCodeForRepeat(HttpStatusCode statusCode) => false;
    }
}
