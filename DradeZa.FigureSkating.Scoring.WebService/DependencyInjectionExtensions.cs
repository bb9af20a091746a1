/*
 * Adds middleware that copies selected incoming requests to a backup scoring server named in
 * configuration, then lets each request continue through the pipeline as usual. The configuration
 * handler, HTTP client factory, recording state and backup URL are all taken once, when the
 * middleware is registered. If the URL is blank, no middleware is added at all. Each copy is sent
 * without waiting and carries a marker header, so the server that receives it does not forward it
 * again.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;

namespace DradeZa.FigureSkating.Scoring.WebService;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Any request with this header is never forwarded, whatever the header's value, which keeps
    /// copies from bouncing between servers.
    /// </summary>
    private const string RedundanceHeader = "X-FSK-REDUNDANT";
    private const string RedundanceValue = "1";

    public static void UseForwardToRedundantScoringUrl(this IApplicationBuilder app, string settingsName, string clientName)
    {
        var configHandler = (IConfigurationSettingsProfileHandler) app.ApplicationServices.GetRequiredService(typeof(IConfigurationSettingsProfileHandler));
        var backupUrl = configHandler.GetValue(settingsName);
        var httpClientFactory = (IHttpClientFactory) app.ApplicationServices
            .GetRequiredService(typeof(IHttpClientFactory));

        // Resolved only once, but ScoringHotBackup is read on every request, so forwarding can be
        // switched on or off while the service runs.
        var recordingState = app.ApplicationServices.GetRequiredService<IRecordingState>();

        if (!string.IsNullOrWhiteSpace(backupUrl))
        {
            app.Use(async (context, next) =>
            {
                if (!context.Request.Headers.TryGetValue(RedundanceHeader, out _))
                {
                    if (recordingState.ScoringHotBackup)
                    {
                        if (IsRequestForRedundancyServer(context))
                        {
                            if (!backupUrl.Contains(context.Request.Host.Value))
                            {
                                var httpClient = httpClientFactory.CreateClient(clientName);
                                httpClient.BaseAddress = new Uri(backupUrl);

                                string requestBody;

                                if (context.Request.Body.CanRead)
                                {
                                    // Buffering lets the body be read here and read again later in
                                    // the pipeline. The reader's leaveOpen argument keeps the body
                                    // open when the reader is disposed, and Position goes back to
                                    // 0 before next runs.
                                    context.Request.EnableBuffering();
                                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, -1, true);
                                    requestBody = await reader.ReadToEndAsync();

                                    if (context.Request.Body.CanSeek)
                                    {
                                        context.Request.Body.Position = 0;
                                    }
                                }
                                else
                                {
                                    requestBody = string.Empty;
                                }

                                // Only the path is copied, resolved against BaseAddress. The query
                                // string and the original headers are not carried over.
                                var requestMessage = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Path);

                                // An empty body is sent with no content; a body keeps its content type.
                                if (!string.IsNullOrEmpty(requestBody))
                                {
                                    requestMessage.Content = new StringContent(requestBody, MediaTypeHeaderValue.Parse(context.Request.ContentType ?? "text/plain"));
                                }

                                requestMessage.Headers.Add(RedundanceHeader, RedundanceValue);

                                // Not awaited, so the backup's response and any failure are
                                // ignored, and the original request goes on at once.
                                _ = Task.Run(() => httpClient.SendAsync(requestMessage));
                            }
                        }
                    }
                }

                await next.Invoke(context);
            });
        }
    }

    /// <summary>
    /// A POST whose path contains "/recording" but not "/elements" matches. For example, POST
    /// /api/recording/start matches and POST /api/recording/elements/3 does not. A POST with no
    /// path value also matches, and any other method never does.
    /// </summary>
    private static bool IsRequestForRedundancyServer(HttpContext context)
    {
        var result = context.Request.Method == HttpMethod.Post.ToString();

        if (context.Request.Path.HasValue && result)
        {
            result = context.Request.Path.Value.Contains("/recording") &&
                     !context.Request.Path.Value.Contains("/elements");
        }

        return result;
    }
}
