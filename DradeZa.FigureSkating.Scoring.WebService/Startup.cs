/*
 * Sets up the ASP.NET Core scoring web service: ConfigureServices builds logging and a settings
 * profile, then registers CORS, controllers, SignalR, Swagger, AutoMapper and the scoring
 * singletons. Configure then builds the request pipeline of CORS, routing, endpoints, optional
 * Cache-Control headers and two static file servers, and creates several singletons up front so
 * they are running before the first request. The host calls ConfigureServices before Configure,
 * and that order matters because InitConfiguration fills the directory, cache and standalone
 * fields that Configure reads. In standalone mode the recording, judging and element data are
 * preloaded with an ice dance free dance setup.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using SignalRSwaggerGen;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Controllers;
using DradeZa.FigureSkating.Scoring.WebService.Hubs;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.OVRInput;
using DradeZa.FigureSkating.Scoring.WebService.Recording;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
using DradeZa.FigureSkating.Scoring.WebService.Services;
using DradeZa.FigureSkating.Scoring.WebService.State;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.FigureSkating.Scoring.WebService.Standalone;
using DradeZa.Calvilia.Base.Configuration.Handler;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Manager;
using DradeZa.Calvilia.Base.ExceptionHandling.Handler;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Manager;

namespace DradeZa.FigureSkating.Scoring.WebService
{
	public class Startup
	{
		/// <summary>
		/// Static so the static InitStandaloneMode can read it; set from the "standaloneMode"
		/// profile value in InitConfiguration.
		/// </summary>
		private static bool _standaloneMode;

		/// <summary>
		/// These four fields stay null until InitConfiguration runs during ConfigureServices; the
		/// two cache values stay null when their appsettings keys are absent.
		/// </summary>
		private string _fileDirectory;
		private string _videoDirectory;
		private string _cacheControlVideo;
		private string _cacheControlConfig;

		public IConfiguration Configuration { get; }

		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		/// <summary>
		/// Middleware runs in the order it is added here, so moving the cache header middleware or
		/// the file servers changes which responses get headers and which directory answers a path.
		/// </summary>
		public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
		{
			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}

			// The policy name must match the one registered in ConfigureServices.
			app.UseCors("MyPolicy");

			app.UseRouting();

			app.UseAuthorization();

			// prepare Instances
			app.ApplicationServices.GetService<IRecordManager>();
			
			// Resolving the singleton runs the IJudgingState constructor now rather than on first
			// use.
			ForceDependencyCreationForTests(app);
			
			// Passes the profile setting name and the named HttpClient registered in
			// ConfigureServices, so both strings must stay in step with those definitions.
			app.UseForwardToRedundantScoringUrl("ScoringUrlOther", "BACKUP_SERVICE");

			app.UseEndpoints(endpoints =>
			{
				endpoints.MapControllers();

				endpoints.MapHub<StatusHub>("/statushub");

				endpoints.MapHub<ScoringHub>("/scoringhub");
			});

			// for Restart on RecordingController
			app.ApplicationServices.GetService<RemoteSyncService>();

			// listens to OvrInput and the states from the start, so nothing the FSM pushes is lost
			app.ApplicationServices.GetService<IScoringHubService>();

			// Creating the OvrInput singleton here starts it only after the scoring hub service
			// above already exists.
			app.ApplicationServices.GetService<OvrInput>();

			// Adds or overrides extension mappings so HLS playlists and segments and MP4 files are
			// sent with media types a player accepts.
			var contentTypeProvider = new FileExtensionContentTypeProvider
			{
				Mappings =
				{
					[".m3u8"] = "application/x-mpegURL",
					[".ts"] = "video/mp2t",
					[".m4s"] = "video/iso.segment",
					[".mp4"] = "video/mp4"
				}
			};

			// GetFullPath resolves a relative setting such as "public" against the process working
			// directory, and the folder is created first because PhysicalFileProvider needs an
			// absolute root that exists.
			var fileRoot = Path.GetFullPath(_fileDirectory);
			if (!Directory.Exists(fileRoot))
			{
				Directory.CreateDirectory(fileRoot);
			}

			var videoRoot = Path.GetFullPath(_videoDirectory);
			if (!Directory.Exists(videoRoot))
			{
				Directory.CreateDirectory(videoRoot);
			}

			// Serves the web app folder at the site root with directory browsing and default
			// files, using the shared media type table.
			var fileOptions = new FileServerOptions
			{
				FileProvider = new PhysicalFileProvider(fileRoot),

				EnableDirectoryBrowsing = true,

				StaticFileOptions =
				{
					ContentTypeProvider = contentTypeProvider
				}
			};

			// Same settings as the root server, but mounted under /VIDEO so recorded segments come
			// from the video working folder.
			var vidOptions = new FileServerOptions
			{
				FileProvider = new PhysicalFileProvider(videoRoot),

				EnableDirectoryBrowsing = true,

				StaticFileOptions =
				{
					ContentTypeProvider = contentTypeProvider
				},

				RequestPath = "/VIDEO"
			};

			// The header middleware is added only when at least one Cache-Control value is set,
			// and it sits before UseFileServer so the header is in place before a file response
			// starts.
			if (!String.IsNullOrWhiteSpace(_cacheControlVideo) || !String.IsNullOrWhiteSpace(_cacheControlConfig))
			{
				app.Use(async (httpContext, next) =>
				{
					// Matching is on the upper-cased path, so "/video/a.ts" becomes "/VIDEO/A.TS"
					// and matches; as a prefix test, "/VIDEOS" would match as well.
					if ((httpContext.Request.Path.Value ?? string.Empty).ToUpperInvariant().StartsWith("/CONFIGURATIONS"))
					{
						if (!String.IsNullOrWhiteSpace(_cacheControlConfig))
						{
							httpContext.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = _cacheControlConfig;
						}
					}
					else if ((httpContext.Request.Path.Value ?? string.Empty).ToUpperInvariant().StartsWith("/VIDEO"))
					{
						if (!String.IsNullOrWhiteSpace(_cacheControlVideo))
						{
							httpContext.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = _cacheControlVideo;
						}
					}
					// Always calls on, so this middleware only adds a header and never ends a
					// request itself.
					await next();
				});
			}

			// The video server is added first, so a /VIDEO request is answered from the video
			// root; with the default "public/video" inside "public", the root server would
			// otherwise see the same files under a different path.
			app.UseFileServer(vidOptions);

			app.UseFileServer(fileOptions);

			// Runs after the pipeline is built, and all the state services it uses are singletons
			// already registered.
			InitStandaloneMode(app);

			// Get<bool> yields false when "LogTrace" is missing, so tracing is opt-in.
			var trace = Configuration.GetSection("LogTrace").Get<bool>();
			if (trace)
			{
				var loggingWrapper = app.ApplicationServices.GetService<ILoggingWrapper>();
				loggingWrapper.TraceStart("Tracing is configured in appsettings");
			}

			app.UseSwagger();
			app.UseSwaggerUI();
			// This second registration points the UI at the v1 document from UseSwagger and, with
			// an empty RoutePrefix, serves it at the site root.
			app.UseSwaggerUI(options =>
			{
				options.SwaggerEndpoint("/swagger/v1/swagger.json", "v1");
				options.RoutePrefix = string.Empty;
			});
		}

		public void ConfigureServices(IServiceCollection services)
		{
			// Workaround: https://github.com/SignalR/SignalR/issues/694
			services.AddCors(options =>
			{
				options.AddPolicy("MyPolicy",
					builder => builder
						.WithOrigins((Configuration.GetSection("CorsOrigins").Get<string>() ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
						.AllowCredentials()
						.AllowAnyMethod()
						.AllowAnyHeader());
			});
			services.AddControllers().AddNewtonsoftJson();

			services.AddSwaggerGen();
			services.AddSignalR();

			// Logging is built first because InitConfiguration needs the logging manager for the
			// exception handler and the configuration manager.
			var loggingManager = InitLogging(services);

			InitConfiguration(services, loggingManager);
			
			// Named client whose name is also used by the forwarding middleware in Configure.
			services.AddHttpClient("BACKUP_SERVICE");

			// Each of these is a singleton, so one instance holds recording, judging and hub state
			// for the whole process and across all connections.
			services.AddSingleton<IStatusHubService, StatusHubService>();
			services.AddSingleton<IRecordManager, RecordManager>();
			services.AddSingleton<IRecordingState, RecordingState>();
			services.AddSingleton<IAutoTagManager, AutoTagManager>();
			services.AddSingleton<RecordingController>();
			services.AddSingleton<IJudgingState, JudgingState>();
			services.AddSingleton<IHubClientList, HubClientList>();
			services.AddSingleton<IScoringHubService, ScoringHubService>();
			services.AddSingleton<INameFinder, NameFinder>();
			services.AddSingleton<OvrInput>();
			services.AddSingleton<IFskConfiguration, FskConfiguration>();
			// Replaces SignalR's default way of finding a connection's user id.
			services.AddSingleton<IUserIdProvider, ClientHeaderUserIdProvider>();

			// Loads every AutoMapper profile defined in this assembly.
			services.AddAutoMapper(cfg => { cfg.AddMaps(Assembly.GetExecutingAssembly()); });

			// Adds SignalR hub documentation to Swagger by scanning this assembly and the assembly
			// of the service contract DTOs.
			services.AddSwaggerGen(options =>
			{
				options.AddSignalRSwaggerGen(signalROptions =>
				{
					signalROptions.ScanAssemblies(Assembly.GetExecutingAssembly(), typeof(ElementGroupDto).Assembly);
				});
			});

			services.AddSingleton<RemoteSyncService>();
		}

		/// <summary>
		/// Only resolves IJudgingState so its singleton is built during startup.
		/// </summary>
		private static void ForceDependencyCreationForTests(IApplicationBuilder app)
		{
			app.ApplicationServices.GetService(typeof(IJudgingState));
		}

		/// <summary>
		/// Creates the configuration manager by hand rather than through DI because its values are
		/// needed at once to set the fields Configure uses; it is then registered as a singleton.
		/// </summary>
		private void InitConfiguration(IServiceCollection services, ILoggingManager loggingManager)
		{
			// The exception handler is initialized with logging before the configuration manager,
			// which takes both.
			var exceptionHandler = new ExceptionHandler();
			exceptionHandler.Initialize(loggingManager);

			var configurationManager = new DradeZa.Calvilia.Base.Configuration.Manager.ConfigurationManager();
			configurationManager.Initialize(exceptionHandler, loggingManager);

			services.AddSingleton(configurationManager);

			// Defines the "ENVIRONMENT" schema, version "1.1"; each call gives a setting name, its
			// default value and a description.
			var schemaHandler = configurationManager.GetOrCreateSchemaHandler("ENVIRONMENT", "1.1");

			schemaHandler.CreateOrUpdateSettingItemDefinition("workingPath", "public/video", "video working folder");
			schemaHandler.CreateOrUpdateSettingItemDefinition("filePath", "public", "scoring webapp folder");
			schemaHandler.CreateOrUpdateSettingItemDefinition("binPath", @".\", "ffmpeg binary folder");
			schemaHandler.CreateOrUpdateSettingItemDefinition("exportPath", "export", "MP4 export root folder");
			schemaHandler.CreateOrUpdateSettingItemDefinition("autoExport", "false", "MP4 Export at FirstScore Trigger");
			schemaHandler.CreateOrUpdateSettingItemDefinition("exportVCodec", "copy", "MP4 Export video codec");
			schemaHandler.CreateOrUpdateSettingItemDefinition("exportVRate", "", "MP4 Export video rate");
			schemaHandler.CreateOrUpdateSettingItemDefinition("exportACodec", "aac", "MP4 Export audio codec");
			schemaHandler.CreateOrUpdateSettingItemDefinition("streamUrl", "rtsp://localhost:8554/mystream", "RTSP stream URL");
			schemaHandler.CreateOrUpdateSettingItemDefinition("streamUrlWebRtc", "http://localhost:8083/stream/demo1/channel/0/webrtc", "webrtc stream URL");
			schemaHandler.CreateOrUpdateSettingItemDefinition("recordingStatePersistPath", "data/recordingState.json", "path for persistent storage of recording state");
			schemaHandler.CreateOrUpdateSettingItemDefinition("judgingStatePersistPath", "data/judgingState.json", "path for storage of recording state");
			schemaHandler.CreateOrUpdateSettingItemDefinition("recordingStateInitPath", "data/recordingState.standalone.json", "path for initial recording state - without OVR");
			schemaHandler.CreateOrUpdateSettingItemDefinition("judgingStateInitPath", "data/judgingState.standalone.json", "path for initial judging state - without OVR");
			schemaHandler.CreateOrUpdateSettingItemDefinition("fskConfigFolder", "data", "path for element group data");
			schemaHandler.CreateOrUpdateSettingItemDefinition("forceTCP", "false", "forcing FFMPEG to use TCP connection");
			schemaHandler.CreateOrUpdateSettingItemDefinition("forceMulticast", "false", "forcing FFMPEG to use Multicast");
			schemaHandler.CreateOrUpdateSettingItemDefinition("forceMinMaxPort", "true", "forcing FFMPEG to use -min_port 15947 -max_port 15950");
			schemaHandler.CreateOrUpdateSettingItemDefinition("standaloneMode", "false", "for tests and trainings without OVR");
			schemaHandler.CreateOrUpdateSettingItemDefinition("FsmAdress", "localhost", "FSM IP A");
			schemaHandler.CreateOrUpdateSettingItemDefinition("FsmPort", "6099", "FSM Port A");
			schemaHandler.CreateOrUpdateSettingItemDefinition("FsmAdressB", string.Empty, "FSM IP B");
			schemaHandler.CreateOrUpdateSettingItemDefinition("FsmPortB", "6099", "FSM Port B");
			schemaHandler.CreateOrUpdateSettingItemDefinition("ScoringUrlOther", string.Empty, "Url of redundant server");
			schemaHandler.CreateOrUpdateSettingItemDefinition("hlsTime", "1", "TS size in seconds");
			schemaHandler.CreateOrUpdateSettingItemDefinition("addRecordingOffset", "0", "additional Recording Offset in Milliseconds");
			schemaHandler.CreateOrUpdateSettingItemDefinition("serverName", "Main", "Main or Backup");
			schemaHandler.CreateOrUpdateSettingItemDefinition("keepAliveFsm", "30", "Keep Alive Fsm Timeout in Seconds");
			schemaHandler.CreateOrUpdateSettingItemDefinition("autoTag", "false", "automatically element cut marks from technical panel");

			// An empty or missing "SportProfile" falls back to "PRODUCTION".
			var sportProfile = Configuration.GetSection("SportProfile").Get<string>();
			
			if (string.IsNullOrWhiteSpace(sportProfile))
			{
				sportProfile = "PRODUCTION";
			}

			loggingManager.DefaultLoggingApplicationHandler.Info($"Using Sport profile {sportProfile}");
			
			Console.WriteLine($"{Assembly.GetExecutingAssembly().GetName().Name} V{Assembly.GetExecutingAssembly().GetName().Version.ToString()}");
			Console.WriteLine($"Using Sport profile {sportProfile}");

			// The profile handler is registered so other services read the same profile values.
			var profileHandler = schemaHandler.GetOrCreateSettingsProfileHandler(sportProfile);

			services.AddSingleton<IConfigurationSettingsProfileHandler>(profileHandler);

			_fileDirectory = profileHandler.GetValue("filePath");
			_videoDirectory = profileHandler.GetValue("workingPath");
			// bool.Parse throws at startup unless the value reads "true" or "false" (case and
			// surrounding spaces ignored).
			_standaloneMode = bool.Parse(profileHandler.GetValue("standaloneMode"));

			_cacheControlVideo = Configuration.GetSection("CacheControlVideo").Get<string>();
			_cacheControlConfig = Configuration.GetSection("CacheControlConfig").Get<string>();
		}

		/// <summary>
		/// Returns the manager so InitConfiguration can use it; every handler registered here is
		/// the same instance the manager holds.
		/// </summary>
		private static ILoggingManager InitLogging(IServiceCollection services)
		{
			var loggingManager = new LoggingManager();

			loggingManager.OtherLoggingApplicationHandlers.Value.Add(new LoggingApplicationHandler("FFMPEG"));

			// Makes NLog's global configuration the default handler's, and ReconfigExistingLoggers
			// applies it to loggers already created.
			NLog.LogManager.Configuration = loggingManager.DefaultLoggingApplicationHandler.NLogger.Value.Factory.Configuration;
			NLog.LogManager.ReconfigExistingLoggers();

			// ExceptionObject is not always an Exception; in that case the cast yields null and
			// null is passed to Error.
			AppDomain.CurrentDomain.UnhandledException += (_, args) =>
				loggingManager.DefaultLoggingApplicationHandler.Error(args.ExceptionObject as Exception);

			services.AddSingleton<ILoggingApplicationHandler>(loggingManager.DefaultLoggingApplicationHandler);
			services.AddSingleton<ILoggingJournalHandler>(loggingManager.DefaultLoggingJournalHandler);
			services.AddSingleton<ILoggingSpyHandler>(loggingManager.DefaultLoggingSpyHandler);
			services.AddSingleton<ILoggingTraceHandler>(loggingManager.DefaultLoggingTraceHandler);

			services.AddSingleton<IAdditionalLogging>(new AdditionalLogging(loggingManager.OtherLoggingApplicationHandlers.Value["FFMPEG"]));
			services.AddSingleton<ILoggingWrapper, LoggingWrapper>();

			services.AddSingleton<ILoggingManager>(loggingManager);

			return loggingManager;
		}

		/// <summary>
		/// The three services are resolved in every mode, but data is loaded only in standalone
		/// mode.
		/// </summary>
		private static void InitStandaloneMode(IApplicationBuilder app)
		{
			var recordingState = app.ApplicationServices.GetService<IRecordingState>();
			var judgingState = app.ApplicationServices.GetService<IJudgingState>();
			var fskConfig = app.ApplicationServices.GetService<IFskConfiguration>();

			if (_standaloneMode)
			{
				// The recording state loads its template and resets its competitor first, because
				// the judging state then takes its current event from the recording state.
				recordingState.LoadSegmentTemplate(CategoryGroup.IceDance, SegmentType.FreeDance, CategoryLevel.None);
				recordingState.ResetStandaloneCompetitor();
				judgingState.SetCurrentEvent(recordingState.Item.CurrentEvent, true, false);
				judgingState.ResetStandaloneCompetitor();
				fskConfig.LoadElementTypesFromDisk(CategoryGroup.IceDance);
			}
		}
	}
}
