/*
 * Stand-in for the Windows audio endpoints of NAudio.Wasapi, compiled in place of that package
 * when not building on Windows. It is not a device: the default playback endpoint plays the WAV
 * file named by STUB_RENDER_WAV and the default microphone the one named by STUB_CAPTURE_WAV, in
 * blocks of about 10 ms paced at real time. Only the members that Program.cs calls are here.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Console, Multimedia }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var path = Environment.GetEnvironmentVariable(dataFlow == DataFlow.Render ? "STUB_RENDER_WAV" : "STUB_CAPTURE_WAV");
            // Without the variable there is no such device, and Windows answers "element not found".
            if (string.IsNullOrEmpty(path)) throw new COMException($"No default {dataFlow} endpoint.", unchecked((int)0x80070490));
            return new MMDevice(path);
        }

        public void Dispose() { }
    }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string wavPath) => WavPath = wavPath;

        internal string WavPath { get; }

        public void Dispose() { }
    }

    public class WasapiCapture : IDisposable
    {
        private readonly WaveFileReader reader;
        private Thread? thread;
        private volatile bool stopping;

        // The file is opened here, so the device may be disposed once the capture exists.
        public WasapiCapture(MMDevice device) => reader = new WaveFileReader(device.WavPath);

        public WaveFormat WaveFormat => reader.WaveFormat;

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            thread = new Thread(Play) { IsBackground = true };
            thread.Start();
        }

        private void Play()
        {
            var buffer = new byte[Math.Max(1, WaveFormat.AverageBytesPerSecond / 100 / WaveFormat.BlockAlign) * WaveFormat.BlockAlign];
            var clock = Stopwatch.StartNew();
            long played = 0;
            int read;
            while (!stopping && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                played += read;
                // Waits until what has been handed on so far would have finished playing.
                var ahead = TimeSpan.FromSeconds((double)played / WaveFormat.AverageBytesPerSecond) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
            // Raised both at the end of the file, as when a device goes away, and after Dispose.
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            stopping = true;
            thread?.Join();
            reader.Dispose();
        }
    }
}

namespace NAudio.Wave
{
    public sealed class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture(NAudio.CoreAudioApi.MMDevice device) : base(device) { }
    }
}
