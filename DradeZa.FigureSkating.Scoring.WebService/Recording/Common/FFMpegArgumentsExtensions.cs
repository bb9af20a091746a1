/*
 * Adds a static factory on FFMpegArguments through an extension block. It wraps FromUrlInput and
 * adds the transport and port options to the input's options, before any output is configured.
 */
using FFMpegCore;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording.Common;

/// <summary>
/// Stream input with the transport settings: forceTCP gives -rtsp_transport tcp, forceMulticast
/// -rtsp_transport udp_multicast, forceMinMaxPort -min_port 15947 -max_port 15950.
/// </summary>
public static class FFMpegArgumentsExtensions
{
    extension(FFMpegArguments)
    {
        public static FFMpegArguments FromMinMaxPortUrlInput(Uri uri, bool forcePorts, bool forceTcp, bool forceMulticast)
        {
            return FFMpegArguments.FromUrlInput(uri, options =>
            {
                // TCP takes precedence: with both flags set, only the TCP transport is added. With
                // neither flag, no transport option is passed and ffmpeg keeps its own choice.
                if (forceTcp)
                {
                    options.WithCustomArgument("-rtsp_transport tcp");
                }
                else if (forceMulticast)
                {
                    options.WithCustomArgument("-rtsp_transport udp_multicast");
                }

                // The port range is added independently of the transport choice above.
                if (forcePorts)
                {
                    options.WithCustomArgument("-min_port 15947 -max_port 15950");
                }
            });
        }
    }
}
