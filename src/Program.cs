/*
 * Reads JSON commands line by line from standard input and drives one Capture, which opens Windows
 * audio endpoints and writes status and audio_frame objects as JSON lines to standard output.
 * Audio callbacks push frames into a bounded channel that a background task drains, and one lock
 * serializes every console write. A generation counter, bumped on each Stop, lets the writer and
 * the device-stop handlers ignore anything from inputs that have since been replaced.
 */
using System.Text.Json;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        using var capture = new Capture();
        var started = false;
        var paused = false;
        var mode = "call-only";

        try
        {
            // The loop ends and returns 0, without a stopped status, when input closes or a line
            // is longer than 1,024 characters.
            while (Console.ReadLine() is { Length: <= 1_024 } line)
            {
                var command = JsonSerializer.Deserialize<Command>(line, options);
                if (command?.Type == "stop")
                {
                    capture.Stop();
                    capture.Status("stopped", "Windows audio capture stopped.");
                    return 0;
                }
                // Capture begins only on the first start that confirms consent and names a known
                // mode. Later starts are ignored.
                if (command?.Type == "start" && command.ConsentConfirmed && !started && IsMode(command.Mode))
                {
                    mode = command.Mode;
                    capture.Start(mode);
                    started = true;
                }
                else if (command?.Type == "pause" && started && !paused)
                {
                    capture.Stop();
                    paused = true;
                    capture.Status("paused", "Windows audio capture paused.");
                }
                else if (command?.Type == "resume" && started && paused)
                {
                    capture.Start(mode);
                    paused = false;
                }
                else if (command?.Type == "mode" && started && IsMode(command.Mode) && command.Mode != mode)
                {
                    mode = command.Mode;
                    // While paused, the new mode is only remembered and resume opens it. Start
                    // stops the current inputs itself.
                    if (!paused) capture.Start(mode);
                }
            }

            return 0;
        }
        catch (Exception)
        {
            // Any exception ends the process with exit code 1 after an error status. Examples are
            // a malformed command line or an unsupported device format thrown by PcmFramer.
            capture.Stop();
            capture.Status("error", "Could not capture Windows audio. Check your default input and output devices and Windows microphone access, then try again.");
            return 1;
        }
    }

    /// <summary>
    /// "call-only" opens playback only, "mic-only" opens the microphone only, and "both" opens
    /// both.
    /// </summary>
    internal static bool IsMode(string? mode) => mode is "call-only" or "both" or "mic-only";
}

internal sealed record Command(string? Type, bool ConsentConfirmed, string Mode);
internal sealed record AudioPacket(int Generation, string Source, long Sequence, byte[] Pcm);

internal sealed class Capture : IDisposable
{
    private int generation;
    private bool forwarding;
    private long systemSequence;
    private long microphoneSequence;
    /// <summary>
    /// Holds at most 24 frames, about 2.4 seconds at 100 ms each. When it is full the oldest frame
    /// is discarded, so capture callbacks never block and the lost audio shows up as gaps in the
    /// sequence numbers.
    /// </summary>
    private readonly Channel<AudioPacket> frames = Channel.CreateBounded<AudioPacket>(new BoundedChannelOptions(24)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropOldest
    });
    private readonly object outputLock = new();
    private readonly List<WasapiCapture> inputs = new();

    public Capture()
    {
        _ = Task.Run(WriteFrames);
    }

    public void Start(string mode)
    {
        Stop();
        // Read after Stop has incremented the counter, so the new inputs carry the fresh
        // generation.
        var currentGeneration = Volatile.Read(ref generation);
        using var enumerator = new MMDeviceEnumerator();
        if (mode != "mic-only")
        {
            using var renderDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            StartInput(new WasapiLoopbackCapture(renderDevice), "system", currentGeneration);
        }
        if (mode != "call-only")
        {
            using var captureDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            StartInput(new WasapiCapture(captureDevice), "microphone", currentGeneration);
        }
        lock (outputLock)
        {
            Write(new { type = "status", state = "capturing", message = "Capturing audio from your selected Windows devices." });
            // Set inside the lock after the capturing status, so no frame of the new generation
            // can be written before that status.
            Volatile.Write(ref forwarding, true);
        }
    }

    private void StartInput(WasapiCapture input, string source, int currentGeneration)
    {
        inputs.Add(input);
        // Each input gets its own framer. The per-source sequence counters are never reset, so
        // numbering keeps rising across pause, resume and mode changes.
        var framer = new PcmFramer(input.WaveFormat, pcm => {
            var sequence = source == "system" ? Interlocked.Increment(ref systemSequence) : Interlocked.Increment(ref microphoneSequence);
            frames.Writer.TryWrite(new AudioPacket(currentGeneration, source, sequence, pcm));
        });
        input.DataAvailable += (_, args) => { if (Volatile.Read(ref forwarding)) framer.AddSamples(args.Buffer.AsSpan(0, args.BytesRecorded)); };
        input.RecordingStopped += (_, _) => {
            lock (outputLock)
            {
                // Inputs disposed by Stop belong to an older generation, so their stop events
                // return here. Only an unexpected stop of a current device reports an error and
                // exits.
                if (currentGeneration != Volatile.Read(ref generation)) return;
                Write(new { type = "status", state = "error", message = "A Windows audio device stopped. Check your default devices and start capture again." });
                Environment.Exit(1);
            }
        };
        input.StartRecording();
    }

    public void Stop()
    {
        lock (outputLock)
        {
            Volatile.Write(ref forwarding, false);
            // Incrementing under the lock makes WriteFrames drop any still-queued packets from the
            // inputs about to be disposed.
            Interlocked.Increment(ref generation);
        }
        foreach (var input in inputs) input.Dispose();
        inputs.Clear();
    }

    public void Status(string state, string message)
    {
        lock (outputLock) Write(new { type = "status", state, message });
    }

    private async Task WriteFrames()
    {
        await foreach (var packet in frames.Reader.ReadAllAsync())
        {
            lock (outputLock)
            {
                // Packets are discarded while paused or when they come from an older generation.
                if (!forwarding || packet.Generation != generation) continue;
                Write(new
                {
                    type = "audio_frame",
                    source = packet.Source,
                    sequence = packet.Sequence,
                    sampleRate = PcmFramer.SampleRate,
                    channels = 1,
                    encoding = "pcm_s16le",
                    data = Convert.ToBase64String(packet.Pcm)
                });
            }
        }
    }

    private static void Write(object value) => Console.WriteLine(JsonSerializer.Serialize(value));

    public void Dispose()
    {
        Stop();
        // Completing the writer lets the ReadAllAsync loop in WriteFrames finish.
        frames.Writer.TryComplete();
    }
}
