/*
 * Plays the mod's sounds locally. WAV files in an Assets folder beside the plugin are decoded to
 * AudioClips once, on first use. Each play creates a temporary 3D AudioSource object that destroys
 * itself after the clip ends. Two pieces of shared state shape playback: one tracked encounter
 * cue, and a tradeStarted flag that BeginTradeSequence sets and BeginNewEncounter clears, which
 * silences the web and first-sight cues. A missing or unreadable file leaves its clip null, and
 * the matching play call then makes no sound.
 */
using System;
using System.IO;
using UnityEngine;

namespace MuffetMod
{
    internal static class MuffetSound
    {
        static AudioClip web, spotted, teaSip, teaPour, acceptLaugh, webWalk, spiderChaseSteps, shovelHit, rejection;
        static bool loaded;
        static AudioSource activeCue;
        static GameObject activeCueObject;
        static AudioSource activeSip;
        static bool tradeStarted;
        /// <summary>
        /// True until BeginTradeSequence is called, and true again after BeginNewEncounter.
        /// </summary>
        internal static bool EncounterCuesAllowed { get { return !tradeStarted; } }
        static AudioClip spiderHitBody;
        static bool spiderHitSearched;
        internal static bool CanPlayWebWalking { get { return true; } }
        internal static void BeginNewEncounter()
        {
            tradeStarted = false;
            // Only a cue that has already finished is dropped. A cue still playing carries over
            // into the new encounter.
            if (activeCue != null && !activeCue.isPlaying) StopEncounterCue();
        }
        internal static void BeginTradeSequence() { tradeStarted = true; StopEncounterCue(); }
        static void StopEncounterCue()
        {
            if (activeCue != null) activeCue.Stop();
            if (activeCueObject != null) UnityEngine.Object.Destroy(activeCueObject);
            activeCue = null; activeCueObject = null;
        }
        internal static void StopAllEffects() { StopEncounterCue(); if (activeSip != null) activeSip.Stop(); activeSip = null; }
        internal static void BeginSip(AudioSource source)
        {
            if (source == null) return;
            // Switching to another source stops the previous sip, so at most one tracked sip
            // plays. The new sip always restarts from the beginning, and a source with no clip is
            // only stopped and recorded.
            if (activeSip != null && activeSip != source) activeSip.Stop();
            activeSip = source; source.Stop(); source.time = 0;
            if (source.clip != null) source.Play();
        }
        internal static void EndSip(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            // Clears the tracked sip only when it is this same source, so ending an older sip
            // leaves a newer one tracked.
            if (activeSip == source) activeSip = null;
        }

