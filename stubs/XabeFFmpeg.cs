// Stand-in for Xabe.FFmpeg, which its licence keeps out: the two calls that the program makes, handed on to the
// FFMpegCore package, which runs the ffprobe executable found in the folder given.
using System;
using System.Threading.Tasks;
using FFMpegCore;

namespace Xabe.FFmpeg
{
    public interface IMediaInfo
    {
        TimeSpan Duration { get; }
    }

    public static class FFmpeg
    {
        public static void SetExecutablesPath(string directoryWithFFmpegAndFFprobe, string ffmpegExecutableName, string ffprobeExecutableName)
        {
            GlobalFFOptions.Configure(options => options.BinaryFolder = directoryWithFFmpegAndFFprobe);
        }

        public static async Task<IMediaInfo> GetMediaInfo(string fileName)
        {
            var analysis = await FFProbe.AnalyseAsync(fileName).ConfigureAwait(false);
            return new MediaInfo { Duration = analysis.Duration };
        }

        private class MediaInfo : IMediaInfo
        {
            public TimeSpan Duration { get; set; }
        }
    }
}
