/*
 * Loads the mod's sound effects from disk into three static clip lists (fart, carnival and
 * roulette) that other features pick from. Bootstrap creates a persistent GameObject holding this
 * component, and its Awake resolves the sounds directory and fills the lists once. WAV files are
 * parsed by hand into float samples and turned into AudioClips. Ready and the lists are static, so
 * callers read them without a reference to the component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace ChaosCarnival
{
    /// <summary>
    /// Kept as a MonoBehaviour so it can live on a scene-surviving GameObject and host coroutines.
    /// </summary>
    public class SoundBank : MonoBehaviour
    {
        public static readonly List<AudioClip> Farts = new List<AudioClip>();
        public static readonly List<AudioClip> Carnival = new List<AudioClip>(); // drums, bells, vibes, etc.
        public static readonly List<AudioClip> Roulette = new List<AudioClip>();
        /// <summary>
        /// True when at least one of the three lists received a clip; a missing sounds directory
        /// leaves it false.
        /// </summary>
        public static bool Ready { get; private set; }
        public static SoundBank Instance { get; private set; }

        /// <summary>
        /// The Instance check makes repeat calls do nothing. DontDestroyOnLoad keeps the object,
        /// and the loaded clips, across scene changes.
        /// </summary>
        public static void Bootstrap()
        {
            if (Instance != null) return;
            var go = new GameObject("ChaosCarnival.SoundBank");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<SoundBank>();
        }

        private bool _started;

        private void Awake()
        {
            // Guards against loading twice if Awake runs again on this component.
            if (!_started)
            {
                _started = true;
                LoadAll();
            }
        }

        /// <summary>
        /// Tries three locations in order: a sounds folder beside this assembly, then
        /// plugins/ChaosCarnival/sounds, then the first sounds folder anywhere under the plugins
        /// path that contains a farts subfolder.
        /// </summary>
        private void LoadAll()
        {
            string dir = "";
            try
            {
                string asmLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asmLoc))
                {
                    string asmDir = Path.GetDirectoryName(asmLoc);
                    if (!string.IsNullOrEmpty(asmDir))
                    {
                        dir = Path.Combine(asmDir, "sounds");
                    }
                }
            }
            catch { }

            // Reached when the assembly location is empty or unreadable, or when its sounds folder
            // does not exist.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                dir = Path.Combine(BepInEx.Paths.PluginPath, "ChaosCarnival", "sounds");
            }

            if (!Directory.Exists(dir))
            {
                try
                {
                    // Recursive search over the whole plugins tree. Requiring a farts subfolder
                    // skips unrelated sounds folders from other plugins.
                    string[] matches = Directory.GetDirectories(BepInEx.Paths.PluginPath, "sounds", SearchOption.AllDirectories);
                    foreach (var m in matches)
                    {
                        if (Directory.Exists(Path.Combine(m, "farts")))
                        {
                            dir = m;
                            break;
                        }
                    }
                }
                catch { }
            }
            Plugin.Log.LogInfo($"[SoundBank] Resolving audio directory to: {dir}");

            LoadFolder(Path.Combine(dir, "farts"), Farts, "farts");
            LoadFolder(Path.Combine(dir, "carnival"), Carnival, "carnival");
            LoadFolder(Path.Combine(dir, "roulette"), Roulette, "roulette");
            // If no directory was found, dir keeps the fallback path, each LoadFolder call returns
            // early and Ready stays false.
            Ready = Farts.Count > 0 || Carnival.Count > 0 || Roulette.Count > 0;
            Plugin.Log.LogInfo($"[SoundBank] Ready! Loaded farts={Farts.Count}, carnival={Carnival.Count}, roulette={Roulette.Count}");
        }

        /// <summary>
        /// Appends to the shared list passed in. Files whose extension is not ogg, wav or mp3 are
        /// ignored, and files that yield no clip only log a warning.
        /// </summary>
        private void LoadFolder(string dir, List<AudioClip> into, string folderName)
        {
            if (!Directory.Exists(dir)) return;

            string[] files = Directory.GetFiles(dir, "*.*");
            // Sorts .wav files ahead of all others, then by path. For example, boom.wav is
            // processed before boom.ogg, so the WAV version claims the name first.
            Array.Sort(files, (a, b) => {
                string extA = Path.GetExtension(a).ToLowerInvariant();
                string extB = Path.GetExtension(b).ToLowerInvariant();
                bool isWavA = extA == ".wav";
                bool isWavB = extB == ".wav";
                if (isWavA && !isWavB) return -1;
                if (!isWavA && isWavB) return 1;
                return a.CompareTo(b);
            });
            
            // Names are compared without extension and case-insensitively, so Boom.wav and
            // boom.ogg count as the same sound.
            var loadedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var f in files)
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".ogg" && ext != ".wav" && ext != ".mp3") continue;

                string name = Path.GetFileNameWithoutExtension(f);
                if (loadedSet.Contains(name)) continue; // Avoid duplicates if both .wav and .ogg exist

                // Load WAV files directly in C# memory
                AudioClip clip = null;
                if (ext == ".wav")
                {
                    try
                    {
                        // A malformed WAV that makes the parser throw leaves clip null and falls
                        // through to the warning.
                        clip = LoadWavFile(f);
                    }
                    catch { }
                }

                if (clip != null)
                {
                    loadedSet.Add(name);
                    clip.name = name;
                    into.Add(clip);
                    Plugin.Log.LogInfo($"[SoundBank] Loaded '{name}' into {folderName} ({clip.length:F2}s)");
                }
                else
                {
                    Plugin.Log.LogWarning($"[SoundBank] Could not decode audio file: {f}");
                }
            }
        }

        /// <summary>
        /// Coroutine that loads one file through a file URI. streamAudio is turned off so the clip
        /// is fully decoded before GetContent. Any failure or the 10-second timeout hands null to
        /// the callback.
        /// </summary>
        private IEnumerator LoadSingleFileWeb(string file, AudioType type, Action<AudioClip> callback)
        {
            // Convert to a file:// URI string
            string fileUri = new Uri(file).AbsoluteUri;
            AudioClip clip = null;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(fileUri, type))
            {
                var dh = req.downloadHandler as DownloadHandlerAudioClip;
                if (dh != null) dh.streamAudio = false;
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        clip = DownloadHandlerAudioClip.GetContent(req);
                    }
                    catch { }
                }
            }
            callback?.Invoke(clip);
        }

        /// <summary>
        /// Reads the whole file, checks the RIFF and WAVE tags, and takes the channel count, sample
        /// rate and bit depth from the fixed offsets of the standard 44-byte header. It then scans
        /// forward for the data chunk and converts its samples to floats in the -1 to 1 range.
        /// Returns null when the header is short, the tags do not match or no data chunk is found.
        /// </summary>
        public static AudioClip LoadWavFile(string filePath)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            // 44 bytes is the size of a canonical WAV header, so anything shorter cannot hold the
            // fields read below.
            if (bytes.Length < 44) return null;

            // RIFF check
            if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
                return null;
            // WAVE check
            if (bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
                return null;

            int channels = BitConverter.ToInt16(bytes, 22);
            int sampleRate = BitConverter.ToInt32(bytes, 24);
            int bitDepth = BitConverter.ToInt16(bytes, 34);

            // Find the "data" subchunk
            for (int pos = 12; pos < bytes.Length - 8; pos++)
            {
                // Byte-by-byte search for the data tag, so chunks between the header and the data,
                // such as a LIST chunk, are skipped over.
                if (bytes[pos] == 'd' && bytes[pos + 1] == 'a' && bytes[pos + 2] == 't' && bytes[pos + 3] == 'a')
                {
                    pos += 4;
                    int dataSize = BitConverter.ToInt32(bytes, pos);
                    pos += 4;

                    int bytesPerSample = bitDepth / 8;
                    if (bytesPerSample <= 0) return null;
                    // Example: 16-bit stereo with a dataSize of 8000 gives 2 bytes per sample,
                    // 4000 samples, and 2000 frames per channel, which is the length
                    // AudioClip.Create expects.
                    int sampleCount = dataSize / bytesPerSample;
                    int actualLength = sampleCount / channels;

                    float[] data = new float[sampleCount];

                    if (bitDepth == 16)
                    {
                        int idx = 0;
                        // The loop also stops at the end of the byte array, so a dataSize larger
                        // than the file leaves the remaining samples at zero instead of reading
                        // past the end.
                        for (int i = pos; i < pos + dataSize && i < bytes.Length - 1; i += 2)
                        {
                            short val = BitConverter.ToInt16(bytes, i);
                            // Signed 16-bit samples are divided by 32768, so -32768 maps to -1.0
                            // and 32767 to just under 1.0.
                            data[idx++] = val / 32768f;
                        }
                    }
                    else if (bitDepth == 32)
                    {
                        int idx = 0;
                        for (int i = pos; i < pos + dataSize && i < bytes.Length - 3; i += 4)
                        {
                            // 32-bit data is read as IEEE floats, which are already in the -1 to 1
                            // range AudioClip uses.
                            data[idx++] = BitConverter.ToSingle(bytes, i);
                        }
                    }
                    else if (bitDepth == 8)
                    {
                        int idx = 0;
                        for (int i = pos; i < pos + dataSize && i < bytes.Length; i++)
                        {
                            // 8-bit WAV samples are unsigned and centred on 128, so 0 maps to
                            // -1.0, 128 to 0 and 255 to about 0.99.
                            data[idx++] = (bytes[i] - 128) / 128f;
                        }
                    }

                    // The final false creates a fully loaded clip rather than a streamed one.
                    // SetData then copies in the interleaved samples starting at offset 0.
                    var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), actualLength, channels, sampleRate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
            }
            return null;
        }

        public static AudioClip RandomFart()
        {
            if (Farts.Count == 0) return null;
            // Random.Range with integer bounds excludes the upper bound, so every index from 0 to
            // Count-1 is equally likely. An empty list returns null, which callers must handle.
            return Farts[UnityEngine.Random.Range(0, Farts.Count)];
        }
    }
}
