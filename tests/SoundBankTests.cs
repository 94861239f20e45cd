/*
 * Checks how the sound loader behaves: it loads the clips found in the sound folders beside the
 * plug-in, and it reads WAV files directly. The first test runs the whole example in a prepared
 * folder and reads the log. It expects undecodable files to be reported and skipped, a
 * byte-identical copy to load under its own name, and non-WAV extensions never to be tried. The
 * later tests write small WAV files with the Wav helper, call SoundBank.LoadWavFile on them, and
 * compare the channels, samples and length it returns.
 */
using System;
using System.IO;
using ChaosCarnival;
using Xunit;

public class SoundBankTests
{
    [Fact]
    public void TheSoundsBesideThePlugInLoadAsClipsAndWhatCannotBeDecodedIsSkipped()
    {
        string folder = Example.Folder();
        string farts = Path.Combine(folder, "sounds", "farts");
        // A six-byte file with a ".ogg" extension is too short to be audio. It must produce a
        // decode error rather than a clip.
        File.WriteAllBytes(Path.Combine(farts, "squeak.ogg"), new byte[] { 0x4f, 0x67, 0x67, 0x53, 0, 2 });
        File.WriteAllBytes(Path.Combine(farts, "broken.wav"), new byte[64]);
        // honk.wav has the same bytes as fart.wav and still loads as its own clip, which makes the
        // farts count 2.
        File.Copy(Path.Combine(farts, "fart.wav"), Path.Combine(farts, "honk.wav"));
        File.WriteAllBytes(Path.Combine(farts, "honk.mp3"), new byte[16]);

        string output = Example.RunIn(folder, "");

        Assert.Contains("[SoundBank] Loaded 'fart' into farts (0.50s)", output);
        Assert.Contains("[SoundBank] Loaded 'carnival' into carnival (0.50s)", output);
        Assert.Contains("[SoundBank] Loaded 'roulette' into roulette (0.50s)", output);
        Assert.Contains("Could not decode audio file: " + Path.Combine(farts, "squeak.ogg"), output);
        Assert.Contains("Could not decode audio file: " + Path.Combine(farts, "broken.wav"), output);
        // The ".mp3" file is never named in the output, so the loader does not try that extension
        // at all.
        Assert.DoesNotContain("honk.mp3", output);
        Assert.Single(output.Split('\n'), l => l.Contains("Loaded 'honk'"));
        Assert.Contains("Ready! Loaded farts=2, carnival=1, roulette=1", output);
    }

    static byte[] Wav(int channels, int rate, int bits, int format, byte[] data)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is the file length minus 8: the 36 header bytes after that field, plus the
        // data.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + data.Length); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)format); w.Write((short)channels); w.Write(rate);
        // Byte rate and block align follow the WAV layout. For 16-bit stereo the block align is 2
        // × 16 / 8 = 4 bytes per frame.
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        w.Write("data"u8.ToArray()); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    public static TheoryData<int, int, int, byte[], float[]> Formats => new()
    {
        { 1, 8, 1, new byte[] { 0, 128, 255, 64 }, new[] { -1f, 0f, 127f / 128f, -0.5f } },
        { 2, 16, 1, new byte[] { 0, 0x80, 0xff, 0x7f, 0, 0x40, 0, 0 }, new[] { -1f, 32767f / 32768f, 0.5f, 0f } },
        { 1, 32, 3, BitConverter.GetBytes(0.25f), new[] { 0.25f } },
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public void PcmAndFloatWavsDecodeToTheirSamplesAndLength(int channels, int bits, int format, byte[] data, float[] samples)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        File.WriteAllBytes(path, Wav(channels, 4, bits, format, data));

        var clip = SoundBank.LoadWavFile(path);

        Assert.Equal(channels, clip.channels);
        Assert.Equal(samples, clip.data);
        // The sample rate is 4 Hz, so the 16-bit stereo case lasts 4 samples / 2 channels / 4 =
        // 0.5 s.
        Assert.Equal(samples.Length / channels / 4f, clip.length);
    }

    [Fact]
    public void AWavWithoutItsRiffOrWaveMarkOrDataChunkGivesNoClip()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        var good = Wav(1, 8000, 16, 1, new byte[8]);
        // Offset 8 is the first byte of the WAVE mark, and offset 36 is the first byte of the data
        // chunk id.
        var noWave = (byte[])good.Clone(); noWave[8] = (byte)'X';
        var noData = (byte[])good.Clone(); noData[36] = (byte)'x';
        foreach (var bytes in new[] { noWave, noData, new byte[40] })
        {
            File.WriteAllBytes(path, bytes);
            Assert.Null(SoundBank.LoadWavFile(path));
        }
    }
}
