/*
 * Checks the engine's video repair on MP4 clips that ffmpeg records during the test: bytes zeroed
 * mid-file are repaired with stats, stills and a playable clip, a file cut short is rebuilt only
 * when a reference recording is given, and a running repair ends with an error once cancelled.
 */
using System.Text.Json.Nodes;

namespace SaveMyVideo.Tests;

public class VideoTests
{
    /// <summary>A 4 s, 25 fps H.264 + AAC clip in MP4, as the tests' cameras record it.</summary>
    static string Record(Harness harness, string name, int seconds = 4) => harness.Ffmpeg(name,
        "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={seconds}", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
        "-c:v", "libx264", "-preset", "veryfast", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");

    static string Cut(Harness harness, string clip)
    {
        var bytes = File.ReadAllBytes(clip);
        // Always writes cut.mp4, so a second call in the same harness replaces the first cut.
        File.WriteAllBytes(harness.PathOf("cut.mp4"), bytes[..(bytes.Length * 8 / 10)]);
        return harness.PathOf("cut.mp4");
    }

    [Fact]
    public async Task OverwrittenBytesAreRepairedWithStatsStillsAndPreview()
    {
        using var harness = new Harness();
        var bytes = File.ReadAllBytes(Record(harness, "clip.mp4"));
        // Zeroes 2000 bytes starting halfway through the file, leaving both ends intact.
        Array.Clear(bytes, bytes.Length / 2, 2000);
        File.WriteAllBytes(harness.PathOf("damaged.mp4"), bytes);

        var result = (await harness.Engine.Call("video", new { path = harness.PathOf("damaged.mp4"), reference = (string?)null }))!;
        Assert.Equal("video", (string)result["kind"]!);
        Assert.Equal("damaged.mp4", (string)result["sourceName"]!);
        Assert.Equal("mp4", (string)result["extension"]!);
        Assert.Equal(1990000, (long)result["base"]!);
        var stats = result["stats"]!;
        Assert.Equal(320, (long)stats["width"]!);
        // A 4 second clip at 25 fps holds 100 frames; the repair may lose up to 10.
        Assert.InRange((long)stats["frames"]!, 90, 100);
        Assert.Equal("h264", (string)stats["videoCodec"]!);
        Assert.Equal("aac", (string)stats["audioCodecs"]![0]!);
        // Audio and video must start within 0.2 seconds of each other.
        Assert.InRange((double)stats["sync"]!["start"]!, -0.2, 0.2);
        Assert.Equal(4, result["frames"]!.AsArray().Count(still => File.Exists((string)still!)));
        // Probes the repaired clip with ffprobe to show it still holds an h264 stream.
        Assert.Contains("h264", Harness.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", (string)result["clip"]!));
    }

    [Fact]
    public async Task ClipCutBeforeItsIndexIsRebuiltWithAReference()
    {
        using var harness = new Harness();
        // Without +faststart ffmpeg writes the MP4 index after the media, so dropping the last 20%
        // leaves frames but no index.
        string cut = Cut(harness, Record(harness, "clip.mp4"));
        // Recorded with the same settings, only 2 seconds long.
        string reference = Record(harness, "reference.mp4", 2);

        var result = (await harness.Engine.Call("video", new { path = cut, reference }))!;
        Assert.Contains("reference", (string)result["method"]!);
        Assert.InRange((long)result["stats"]!["frames"]!, 70, 100);
        Assert.Equal("mp4", (string)result["extension"]!);
    }

    [Fact]
    public async Task ClipCutBeforeItsIndexFailsWithoutAReference()
    {
        using var harness = new Harness();
        string cut = Cut(harness, Record(harness, "clip.mp4"));

        var error = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("video", new { path = cut, reference = (string?)null }));
        Assert.Contains("reference recording", error.Message);
    }

    [Fact]
    public async Task CancelEndsTheRunningRepair()
    {
        using var harness = new Harness();
        // Ten seconds long so the repair runs long enough to report progress before it ends.
        string clip = Record(harness, "long.mp4", 10);
        // The first progress notice asks to cancel and discards the returned task; each later
        // progress notice repeats the request.
        harness.Engine.Notice += notice => { if (notice?["progress"] != null) _ = harness.Engine.Cancel(); };

        var error = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("video", new { path = clip, reference = (string?)null }));
        Assert.Contains("cancel", error.Message, StringComparison.OrdinalIgnoreCase);
    }
}
