using Microsoft.Extensions.Hosting;
using DradeZa.Calvilia.Base.Configuration.Interface.Options;
using DradeZa.Calvilia.Base.Configuration.Models;
using DradeZa.Calvilia.Base.Utility;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Configuration.Extensions
{
    /// <summary>
    /// Represents the extensions for the <see cref="IHostApplicationBuilder"/> interface,
    /// which can be used for registering Configuration Support.
    /// </summary>
    public static class HostApplicationBuilderExtensions
    {
        #region [ Methods ]

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfiguration<T>(this IHostApplicationBuilder applicationBuilder)
            where T : class, new()
        {
            // Registers against the host's own configuration, so the profile sources are added
            // into the application's configuration.
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            applicationBuilder.Services.AddStdkConfiguration<T>(applicationBuilder.Configuration);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfiguration<T>(this IHostApplicationBuilder applicationBuilder, string applicationName)
            where T : class, new()
        {
            // Only the application name is checked; applicationBuilder is not checked here, so a
            // null builder fails when Services is accessed.
            Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));
            // The name is passed on to the service-collection overload, which uses it for
            // registration.
            applicationBuilder.Services.AddStdkConfiguration<T>(applicationBuilder.Configuration, applicationName);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <param name="configurationRootDirectory">The root directory of the configuration.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfiguration<T>(this IHostApplicationBuilder applicationBuilder, string applicationName, string configurationRootDirectory)
            where T : class, new()
        {
            // The application name is checked here as well, but neither applicationBuilder nor
            // configurationRootDirectory is validated before the call.
            Guard.ArgumentNotNullOrWhiteSpace(applicationName, nameof(applicationName));
            applicationBuilder.Services.AddStdkConfiguration<T>(applicationBuilder.Configuration, applicationName, configurationRootDirectory);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="configurationSettings">The settings of the configuration.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfiguration<T>(this IHostApplicationBuilder applicationBuilder, StdkConfigurationSettings configurationSettings)
            where T : class, new()
        {
            // The given settings are passed through unchecked; this method only checks the
            // builder.
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            applicationBuilder.Services.AddStdkConfiguration<T>(applicationBuilder.Configuration, configurationSettings);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="profiles">The names of the profiles that are allowed.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfigurationForCustomSource<T>(this IHostApplicationBuilder applicationBuilder, IEnumerable<string> profiles)
            where T : class, new()
        {
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            // The profile list is not checked here, only the builder, so null handling is left to
            // the service-collection overload.
            applicationBuilder.Services.AddStdkConfigurationForCustomSource<T>(applicationBuilder.Configuration, profiles);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <param name="profiles">The names of the profiles that are allowed.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfigurationForCustomSource<T>(this IHostApplicationBuilder applicationBuilder, string applicationName, IEnumerable<string> profiles)
           where T : class, new()
        {
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            // applicationName is not checked for blank values here, unlike the non-custom
            // overloads.
            applicationBuilder.Services.AddStdkConfigurationForCustomSource<T>(applicationBuilder.Configuration, applicationName, profiles);
            return applicationBuilder;
        }

        /// <summary>
        /// Adds the necessary configuration and configuration handler service to the application. Dynamic profiles are disabled.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <param name="configurationRootDirectory">The root directory of the configuration.</param>
        /// <param name="profiles">The names of the profiles that are allowed.</param>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder AddStdkConfigurationForCustomSource<T>(this IHostApplicationBuilder applicationBuilder, string applicationName, string configurationRootDirectory, IEnumerable<string> profiles)
            where T : class, new()
        {
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            // Neither the name, the root directory nor the profiles are validated at this level.
            applicationBuilder.Services.AddStdkConfigurationForCustomSource<T>(applicationBuilder.Configuration, applicationName, configurationRootDirectory, profiles);
            return applicationBuilder;
        }

        /// <summary>
        /// Converts the static configuration into a dynamic one, which adds the Custom commands to the configuration.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <remarks>
        /// The dynamic configuration makes it possible to change the configuration profiles during runtime.
        /// Make sure the configuration is registered first for the application, before calling this method.
        /// </remarks>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder ConvertToDynamicConfiguration<T>(this IHostApplicationBuilder applicationBuilder)
            where T : class, new()
        {
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            // Must run after one of the AddStdkConfiguration calls, because the conversion works
            // on registrations those calls created.
            applicationBuilder.Services.ConvertToDynamicConfiguration<T>();
            return applicationBuilder;
        }

        /// <summary>
        /// Converts the static configuration into a dynamic one, which adds the Custom commands to the configuration.
        /// </summary>
        /// <typeparam name="T">The configuration type.</typeparam>
        /// <typeparam name="TFactory">The stdk options factory type.</typeparam>
        /// <param name="applicationBuilder">The <see cref="IHostApplicationBuilder"/> instance.</param>
        /// <remarks>
        /// The dynamic configuration makes it possible to change the configuration profiles during runtime.
        /// Make sure the configuration is registered first for the application, before calling this method.
        /// </remarks>
        /// <returns>The <see cref="IHostApplicationBuilder"/> instance.</returns>
        public static IHostApplicationBuilder ConvertToDynamicConfiguration<T, TFactory>(this IHostApplicationBuilder applicationBuilder)
            where T : class, new()
            where TFactory : class, IStdkOptionsFactory<T>
        {
            Guard.ArgumentNotNull(applicationBuilder, nameof(applicationBuilder));
            // TFactory is the options factory type forwarded to the service-collection overload;
            // the same ordering rule applies: register the configuration first.
            applicationBuilder.Services.ConvertToDynamicConfiguration<T, TFactory>();
            return applicationBuilder;
        }

        #endregion
    }
}
