/*
 * Builds an isolated environment around the app's Engine for tests. The constructor links node
 * into runtime, copies desktop/settings.json with the data folder and realesrgan redirected,
 * applies overrides, and publishes the copy through an environment variable before creating the
 * Engine. Dispose stops the Engine, then deletes the temp folder. Tests run serially because that
 * variable is process-wide.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaveMyVideo.Tests;

/// <summary>
/// Starts the app's own Engine against desktop/service.mjs: runtime/node.exe in the test output folder is a
/// link to this machine's node, and SAVEMYVIDEO_SETTINGS points at settings with a fresh data folder.
/// </summary>
internal sealed class Harness : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("savemyvideo-test-").FullName;
    public readonly Engine Engine;
    /// <summary>The repository's stubs/ folder, from the test output folder.</summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    public Harness(object? extra = null)
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "runtime");
        string node = Path.Combine(runtime, "node.exe");
        if (!File.Exists(node))
        {
            Directory.CreateDirectory(runtime);
            // Only when node.exe is absent; the shell's node path is trimmed to drop its trailing
            // newline.
            File.CreateSymbolicLink(node, Run("sh", "-c", "command -v node").Trim());
        }
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "desktop", "settings.json")))!.AsObject();
        settings["dataFolder"] = Path.Combine(Folder, "data");
        settings["realesrgan"] = Path.Combine(Stubs, "realesrgan-ncnn-vulkan");
        // Each top-level property of extra replaces the same key, e.g. new { realesrgan = "x" }
        // overrides the stub path; DeepClone is needed because a JsonNode can have only one
        // parent.
        if (extra != null) foreach (var item in JsonSerializer.SerializeToNode(extra)!.AsObject()) settings[item.Key] = item.Value?.DeepClone();
        string file = Path.Combine(Folder, "settings.json");
        File.WriteAllText(file, settings.ToJsonString());
        Environment.SetEnvironmentVariable("SAVEMYVIDEO_SETTINGS", file);
        Engine = new Engine();
    }

    public string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>Makes test media with ffmpeg; returns the output path.</summary>
    public string Ffmpeg(string output, params string[] args)
    {
        // The output path goes last, after the caller's options; -y overwrites existing files.
        Run("ffmpeg", ["-v", "error", "-y", .. args, PathOf(output)]);
        return PathOf(output);
    }

    public static string Run(string command, params string[] args)
    {
        var info = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both streams are read before waiting; a nonzero exit throws with the stderr text.
        string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{command} failed: {error}");
        return output;
    }

    public void Dispose()
    {
        Engine.Dispose();
        // The Engine is disposed first because its data folder lies inside Folder.
        Directory.Delete(Folder, true);
    }
}
