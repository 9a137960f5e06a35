/*
 * Records a call to an 8000 Hz, 16-bit mono WAV file by mixing sent and received audio. Audio
 * decodes each payload into a queue for its direction. A 20 ms timer drains both queues into the
 * file, and Finish flushes what remains and closes the file. One lock guards the queues, writer
 * and timer, so decoding, timer ticks and Finish never interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvroDor.Models;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace EvroDor.Services
{
    internal sealed class CallRecordingService
    {
        private RecordingSettings Config;
        private readonly LogService _log;
        private readonly object _gate = new();
        private readonly Queue<short> _local = new(), _remote = new();
        private readonly AudioEncoder _localDecoder = new(includeOpus: false), _remoteDecoder = new(includeOpus: false);
        private WaveFileWriter _writer;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Caps each queue at 16000 samples, two seconds at 8000 Hz. Once a queue is full, the
        /// oldest sample is dropped for each new one.
        /// </summary>
        private const int MaxBufferedSamples = 8000 * 2;

        public CallRecordingService(RecordingSettings config, LogService log)
        {
            Config = config;
            _log = log;
        }

        public void Start(string to, string from)
        {
            if (!Config.Enabled) return;
            try
            {
                // Uses a recordings folder under local app data when the configured folder does
                // not exist.
                string folder = Directory.Exists(Config.RecordingFolder) ? Config.RecordingFolder
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "EvroDor", "recordings");
                Directory.CreateDirectory(folder);
                string digits(string number) => Regex.Replace(number, "[^0-9]", "");
                // Strips everything but digits from both numbers, so "+1 (555) 0100" becomes
                // "15550100". The GUID keeps names unique within the same minute.
                string name = $"{digits(to)}_{digits(from)}_{DateTime.Now:yyyy_MM_dd_HH_mm}_{Guid.NewGuid():N}.wav";
                lock (_gate)
                {
                    _writer = new WaveFileWriter(Path.Combine(folder, name), new WaveFormat(8000, 16, 1));
                    // The first tick comes after 60 ms, then one every 20 ms, each writing 160
                    // samples (20 ms at 8 samples per ms). A tick after Finish finds the writer
                    // null and writes nothing.
                    _timer = new System.Threading.Timer(_ =>
                    {
                        try { lock (_gate) if (_writer != null) Mix(20 * 8); }
                        catch (Exception ex) { _log.Error("Recording timer", ex); }
                    }, null, 60, 20);
                }
            }
            catch (Exception ex) { _log.Error("Start recording", ex); }
        }

        public static bool Supported(AudioFormat format) =>
            format.Codec is AudioCodecsEnum.PCMA or AudioCodecsEnum.PCMU
                or AudioCodecsEnum.ALAW or AudioCodecsEnum.G722;

        internal static short[] Decode(AudioEncoder decoder, AudioFormat format, byte[] payload)
        {
            // Unsupported codecs decode to no samples, so that direction adds silence.
            if (!Supported(format)) return [];
            var samples = decoder.DecodeAudio(payload, format);
            if (format.Codec == AudioCodecsEnum.G722)
            {
                // G722 decodes to twice as many samples. Averaging each adjacent pair halves the
                // count, e.g. 320 samples become 160, to match the 8000 Hz file.
                var mono = new short[samples.Length / 2];
                for (int i = 0; i < mono.Length; i++)
                    mono[i] = (short)((samples[2 * i] + samples[2 * i + 1]) / 2);
                return mono;
            }
            return samples;
        }

        public void Audio(bool sent, AudioFormat format, byte[] payload)
        {
            lock (_gate)
            {
                if (_writer == null) return;
                try
                {
                    var samples = Decode(sent ? _localDecoder : _remoteDecoder, format, payload);
                    var queue = sent ? _local : _remote;
                    foreach (var sample in samples)
                    {
                        if (queue.Count == MaxBufferedSamples) queue.Dequeue();
                        queue.Enqueue(sample);
                    }
                }
                catch (Exception ex) { _log.Warn("Recording decode", ex); }
            }
        }

        private void Mix(int count)
        {
            var mixed = new short[count];
            for (int i = 0; i < mixed.Length; i++)
            {
                // An empty queue yields 0, so a side with no audio is mixed as silence.
                _local.TryDequeue(out short local);
                _remote.TryDequeue(out short remote);
                // Scaling the sum by 0.7 and clamping keeps it in range. 10000 + 10000 gives
                // 14000, while 30000 + 30000 gives 42000 and clamps to 32767.
                mixed[i] = (short)Math.Clamp((local + remote) * 0.7d, short.MinValue, short.MaxValue);
            }
            _writer.WriteSamples(mixed, 0, mixed.Length);
        }

        public void Finish()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                if (_writer == null) return;
                try
                {
                    // Drains in chunks the size of the longer queue, capped at 8000 samples. The
                    // writer is disposed even if mixing throws.
                    while (_local.Count + _remote.Count > 0)
                        Mix(Math.Min(8000, Math.Max(_local.Count, _remote.Count)));
                }
                finally { _writer.Dispose(); _writer = null; }
            }
        }
    }
}
