using System.Diagnostics;
using MiroRix.Application.Media;
using MiroRix.Infrastructure.Media;

namespace MiroRix.Tests.Infrastructure;

public sealed class FfmpegMediaProcessorTests
{
    [Fact]
    public async Task Probes_and_resizes_a_photo_within_the_maximum_dimension()
    {
        var directory = Path.Combine(Path.GetTempPath(), "mirorix-media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var source = Path.Combine(directory, "photo.png");
            using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x200", "-frames:v", "1", source]))
                await ffmpeg.WaitForExitAsync();
            var processor = new FfmpegMediaProcessor();

            var probe = await processor.ProbeAsync(source, default);
            var result = await processor.ExportAsync(source, Path.Combine(directory, "export"),
                new MediaExportOptions(false, "JPEG", 80, 160, true, 0, null), default);

            Assert.True(processor.IsAvailable);
            Assert.Equal((320, 200, 0d), (probe.Width, probe.Height, probe.Duration));
            Assert.Equal(new FileInfo(source).Length, probe.Bytes);
            Assert.Equal((160, 100, 0d), (result.Width, result.Height, result.Duration));
            Assert.Equal(Path.Combine(directory, "export", "photo.jpg"), result.Path);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
