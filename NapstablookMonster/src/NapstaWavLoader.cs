using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace NapstablookMonster
{
    /// <summary>
    /// Reads the ghost's sounds from uncompressed 16-bit RIFF WAV files, mono or stereo. Bad input
    /// throws, and LoadAudioIfNeeded logs the message and leaves that sound silent.
    /// </summary>
    internal static class NapstaWavLoader
    {
        internal static AudioClip Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") throw new InvalidDataException("Not a RIFF WAV: " + path);
            int offset = 12, format = 0, channels = 0, rate = 0, bits = 0, dataOffset = -1, dataSize = 0;
            while (offset + 8 <= data.Length)
            {
                string id = Tag(data, offset);
                int size = BitConverter.ToInt32(data, offset + 4);
                // The long sum keeps a huge declared size from wrapping past the bounds check.
                if (size < 0 || offset + 8L + size > data.Length) throw new InvalidDataException("WAV chunk overruns the file: " + path);
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(data, offset + 8);
                    channels = BitConverter.ToUInt16(data, offset + 10);
                    rate = BitConverter.ToInt32(data, offset + 12);
                    bits = BitConverter.ToUInt16(data, offset + 22);
                }
                if (id == "data") { dataOffset = offset + 8; dataSize = size; }
                // Chunks are padded to an even length, so an odd size skips one pad byte.
                offset += 8 + size + (size & 1);
            }
            // Format 1 is plain PCM.
            if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || dataOffset < 0) throw new NotSupportedException("Only mono/stereo PCM16 WAV is supported: " + path);
            // Each sample is 2 bytes, so a 4410-byte mono data chunk holds 2205 frames. A trailing
            // partial frame is dropped.
            int frames = dataSize / 2 / channels;
            // AudioClip.Create rejects an empty clip.
            if (frames == 0) throw new InvalidDataException("WAV has no samples: " + path);
            float[] samples = new float[frames * channels];
            // Dividing by 32768 maps -32768..32767 onto -1..just under 1.
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, dataOffset + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Could not fill the clip: " + path);
            return clip;
        }

        static string Tag(byte[] data, int start) { return Encoding.ASCII.GetString(data, start, 4); }
    }
}
