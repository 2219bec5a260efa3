/*
 * Tests phantom sounds with a config that has no start delay, a roll every second and the user's
 * own pool weighted far above the game's. It writes a one-second WAV into the user's
 * ambient_indoor folder and checks that it loads and plays with the decoded samples. It then steps
 * frames until the meter-driven director plays a synthesized FacilityMonster, and checks that its
 * clip holds real sound.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PhantomSoundTests
{
    const string Cfg = "[Meta]\nConfigRevision = 16\n[Sounds]\nStartDelaySeconds = 0\nChancePerSecondAtLowParanoia = 1\n" +
                       "[SoundPools]\nGameWeight = 0\nUserWeight = 1000000\n[Director]\nUseGlobalTimer = false\n";

    static AudioSource Playing(string clip) =>
        Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.isPlaying && s.clip.name.StartsWith(clip));

    [Fact]
    public void AloneThePlayerHearsHisOwnFilesAndSynthesizedMonsters()
    {
        string dir = TestHost.Start(Cfg);
        string folder = Path.Combine(dir, "ParanoiaMod", "sounds", "ambient_indoor");
        Directory.CreateDirectory(folder);
        // 8000 bytes of 8-bit mono at 8000 Hz is exactly one second, and 192 decodes to 0.5
        // because 8-bit samples are centred on 128, so every sample must read 0.5.
        File.WriteAllBytes(Path.Combine(folder, "drip.wav"), WavReaderTests.Wav(1, 1, 8000, 8, Enumerable.Repeat((byte)192, 8000).ToArray()));

        Engine.Run(0.1f);
        Assert.Contains("Custom sound loaded: ambient_indoor/drip.wav (1.0 s).", TestHost.Log);
        AudioSource drip = Playing("ParanoiaUser_drip.wav");
        float[] data = new float[8000];
        drip.clip.GetData(data, 0);
        Assert.All(data, v => Assert.Equal(0.5f, v));

        // Steps 30 fps frames for up to 60 seconds and stops as soon as an automatic phantom sound
        // is logged, instead of waiting a fixed time.
        for (int i = 0; i < 60 * 30 && !TestHost.Log.Contains("(auto: meter"); i++) Engine.Frame(1f / 30f);
        Assert.Matches(@"Phantom sound: FacilityMonster \(auto: meter \d+, Inside\)", TestHost.Log);
        Assert.Contains("FacilityMonster: synth ", TestHost.Log);
        // The growl is whatever other clip is playing besides the drip.
        AudioClip growl = Object.FindObjectsOfType<AudioSource>().First(s => s.isPlaying && s.clip != drip.clip).clip;
        data = new float[growl.samples * growl.channels];
        growl.GetData(data, 0);
        Assert.True(data.Max() > 0.1f);             // PhantomSynth wrote a real sound
    }
}
