/*
 * Runs the built program as its caller does, with the stand-in endpoints playing WAV files that
 * each test writes, sends command lines on standard input and reads the JSON lines it writes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using NAudio.Wave;

public class ProgramTests
{
    private const string StartBoth = """{"type":"start","consentConfirmed":true,"mode":"both"}""";

    [Fact]
    public void StartInModeBothFramesEachSourceUntilStop()
    {
        using var session = new Session(20);
        session.Send(StartBoth);
        Assert.Equal("capturing", session.Next().GetProperty("state").GetString());

        // Each source's count must go 1, 2, … with no gap, because the next expected sequence is
        // the previous one plus one; a source outside these two keys would throw.
        var sequences = new Dictionary<string, long> { ["system"] = 0, ["microphone"] = 0 };
        while (sequences.Values.Any(sequence => sequence < 2))
        {
            var frame = session.Next();
            var source = frame.GetProperty("source").GetString()!;
            Assert.Equal(("audio_frame", ++sequences[source], 16_000, 1, "pcm_s16le"), (frame.GetProperty("type").GetString(), frame.GetProperty("sequence").GetInt64(),
                frame.GetProperty("sampleRate").GetInt32(), frame.GetProperty("channels").GetInt32(), frame.GetProperty("encoding").GetString()));
            // The system file's 8,000 and 4,000 average to 6,000; the microphone's 0.25 is 8,192.
            var sample = BitConverter.GetBytes((short)(source == "system" ? 6_000 : 8_192));
            // 1,600 two-byte samples make 3,200 bytes, which is 0.1 s at 16 kHz mono.
            Assert.Equal(Enumerable.Repeat(sample, 1_600).SelectMany(bytes => bytes), Convert.FromBase64String(frame.GetProperty("data").GetString()!));
        }

        session.Send("""{"type":"stop"}""");
        // Frames still in flight when stop arrives are skipped before the stopped status.
        session.NextStatus("stopped");
        Assert.Equal(0, session.Exit());
    }

    [Fact]
    public void PauseHoldsFramesAndResumeOpensTheModeChosenMeanwhile()
    {
        using var session = new Session(20);
        session.Send(StartBoth);
        var lastSystem = 0L;
        var sources = new HashSet<string>();
        // The `is var` pattern always matches, so the loop ends only once both sources have sent a
        // frame; other lines, such as statuses, are passed over.
        while (sources.Count < 2 && session.Next() is var line)
        {
            if (line.GetProperty("type").GetString() != "audio_frame") continue;
            var source = line.GetProperty("source").GetString()!;
            sources.Add(source);
            if (source == "system") lastSystem = line.GetProperty("sequence").GetInt64();
        }

        session.Send("""{"type":"pause"}""");
        session.NextStatus("paused");
        session.Send("""{"type":"mode","mode":"call-only"}""");
        // Changing mode while paused must write nothing, neither frames nor a status.
        Assert.Null(session.NextLine(TimeSpan.FromMilliseconds(500)));

        session.Send("""{"type":"resume"}""");
        Assert.Equal("capturing", session.Next().GetProperty("state").GetString());
        // After resume, call-only gives only system frames here.
        for (var i = 0; i < 3; i++)
        {
            var frame = session.Next();
            Assert.Equal("system", frame.GetProperty("source").GetString());
            // The sequence goes on from before the pause rather than starting again at 1.
            Assert.True(frame.GetProperty("sequence").GetInt64() > lastSystem);
            lastSystem = frame.GetProperty("sequence").GetInt64();
        }
    }

    [Fact]
    public void IgnoredCommandsAndClosedInputWriteNothing()
    {
        using var session = new Session(20);
        // Refused consent, an unknown mode and a pause before any start each have to be ignored
        // without output.
        session.Send("""{"type":"start","consentConfirmed":false,"mode":"both"}""");
        session.Send("""{"type":"start","consentConfirmed":true,"mode":"video"}""");
        session.Send("""{"type":"pause"}""");
        Assert.Equal(0, session.Exit());
        // The output has ended, so the completed queue returns null without waiting the full 10 s.
        Assert.Null(session.NextLine(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData("{not json", "Could not capture")]
    // The playback file lasts 0.35 s, so the device stops during capture.
    [InlineData("""{"type":"start","consentConfirmed":true,"mode":"call-only"}""", "A Windows audio device stopped")]
    public void ErrorsWriteErrorStatusAndExitWithCode1(string command, string message)
    {
        // A 0.35 s playback file is 16,800 sample frames at 48 kHz.
        using var session = new Session(0.35);
        session.Send(command);
        // Frames and the capturing status that come before the error are skipped.
        Assert.StartsWith(message, session.NextStatus("error").GetProperty("message").GetString());
        Assert.Equal(1, session.Exit());
    }

    private sealed class Session : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new();
        /// <summary>
        /// Each session has its own folder, so tests running in parallel do not share WAV files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>Plays a 48 kHz stereo 16-bit playback file of the given length and a 20 s
        /// 16 kHz float microphone file.</summary>
        public Session(double playbackSeconds)
        {
            // Runs AudioCapture.dll from the test output folder through the dotnet host.
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "AudioCapture.dll")]) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The sample-frame count is truncated, so 48,000 × 0.35 gives 16,800.
            start.Environment["STUB_RENDER_WAV"] = Wav("render.wav", new WaveFormat(48_000, 16, 2), (int)(48_000 * playbackSeconds), [.. BitConverter.GetBytes((short)8_000), .. BitConverter.GetBytes((short)4_000)]);
            start.Environment["STUB_CAPTURE_WAV"] = Wav("capture.wav", WaveFormat.CreateIeeeFloatWaveFormat(16_000, 1), 16_000 * 20, BitConverter.GetBytes(0.25f));
            process = Process.Start(start)!;
            Task.Run(() =>
            {
                while (process.StandardOutput.ReadLine() is { } line) lines.Add(line);
                // Without this, NextLine would wait out its full timeout after the program exits
                // instead of returning null.
                lines.CompleteAdding();
            });
        }

        private string Wav(string name, WaveFormat format, int sampleFrames, byte[] sampleFrame)
        {
            using var writer = new WaveFileWriter(Path.Combine(folder, name), format);
            for (var i = 0; i < sampleFrames; i++) writer.Write(sampleFrame);
            // The file name is read before the using statement disposes the writer, which
            // completes the WAV header when the method returns.
            return writer.Filename;
        }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>The next output line, or null when none comes in time or the output has ended.</summary>
        public string? NextLine(TimeSpan wait) => lines.TryTake(out var line, wait) ? line : null;

        /// <summary>
        /// A missing line, from timeout or ended output, becomes a TimeoutException so the test
        /// fails there.
        /// </summary>
        public JsonElement Next() => JsonDocument.Parse(NextLine(TimeSpan.FromSeconds(10)) ?? throw new TimeoutException("No output line.")).RootElement;

        /// <summary>Skips lines up to the status in the given state.</summary>
        public JsonElement NextStatus(string state)
        {
            JsonElement line;
            // A status that never comes ends in Next's TimeoutException rather than an endless
            // loop.
            do line = Next(); while (line.GetProperty("type").GetString() != "status" || line.GetProperty("state").GetString() != state);
            return line;
        }

        public int Exit()
        {
            // The IOException is ignored for when the program has already closed its end of the
            // pipe.
            try { process.StandardInput.Close(); } catch (IOException) { }
            Assert.True(process.WaitForExit(10_000), "The program did not exit.");
            return process.ExitCode;
        }

        public void Dispose()
        {
            process.Kill();
            // Waits for the process to end so it no longer holds the WAV files when the folder is
            // deleted.
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
