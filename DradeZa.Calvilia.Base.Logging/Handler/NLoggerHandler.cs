/*
 * Manages one NLog logger and the targets it writes to, one target per output configuration
 * identifier. Each target is built by the first supplied factory that accepts its configuration,
 * or by the shared default, and is cached. The first read of NLogger creates the logger and a rule
 * holding the cached targets, and adds that rule to the process-wide NLog configuration. After
 * that, additions and removals edit the rule in place. RemoveConfiguration takes the rule out
 * again and flushes and disposes its targets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Config;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    internal class NLoggerHandler
    {
        /// <summary>
        /// Lazy runs CreateLogger on the first read of Value; before that, added targets only go
        /// into the cache and no rule exists.
        /// </summary>
        public Lazy<Logger> NLogger { get; }
        public IList<LoggingOutputConfiguration> LoggingOutputConfigurationsSource { get; } =
            new List<LoggingOutputConfiguration>();

        /// <summary>
        /// Static and set under the static target lock, so the two layout renderers are registered
        /// once per process, by whichever handler adds a configuration first.
        /// </summary>
        private static bool _layoutRenderersRegistered;

        private readonly IEnumerable<ITargetFactory> _targetsFactories;
        private readonly ConcurrentDictionary<Guid, global::NLog.Targets.Target> _targetsCache;
        private readonly string _logType;
        private readonly Func<string> _loggerNameCreator;
        /// <summary>
        /// Null until CreateLogger has run; while null, target changes touch only the cache and the
        /// configurations list.
        /// </summary>
        private LoggingRule _nLogRule;
        private static readonly object _loggerCreationLock = new object();
        /// <summary>
        /// Static, so target and rule changes are serialized across all handler instances, not only
        /// within one.
        /// </summary>
        private static readonly object _targetLock = new object();
        public static ITargetFactory DefaultNLogTargetFactory { get; } = new NLogTargetFactory();

        public NLoggerHandler(string logType,
                              Func<string> loggerNameCreator,
                              IEnumerable<ITargetFactory> targetsFactories,
                              IEnumerable<LoggingOutputConfiguration> defaultOutputConfigurations)
        {
            _logType = logType;
            _loggerNameCreator = loggerNameCreator;
            NLogger = new Lazy<Logger>(CreateLogger);
            _targetsCache = new ConcurrentDictionary<Guid, global::NLog.Targets.Target>();
            _targetsFactories = targetsFactories;
            // Runs after the cache and the factories are assigned, because AddOutputConfiguration
            // uses both.
            defaultOutputConfigurations.ForEach(AddOutputConfiguration);
        }

        public void AddOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            lock (_targetLock)
            {
                if (!_layoutRenderersRegistered)
                {
                    _layoutRenderersRegistered = true;

                    // Install custom layout renderer
                    LogManager.Setup().SetupExtensions(ext =>
                    {
                        ext.RegisterLayoutRenderer<ExecutingAssemblyNameLayoutRenderer>("executingassemblyname");
                    });

                    // Install custom layout renderer
                    LogManager.Setup().SetupExtensions(ext =>
                    {
                        ext.RegisterLayoutRenderer<CustomPropertiesLayoutRenderer>("customproperties");
                    });
                }

                // The first supplied factory that accepts the configuration wins. Without
                // factories, or when all of them decline, the shared default is tried; if it
                // declines too, the call throws before any target is built.
                var factory = _targetsFactories?.FirstOrDefault(f => f.CanHandle(configuration)) ??
                              (DefaultNLogTargetFactory.CanHandle(configuration) ? DefaultNLogTargetFactory : null);

                if (factory is null)
                    throw new InvalidOperationException($"Could not find NlogFactory that can handle the configuration {configuration.GetType().Name}");

                var target = factory.CreateTarget(configuration, _logType);

                // A second configuration with an identifier that is already cached gets its
                // freshly built target disposed, and the cache, rule and list keep the first one.
                if (_targetsCache.TryAdd(configuration.ConfigurationIdentifier, target))
                {
                    // Before the logger exists there is no rule yet; CreateLogger picks the cached
                    // target up later. Once it exists, the loggers are reconfigured so the new
                    // target is initialized and written to.
                    _nLogRule?.Targets.Add(target);
                    if (_nLogRule is not null)
                        LogManager.ReconfigExistingLoggers();
                    LoggingOutputConfigurationsSource.Add(configuration);
                }
                else
                {
                    target.Dispose();
                }
            }
        }

        public void ClearOutputConfigurations()
        {
            lock (_targetLock)
            {
                var targetList = _targetsCache.ToList();

                bool hasLoggingRule = _nLogRule != null;
                // The NullTarget goes in first, so the rule still holds a target once every cached
                // one has been taken out.
                if (hasLoggingRule)
                    _nLogRule.Targets.Add(new global::NLog.Targets.NullTarget());

                foreach (var targetPair in targetList)
                {
                    if (hasLoggingRule)
                        _nLogRule.Targets.Remove(targetPair.Value);

                    _targetsCache.TryRemove(targetPair.Key, out _);
                    targetPair.Value.Dispose();
                }

                LoggingOutputConfigurationsSource.Clear();
            }
        }

        public void RemoveOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            lock (_targetLock)
            {
                // An unknown identifier leaves the cache and the rule untouched; the configuration
                // is still removed from the list.
                if (_targetsCache.TryRemove(configuration.ConfigurationIdentifier, out var target))
                {
                    _nLogRule?.Targets.Remove(target);
                    target.Dispose();
                }

                LoggingOutputConfigurationsSource.Remove(configuration);
            }
        }

        /// <summary>
        /// Remove Logging Configuration and flush all Targets
        /// </summary>
        internal void RemoveConfiguration()
        {
            lock (_targetLock)
            {
                if (global::NLog.LogManager.Configuration != null && _nLogRule is not null)
                {
                    // Up to four attempts, with i from 0 to 3, retrying only on
                    // ArgumentOutOfRangeException; the fourth failure is thrown wrapped in
                    // NLogConfigurationException.
                    for (int i = 0;; i++)
                    {
                        Exception removalException = null;

                        try
                        {
                            global::NLog.LogManager.Configuration.LoggingRules.Remove(_nLogRule);
                        }
                        catch(ArgumentOutOfRangeException e)
                        {
                            removalException = e;
                        }

                        if (removalException is null)
                            break;

                        if (i >= 3)
                            throw new NLogConfigurationException("The configuration could not be removed", removalException);
                    }

                    // Existing loggers keep the removed rule's targets until they are reconfigured.
                    global::NLog.LogManager.ReconfigExistingLoggers();

                    // Flush errors are ignored; the continuation does nothing. No longer in the
                    // configuration, the targets are then closed here, which writes what they
                    // still hold, as LogManager.Shutdown does for the configured ones.
                    foreach (var target in _nLogRule.Targets)
                    {
                        target.Flush(exception => { });
                        target.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Runs once, as the Lazy factory of NLogger, and registers this handler's rule in the
        /// shared configuration.
        /// </summary>
        private Logger CreateLogger()
        {
            // Static lock because LogManager.Configuration is read, changed and written back
            // process-wide by every handler. The target lock keeps AddOutputConfiguration out
            // until the rule holds every cached target.
            lock (_targetLock)
            lock (_loggerCreationLock)
            {
                // With no cached target yet, the rule starts with a NullTarget. With three cached
                // targets, the first is passed to the rule and the loop adds the other two.
                var nLogTarget = _targetsCache.Values.FirstOrDefault() ?? new global::NLog.Targets.NullTarget();
                var logger = LogManager.GetLogger(_loggerNameCreator());
                // The rule is bound to the logger's own name at minimum level Trace, so every
                // level this logger writes reaches its targets.
                _nLogRule = new LoggingRule(logger.Name, global::NLog.LogLevel.Trace, nLogTarget);
                foreach (var target in _targetsCache.Values.Skip(1))
                {
                    _nLogRule.Targets.Add(target);
                }

                // The existing configuration is extended, not replaced, so other handlers' rules
                // are kept; assigning it back makes NLog apply the new rule.
                var configuration = LogManager.Configuration ?? new global::NLog.Config.LoggingConfiguration();
                configuration.LoggingRules.Add(_nLogRule);
                LogManager.Configuration = configuration;

                return logger;
            }
        }
    }
}
