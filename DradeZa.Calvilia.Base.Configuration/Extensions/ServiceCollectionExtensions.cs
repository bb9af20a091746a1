using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using DradeZa.Calvilia.Base.Configuration.Handlers;
using DradeZa.Calvilia.Base.Configuration.Helpers;
using DradeZa.Calvilia.Base.Configuration.Interface.Handlers;
using DradeZa.Calvilia.Base.Configuration.Interface.Models;
using DradeZa.Calvilia.Base.Configuration.Interface.Options;
using DradeZa.Calvilia.Base.Configuration.DynamicOptions;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Configuration.Options;
using DradeZa.Calvilia.Base.Configuration.Services;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Extensions
{
	/// <summary>
	/// Each registration creates folders and files at call time rather than at resolve time.
	/// Calling these methods therefore has side effects on disk.
	/// </summary>
	public static class ServiceCollectionExtensions
	{
		/// <summary>
		/// Uses default settings, so the application name and root directory come from the settings
		/// class defaults.
		/// </summary>
		public static IServiceCollection AddCalviliaConfiguration<T>(
			this IServiceCollection services,
			IConfigurationManager configuration)
			where T : class, new()
		{
			var configurationSettings = new CalviliaConfigurationSettings();

			return AddCalviliaConfiguration<T>(services, configuration, configurationSettings);
		}

		public static IServiceCollection AddCalviliaConfiguration<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			string applicationName)
			where T : class, new()
		{
			Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));

			var configurationSettings = new CalviliaConfigurationSettings
			{
				ApplicationName = applicationName
			};

			return AddCalviliaConfiguration<T>(services, configuration, configurationSettings);
		}

		public static IServiceCollection AddCalviliaConfiguration<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			string applicationName,
			string configurationRootDirectory)
			where T : class, new()
		{
			Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));
			Guard.ArgumentNotNullOrWhiteSpace(configurationRootDirectory, nameof(configurationRootDirectory));

			var configurationSettings = new CalviliaConfigurationSettings
			{
				ApplicationName = applicationName,
				ConfigurationRootDirectory = configurationRootDirectory
			};

			return AddCalviliaConfiguration<T>(services, configuration, configurationSettings);
		}

		/// <summary>
		/// The order matters here. The settings must be registered first, the files discovered and
		/// bound next, and the current-profile file written before it is added as a source. The
		/// default profile is then seeded if it has no file.
		/// </summary>
		public static IServiceCollection AddCalviliaConfiguration<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			CalviliaConfigurationSettings configurationSettings)
			where T : class, new()
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));
			Guard.ArgumentNotNull(configuration, nameof(configuration));
			Guard.ArgumentNotNull(configurationSettings, nameof(configurationSettings));

			// Validation: Make sure the extension is not custom
			if (configurationSettings.DefaultExtension == ConfigurationExtension.Custom)
			{
				// Custom has no file reader in this path. Such sources must go through the
				// custom-source overload, which binds profiles without scanning a folder.
				throw new InvalidOperationException(
					$"The {nameof(ConfigurationExtension.Custom)} extension is not allowed, please use the {nameof(AddCalviliaConfigurationForCustomSource)} method instead.");
			}

			// Register the IConfigurationManager as a service
			services.AddSingleton(configuration);

			// Add the ICalviliaConfiguration with it's required services
			AddCalviliaConfigurationRequiredServices<T>(services);

			// Add settings
			string configurationType = typeof(T).Name;
			AddCalviliaConfigurationSettings(services, configuration, configurationType, configurationSettings);

			// Add the IConfigurationHandler
			services.AddSingleton<IConfigurationHandler>(provider => provider.GetService<IConfigurationHandler<T>>());

			// Get location of configuration source
			string sourcePath = Path.Combine(
				configurationSettings.ConfigurationDirectory,
				configurationType);

			// Start the serializer
			var serializer = new CalviliaConfigurationDefaultSerializer(configurationSettings);

			// Create the root directory if needed
			if (!Directory.Exists(sourcePath))
			{
				// The folder is created before it is scanned, so Directory.GetFiles never fails on
				// a first run.
				Directory.CreateDirectory(sourcePath);
			}

			// Create profile if needed
			if (!Directory.Exists(configurationSettings.CurrentProfilesDirectory))
			{
				// Created before the serializer reads or writes the current-profile file, because
				// writing into a missing folder would fail.
				Directory.CreateDirectory(configurationSettings.CurrentProfilesDirectory);
			}

			// Check if there are configurations present with the serializer
			var filesInSource = Directory.GetFiles(sourcePath, "*.*")
				.Where(
					x => Enum.GetNames(typeof(ConfigurationExtension))
						.Contains(Path.GetExtension(x).TrimStart('.'), StringComparer.OrdinalIgnoreCase));

			var profiles = new List<string>();

			foreach (var file in filesInSource)
			{
				// Extract the profile
				string currentProfile = FileHelpers.GetProfile(file);

				// Files whose name yields no profile are skipped silently. They are neither bound
				// nor counted toward choosing the default profile.
				if (!string.IsNullOrWhiteSpace(currentProfile))
				{
					// Validation: Make sure we didn't already retrieve this profile (CaseInsensitive)
					if (profiles.Exists(p=>p.Equals(currentProfile,StringComparison.OrdinalIgnoreCase)))
					{
						// This is thrown during registration, after earlier files have already
						// been added to the configuration manager and bound. The service
						// collection is left partly configured.
						throw new InvalidOperationException(
							"Cannot inject multiple files for the same profile, please note that the profiles are NOT case sensitive.");
					}

					// Profiles are compared case-insensitively here, so two files whose profile
					// names differ only in case are rejected rather than bound twice.
					profiles.Add(currentProfile);

					// Add the source in the configurator
					configuration.AddConfigurationFile<T>(file, currentProfile);

					// Bind the options
					services.Configure<T>(
						CalviliaConfigurationDefaultSerializer.SanitizeProfileValue(currentProfile),
						configuration.GetSection(configurationType + ":" + currentProfile));
				}
			}

			// Define what profile is going to be the one set
			string defaultProfile = configurationSettings.DefaultProfileName;
			if (profiles.Count != 0 && !profiles.Exists(p=>p.Equals(defaultProfile,StringComparison.OrdinalIgnoreCase)))
			{
				// When files exist but none matches the configured default profile, the first file
				// found becomes the default. Directory.GetFiles gives no guaranteed order, so
				// which file wins can vary between file systems.
				defaultProfile = profiles[0];
			}

			// Look for a Current Profile file
			ConfigurationProfile profile = serializer.GetCurrentProfile<T>();

			// Get the current profile path
			string currentPath = serializer.GetCurrentProfileFilePath<T>();

			if (profile == null)
			{
				// Set the default profile as the current one
				serializer.SetProfile<T>(defaultProfile);

				// Make sure the file doesn't intersect a write operation
				FileHelpers.WaitForReadiness(serializer.GetCurrentProfileFilePath<T>());
			}
			else
			{
				// An existing current-profile file overrides both the configured default and the
				// first-file fallback, so the profile chosen on a previous run stays active.
				defaultProfile = profile.CurrentProfile;
			}

			// Bind the meta file content
			configuration.AddCalviliaProfileFile<T>(currentPath, configurationSettings.ReloadCurrentProfileOnChange);

			if (!profiles.Exists(p => defaultProfile.Equals(p,StringComparison.OrdinalIgnoreCase)))
			{
				// Seed the configuration with a default instance
				var instance = new T();
				// Runs when the chosen profile has no file, including an empty folder or a
				// current-profile file naming a profile whose file was deleted. A new T() is
				// written to disk so the profile always has a backing source before it is bound.
				serializer.SaveObject(defaultProfile, instance);
				
				// Make sure the file doesn't intersect a write operation
				FileHelpers.WaitForReadiness(serializer.GetConfigurationFilePath<T>(defaultProfile));

				// Get the path
				string path = serializer.GetConfigurationFilePath<T>(defaultProfile);

				// Add the source in the configurator
				configuration.AddConfigurationFile<T>(path, defaultProfile);

				// Bind the options
				services.Configure<T>(
					CalviliaConfigurationDefaultSerializer.SanitizeProfileValue(defaultProfile),
					configuration.GetSection(configurationType + ":" + defaultProfile));
			}

			// Add the current profile info for read-only operations
			services.Configure<ConfigurationProfile>(
				configurationType,
				configuration.GetSection(
					configurationType + ":" + CalviliaConfigurationSettings.CurrentProfileKey));

			return services;
		}

		/// <summary>
		/// A null profile list is allowed. Only the default profile is then bound.
		/// </summary>
		public static IServiceCollection AddCalviliaConfigurationForCustomSource<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			IEnumerable<string> profiles)
			where T : class, new()
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));
			Guard.ArgumentNotNull(configuration, nameof(configuration));

			var configurationSettings =
				new CalviliaConfigurationSettings { DefaultExtension = ConfigurationExtension.Custom };

			return AddCalviliaConfigurationForCustomSource<T>(services, configuration, configurationSettings, profiles);
		}

		/// <summary>
		/// Forces the Custom extension, so folder scanning never applies to these overloads.
		/// </summary>
		public static IServiceCollection AddCalviliaConfigurationForCustomSource<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			string applicationName,
			IEnumerable<string> profiles)
			where T : class, new()
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));
			Guard.ArgumentNotNull(configuration, nameof(configuration));
			Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));

			var configurationSettings = new CalviliaConfigurationSettings
			{
				DefaultExtension = ConfigurationExtension.Custom, ApplicationName = applicationName
			};

			return AddCalviliaConfigurationForCustomSource<T>(services, configuration, configurationSettings, profiles);
		}

		public static IServiceCollection AddCalviliaConfigurationForCustomSource<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			string applicationName,
			string configurationRootDirectory,
			IEnumerable<string> profiles)
			where T : class, new()
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));
			Guard.ArgumentNotNull(configuration, nameof(configuration));
			Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));
			Guard.ArgumentNotNullOrWhiteSpace(configurationRootDirectory, nameof(configurationRootDirectory));

			var configurationSettings = new CalviliaConfigurationSettings
			{
				DefaultExtension = ConfigurationExtension.Custom,
				ApplicationName = applicationName,
				ConfigurationRootDirectory = configurationRootDirectory
			};

			return AddCalviliaConfigurationForCustomSource<T>(services, configuration, configurationSettings, profiles);
		}

		private static IServiceCollection AddCalviliaConfigurationForCustomSource<T>(
			this IServiceCollection services,
			IConfigurationManager configuration,
			CalviliaConfigurationSettings configurationSettings,
			IEnumerable<string> profiles)
			where T : class, new()
		{
			// Setup the profile
			string defaultProfile = configurationSettings.DefaultProfileName;
			if (profiles != null && profiles.Any())
			{
				// The first supplied profile overrides the configured default. With null or an
				// empty list, the configured default is kept.
				defaultProfile = profiles.First();
			}

			// Required for injecting the IOption class
			services.AddOptions();

			// Register the IConfigurationManager as a service
			services.AddSingleton(configuration);

			// Add the ICalviliaConfiguration with it's required services
			AddCalviliaConfigurationRequiredServices<T>(services);

			// Add settings
			string configurationType = typeof(T).Name;
			AddCalviliaConfigurationSettings(services, configuration, configurationType, configurationSettings);

			// Add the IConfigurationHandler
			services.AddSingleton<IConfigurationHandler>(provider => provider.GetService<IConfigurationHandler<T>>());

			// Start the serializer
			var serializer = new CalviliaConfigurationDefaultSerializer(configurationSettings);

			// Create profile if needed
			if (!Directory.Exists(configurationSettings.CurrentProfilesDirectory))
			{
				// Only the current-profile folder is created here. The custom source supplies the
				// settings themselves, so no per-type source folder is needed.
				Directory.CreateDirectory(configurationSettings.CurrentProfilesDirectory);
			}

			// Look for a Current Profile file
			ConfigurationProfile profile = serializer.GetCurrentProfile<T>();

			// Get the current profile path
			string currentPath = serializer.GetCurrentProfileFilePath<T>();

			if (profile == null)
			{
				// Set the default profile as the current one
				serializer.SetProfile<T>(defaultProfile);

				// Make sure the file doesn't intersect a write operation
				FileHelpers.WaitForReadiness(serializer.GetCurrentProfileFilePath<T>());
			}

			// Bind the meta file content
			configuration.AddCalviliaProfileFile<T>(currentPath, configurationSettings.ReloadCurrentProfileOnChange);

			// Add the current profile info for read-only operations
			services.Configure<ConfigurationProfile>(
				configurationType,
				configuration.GetSection(
					configurationType + ":" + CalviliaConfigurationSettings.CurrentProfileKey));

			// Add a services file for every profile
			foreach (string profileName in profiles ?? Array.Empty<string>())
			{
				// Each supplied profile is bound under its sanitized name, but the section still
				// uses the raw name. Lookups by sanitized name and the sources keyed by raw name
				// must agree.
				services.Configure<T>(
					CalviliaConfigurationDefaultSerializer.SanitizeProfileValue(profileName),
					configuration.GetSection(configurationType + ":" + profileName));
			}

			// Bind the default profile if needed
			if (!(profiles ?? Array.Empty<string>()).Any(
				p =>
					CalviliaConfigurationDefaultSerializer.SanitizeProfileValue(defaultProfile)
						.Equals(p, StringComparison.Ordinal)))
			{
				// This compares the sanitized default against the raw profile names with ordinal
				// case. A supplied name that differs only by sanitizing or by case causes a second
				// Configure call for the same named options.
				services.Configure<T>(
					CalviliaConfigurationDefaultSerializer.SanitizeProfileValue(defaultProfile),
					configuration.GetSection(configurationType + ":" + defaultProfile));
			}

			return services;
		}

		/// <summary>
		/// Stores the settings both in configuration and as named options keyed by the type name of
		/// T, so services can read them per configured type.
		/// </summary>
		internal static void AddCalviliaConfigurationSettings(
			this IServiceCollection services,
			IConfigurationManager configurationManager,
			string configurationType,
			CalviliaConfigurationSettings configurationSettings)
		{
			// The key embeds the full type name of the settings class under the section for T.
			// Each T therefore gets its own settings section, and its existence marks T as already
			// registered.
			string settingsKey = string.Format("{0}:{1}", configurationType, typeof(CalviliaConfigurationSettings));

			// Validation: Make sure the type is only configured once
			if (configurationManager.GetSection(settingsKey).Exists())
			{
				// Because the check reads the shared configuration manager, a second registration
				// of the same T throws even when it uses a different service collection on the
				// same manager.
				throw new InvalidOperationException("Cannot configure the same type multiple times");
			}

			// Store the settings in the configuration
			configurationManager[settingsKey + ":ApplicationName"] = configurationSettings.ApplicationName;
			// Only these four values are written to configuration. Any other settings property
			// reverts to its default when the named options are rebuilt from this section.
			configurationManager[settingsKey + ":ConfigurationRootDirectory"] = configurationSettings.ConfigurationRootDirectory;
			// Stored as the enum name so that options binding can parse it back into
			// ConfigurationExtension.
			configurationManager[settingsKey + ":DefaultExtension"] = configurationSettings.DefaultExtension.ToString();
			configurationManager[settingsKey + ":DefaultProfileName"] = configurationSettings.DefaultProfileName;

			// Bind the settings
			services.Configure<CalviliaConfigurationSettings>(
				configurationType,
				configurationManager.GetSection(settingsKey));
		}

		/// <summary>
		/// Registers Configuration CalviliaConfiguration with the Added services
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="services"></param>
		/// <returns></returns>
		public static IServiceCollection AddCalviliaConfigurationRequiredServices<T>(this IServiceCollection services)
			where T : class, new()
		{
			// Handler
			services.TryAddSingleton<IConfigurationHandler<T>, ConfigurationHandler<T>>();

			// Singleton
			services.TryAddSingleton<ICalviliaOptions<T>, CalviliaOptions<T>>();
			services.TryAddSingleton<ICalviliaOptionsMonitor<T>, CalviliaOptionsMonitor<T>>();

			// Scoped
			services.TryAddScoped<ICalviliaOptionsSnapshot<T>, CalviliaOptionsSnapshot<T>>();

			return services;
		}

		/// <summary>
		/// Configures the current iteration of the given options as dynamic
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="services"></param>
		/// <returns></returns>
		public static IServiceCollection ConvertToDynamicConfiguration<T>(
			this IServiceCollection services)
			where T : class, new()
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));

			// Get the static configuration Handler
			ServiceDescriptor serviceDescriptor =
				services.First(
					x => x.ServiceType ==
					     typeof(IConfigurationHandler<T>));

			// Remove the service
			services.Remove(serviceDescriptor);

			// Add the dynamic options factory
			services.TryAddSingleton<IDynamicConfigurationHandler<T>
			, DynamicConfigurationHandler<T>>();

			services.TryAddSingleton<IConfigurationHandler<T>>(
				provider =>
					provider.GetService<IDynamicConfigurationHandler<T>>()
			);

			// Add the dynamic options factory
			services.TryAddSingleton<
				IOptionsFactory<T>,
				CalviliaDynamicOptionsFactory<T>>();

			return services;
		}

		/// <summary>
		/// Configures the current iteration of the given options as dynamic
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="services"></param>
		/// <returns></returns>
		public static IServiceCollection ConvertToDynamicConfiguration<T
			, TFactory>(this IServiceCollection services)
			where T : class, new()
			where TFactory : class, ICalviliaOptionsFactory<T>
		{
			// Validation
			Guard.ArgumentNotNull(services, nameof(services));

			// Get the static configuration Handler
			ServiceDescriptor serviceDescriptor =
				services.First(
					x => x.ServiceType ==
					     typeof(IConfigurationHandler<T>));

			// Remove the service
			services.Remove(serviceDescriptor);

			// Add the dynamic options factory
			services.TryAddSingleton<IDynamicConfigurationHandler<T>
			, DynamicConfigurationHandler<T>>();

			// The handler is registered as a factory that resolves the dynamic handler.
			// IConfigurationHandler<T> and IDynamicConfigurationHandler<T> then share one
			// singleton instance.
			services.TryAddSingleton<IConfigurationHandler<T>>(
				provider =>
					provider.GetService<IDynamicConfigurationHandler<T>>()
			);

			// Add the dynamic options factory
			services.TryAddSingleton<
				IOptionsFactory<T>,
				TFactory>();

			// TryAddSingleton does nothing if an IOptionsFactory<T> is already registered. Only
			// the first factory registered for T takes effect.
			return services;
		}
	}
}
