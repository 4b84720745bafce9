/*
 * Exercises the engine's photo calls on images that ffmpeg generates during the test: a truncated
 * JPEG is diagnosed with a damaged band and repaired, a marked stroke is filled with the
 * surrounding colour, enhance upscales by the requested factor, and a text file named as a JPEG is
 * rejected with a readable error.
 */
namespace SaveMyVideo.Tests;

public class PhotoTests
{
    /// <summary>
    /// Shared by the repair tests: automatic mode with only denoise switched on.
    /// </summary>
    static readonly object Automatic = new { automatic = true, denoise = true, deblur = false, exposure = false, oldPhoto = false, face = false };

    [Fact]
    public async Task CutJpegShowsADamagedBandThatRepairFills()
    {
        using var harness = new Harness();
        var bytes = File.ReadAllBytes(harness.Ffmpeg("photo.jpg", "-f", "lavfi", "-i", "testsrc2=size=320x240", "-frames:v", "1", "-q:v", "3"));
        // Keeps the first 80% of the bytes by integer arithmetic, dropping the end of the JPEG
        // data.
        File.WriteAllBytes(harness.PathOf("cut.jpg"), bytes[..(bytes.Length * 8 / 10)]);

        var inspected = (await harness.Engine.Call("inspectPhoto", new { path = harness.PathOf("cut.jpg") }))!;
        Assert.Equal(320, (long)inspected["width"]!);
        Assert.Equal(240, (long)inspected["height"]!);
        Assert.True(File.Exists((string)inspected["before"]!));
        var band = inspected["diagnosis"]!["damagedBands"]![0]!;
        // top plus rows equal to the height means the damaged band reaches the bottom edge, where
        // the cut removed data.
        Assert.Equal(240, (long)band["top"]! + (long)band["rows"]!);

        var result = (await harness.Engine.Call("photo", new { path = harness.PathOf("cut.jpg"), mode = "repair", scale = 2, marks = Array.Empty<object>(), options = Automatic }))!;
        Assert.Equal(990000, (long)result["base"]!);
        // Repair keeps the 320 pixel width even though scale is 2; only enhance resizes, as a
        // later test shows.
        Assert.Equal(320, (long)result["stats"]!["outWidth"]!);
        var repaired = (await harness.Engine.Call("inspectPhoto", new { path = (string)result["after"]! }))!;
        // Inspecting the repaired output must find no damaged band left.
        Assert.Empty(repaired["diagnosis"]!["damagedBands"]!.AsArray());
    }

    [Fact]
    public async Task StrokeOverAPaintedSquareIsFilledFromItsSurroundings()
    {
        using var harness = new Harness();
        string photo = harness.Ffmpeg("square.png", "-f", "lavfi", "-i", "color=c=0x3366AA:size=200x200", "-vf", "drawbox=x=90:y=90:w=20:h=20:color=red:t=fill", "-frames:v", "1");
        // Points are fractions of the image: from 0.45 to 0.55 across at half height, which on the
        // 200 pixel square runs from x 90 to 110 along y 100, over the red box.
        var marks = new[] { new { points = new[] { new[] { .45, .5 }, new[] { .55, .5 } }, radius = .08 } };

        var result = (await harness.Engine.Call("photo", new { path = photo, mode = "repair", scale = 2, marks, options = Automatic }))!;
        var pixels = File.ReadAllBytes(harness.Ffmpeg("square.rgb", "-i", (string)result["after"]!, "-f", "rawvideo", "-pix_fmt", "rgb24"));
        // Pixel (0,0) of the plain blue fill serves as the expected colour.
        var surroundings = (pixels[0], pixels[1], pixels[2]);
        for (int y = 90; y < 110; y++)
            for (int x = 90; x < 110; x++)
            {
                // Raw rgb24 rows are 200 pixels of 3 bytes, so pixel (x, y) starts at (y*200+x)*3;
                // for (90, 90) that is 54270.
                int at = (y * 200 + x) * 3;
                Assert.Equal(surroundings, (pixels[at], pixels[at + 1], pixels[at + 2]));
            }
    }

    [Fact]
    public async Task EnhanceUpscalesByTheChosenScale()
    {
        using var harness = new Harness();
        string photo = harness.Ffmpeg("photo.png", "-f", "lavfi", "-i", "testsrc2=size=160x120", "-frames:v", "1");
        var options = new { automatic = false, denoise = true, deblur = true, exposure = true, oldPhoto = true, face = true };

        var result = (await harness.Engine.Call("photo", new { path = photo, mode = "enhance", scale = 2, marks = Array.Empty<object>(), options }))!;
        // Scale 2 doubles the 160 by 120 input to 320 by 240.
        Assert.Equal(320, (long)result["stats"]!["outWidth"]!);
        Assert.Equal(240, (long)result["stats"]!["outHeight"]!);
        Assert.Equal("png", (string)result["extension"]!);
        Assert.Equal(990000, (long)result["base"]!);
    }

    [Fact]
    public async Task FileThatIsNoImageFails()
    {
        using var harness = new Harness();
        // Plain text under a JPEG file name, so only the content can decide the outcome.
        File.WriteAllText(harness.PathOf("notes.jpg"), "not a picture");

        var error = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("inspectPhoto", new { path = harness.PathOf("notes.jpg") }));
        Assert.Contains("could not be read as an image", error.Message);
    }
}