        static AudioClip LoadWav(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (var file = File.OpenRead(path))
                using (var reader = new BinaryReader(file))
                {
                    // Checks the two header tags and skips the size field between them; any other
                    // header means the file is not loaded.
                    if (reader.ReadUInt32() != 0x46464952) return null;
                    reader.ReadUInt32();
                    if (reader.ReadUInt32() != 0x45564157) return null;
                    int channels = 0, frequency = 0, bits = 0, format = 0;
                    byte[] data = null;
                    while (file.Position + 8 <= file.Length)
                    {
                        uint id = reader.ReadUInt32();
                        int size = reader.ReadInt32();
                        long next = file.Position;
                        // A negative size, or a chunk running past the end of the file, rejects
                        // the whole file.
                        if (size < 0 || next + size > file.Length) return null;
                        if (id == 0x20746D66) // fmt
                        {
                            format = reader.ReadUInt16(); channels = reader.ReadUInt16();
                            frequency = reader.ReadInt32(); reader.ReadInt32();
                            reader.ReadUInt16(); bits = reader.ReadUInt16();
                        }
                        else if (id == 0x61746164) // data
                        {
                            data = reader.ReadBytes(size);
                        }
                        // Jumps to the next chunk from the saved position and adds one pad byte
                        // for odd sizes, as RIFF requires. Unread parts of a chunk are skipped
                        // this way, and chunk order does not matter.
                        file.Position = next + size + (size & 1);
                    }
                    // Only uncompressed 16-bit PCM, in mono or stereo, at 8000 Hz or more is
                    // accepted.
                    if (format != 1 || bits != 16 || channels < 1 || channels > 2 || frequency < 8000 || data == null)
                        return null;
                    int samples = data.Length / 2;
                    var pcm = new float[samples];
                    for (int i = 0; i < samples; i++) pcm[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                    // Samples are interleaved, so the clip length is samples per channel: 88,200
                    // data bytes in stereo give 44,100 samples and 22,050 frames. Dividing by
                    // 32768 maps each value into -1 to just under 1.
                    var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples / channels, channels, frequency, false);
                    clip.SetData(pcm, 0);
                    return clip;
                }
            }
            catch (Exception exception)
            {
                MuffetPlugin.Log.LogWarning("[MuffetSound] Failed to load " + path + ": " + exception.Message);
                return null;
            }
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a file that fails is not retried on later calls. This needs
            // MuffetPlugin.Instance already set, because the folder comes from the plugin's
            // location.
            loaded = true;
            string folder = Path.Combine(Path.GetDirectoryName(MuffetPlugin.Instance.Info.Location), "Assets");
            web = LoadWav(Path.Combine(folder, "Muffet_WebFirst.wav"));
            spotted = LoadWav(Path.Combine(folder, "Muffet_FirstSight.wav"));
            teaSip = LoadWav(Path.Combine(folder, "Muffet_TeaDrink.wav"));
            teaPour = LoadWav(Path.Combine(folder, "Muffet_TeaPour.wav"));
            acceptLaugh = LoadWav(Path.Combine(folder, "Muffet_AcceptLaugh.wav"));
            webWalk = LoadWav(Path.Combine(folder, "Muffet_WebWalk.wav"));
            spiderChaseSteps = LoadWav(Path.Combine(folder, "Muffet_SpiderChaseSteps.wav"));
            shovelHit = LoadWav(Path.Combine(folder, "Muffet_ShovelHit.wav"));
            rejection = LoadWav(Path.Combine(folder, "Muffet_Reject.wav"));
            MuffetPlugin.Log.LogInfo("[MuffetSound] web=" + (web != null) + " sight=" + (spotted != null) + " teaSip=" + (teaSip != null) + " pour=" + (teaPour != null) + " acceptLaugh=" + (acceptLaugh != null) + "; original user MP3 waveforms decoded to PCM without trimming/effects.");
        }
        internal static AudioClip GetTeaSip() { EnsureLoaded(); return teaSip; }
        internal static AudioClip GetWebWalk() { EnsureLoaded(); return webWalk; }
        internal static AudioClip GetSpiderChaseFootsteps() { EnsureLoaded(); return spiderChaseSteps; }
        internal static void PlayShovelHit(Vector3 location)
        {
            EnsureLoaded();
            Play(shovelHit, location, 0.9f, 23f);
        }
        internal static void PlaySpiderHitBody(Vector3 location)
        {
            // The search reruns on each call until a clip is found; after that the cached clip is
            // reused.
            if (!spiderHitSearched || spiderHitBody == null)
            {
                spiderHitSearched = true;
                try
                {
                    AudioClip fallback = null;
                    foreach (var enemy in Resources.FindObjectsOfTypeAll<EnemyType>())
                    {
                        if (enemy == null || enemy.hitBodySFX == null) continue;
                        string key = enemy.enemyName + "|" + enemy.name;
                        // An enemy whose names contain either spider key wins at once. Otherwise
                        // the first other enemy with a hit sound, skipping the one named
                        // MuffetEnemyType, is kept as the fallback.
                        if (key.IndexOf("Bunker Spider", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            key.IndexOf("SandSpider", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            spiderHitBody = enemy.hitBodySFX;
                            break;
                        }
                        if (fallback == null && enemy.name != "MuffetEnemyType") fallback = enemy.hitBodySFX;
                    }
                    if (spiderHitBody == null) spiderHitBody = fallback;
                    MuffetPlugin.Log.LogInfo("[MuffetHit75] Vanilla hit-body SFX = " +
                        (spiderHitBody != null ? spiderHitBody.name : "NOT FOUND"));
                }
                catch (Exception exception)
                {
                    MuffetPlugin.Log.LogWarning("[MuffetHit75] SFX search failed: " + exception.Message);
                }
            }
            Play(spiderHitBody, location, 1f, 25f);
        }
        internal static void PlayRejection(Vector3 location) { EnsureLoaded(); Play(rejection, location, 1f, 24f); }
        internal static void PlayPour(Vector3 position) { EnsureLoaded(); Play(teaPour, position, 1f, 25f); }
        internal static void PlayAcceptLaugh(Vector3 position) { EnsureLoaded(); Play(acceptLaugh, position, 1f, 28f); }
        static void Play(AudioClip clip, Vector3 position, float volume, float maxDistance, bool isEncounterCue = false)
        {
            if (clip == null) return;
            // A new encounter cue is dropped while the current one still plays. Otherwise the old
            // cue is stopped and replaced below.
            if (isEncounterCue && activeCue != null && activeCue.isPlaying) return;
            var host = new GameObject("Muffet_Local_3D_Audio_" + clip.name);
            // The sound plays 1.15 m above the given point. Volume falls linearly from 1.4 m and
            // reaches zero at maxDistance.
            host.transform.position = position + Vector3.up * 1.15f;
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.4f;
            source.maxDistance = maxDistance;
            source.volume = volume;
            source.loop = false;
            source.dopplerLevel = 0;
            source.spatialize = false;
            source.clip = clip;
            if (isEncounterCue) { StopEncounterCue(); activeCue = source; activeCueObject = host; }
            source.Play();
            // The host outlives the clip by 0.3 s, so nothing needs manual cleanup afterwards.
            UnityEngine.Object.Destroy(host, clip.length + 0.3f);
        }
        internal static void PlayFirstWeb(Vector3 position)
        {
            if (tradeStarted) return;
            // Only this call uses encounter-cue tracking; the first-sight sound below is gated by
            // tradeStarted alone.
            EnsureLoaded(); Play(web, position, 0.92f, 42f, true);
        }
        internal static void PlayFirstSight(Vector3 position)
        {
            if (tradeStarted) return;
            EnsureLoaded(); Play(spotted, position, 0.83f, 32f);
        }
    }
}
