/*
 * Lets the player cycle between two horn sounds and plays the chosen one from a boat, using an
 * AudioClip that is already loaded in the game rather than one shipped with this code. Play
 * resolves the clip through one of two lazily cached searches. The dynamite search matches clip
 * names. The NPC talk search first inspects loaded NPC objects through their audio sources,
 * reflected fields and a path field, then falls back to scoring every loaded clip by name
 * keywords. The clip plays through one reusable child AudioSource on the boat, which borrows a
 * mixer group from another source in the scene. All state is static and shared: the selected horn
 * index, the cached clips and the per-horn "already searched" flags.
 */
using UnityEngine;

namespace Syrolor.Boats
{
    internal static class BoatHornRouting
    {
        /// <summary>
        /// Horn indices. HornCount is the number of choices and bounds the wrap in CycleHorn, so a
        /// new horn needs a new index below it and cases in both switches.
        /// </summary>
        const int HornDynamite = 0;
        const int HornNpcTalk = 1;
        const int HornCount = 2;

        /// <summary>
        /// Resolved clips are kept for the rest of the session, so once set, later Play calls skip
        /// the search entirely.
        /// </summary>
        static AudioClip _dynamiteClip;
        static AudioClip _npcTalkClip;
        /// <summary>
        /// Each flag is set before its search runs, so a failed search isn't repeated on every
        /// press. Play clears only the NPC talk flag after a miss, so the dynamite search runs at
        /// most once.
        /// </summary>
        static bool _searchedDynamite;
        static bool _searchedNpcTalk;
        /// <summary>
        /// Index into the horn constants. It starts at 0, which is Dynamite.
        /// </summary>
        static int _selectedHorn;

        /// <summary>
        /// Only the sign of direction matters: the selection steps by one and wraps at both ends.
        /// With two horns, 1 + 1 = 2 wraps to 0 and 0 - 1 = -1 wraps to 1. A direction of zero
        /// changes nothing and logs nothing.
        /// </summary>
        internal static void CycleHorn(
            int direction,
            BepInEx.Logging.ManualLogSource logger)
        {
            if (direction == 0) return;

            _selectedHorn += direction > 0 ? 1 : -1;
            if (_selectedHorn >= HornCount) _selectedHorn = 0;
            else if (_selectedHorn < 0) _selectedHorn = HornCount - 1;

            logger?.LogInfo("Boat horn: " + GetSelectedHornName());
        }

        /// <summary>
        /// Any index other than NpcTalk reads as "Dynamite", matching the default branch in Play's
        /// switch.
        /// </summary>
        internal static string GetSelectedHornName()
        {
            switch (_selectedHorn)
            {
                case HornNpcTalk: return "NPC Talk";
                case HornDynamite: default: return "Dynamite";
            }
        }

        internal static void Play(
            Boat boat,
            BepInEx.Logging.ManualLogSource logger)
        {
            if (boat == null) return;

            AudioClip clip = null;

            switch (_selectedHorn)
            {
                case HornNpcTalk:
                    clip = FindNpcTalkClip(logger);
                    break;

                case HornDynamite:
                default:
                    clip = FindDynamiteClip();
                    break;
            }

            // Clearing the NPC talk flag makes the next press run the full search again, which can
            // pick up clips loaded since the last try. A dynamite miss stays final.
            if (clip == null)
            {
                logger?.LogWarning(
                    "Could not find a real loaded AudioClip for " +
                    GetSelectedHornName() + ".");
                if (_selectedHorn == HornNpcTalk) _searchedNpcTalk = false;
                return;
            }

            logger?.LogInfo(
                "Boat horn " + GetSelectedHornName() + " clip: " +
                clip.name);
            // Only NPC talk is cut short. Dynamite plays the whole clip.
            PlayClipLikeDynamite(boat, clip, _selectedHorn == HornNpcTalk);
        }

        /// <summary>
        /// Tries three sources in order, stopping at the first hit: clips held by a loaded NPC's
        /// hierarchy, then a clip matching the NPC's "_audioClipPath" field, then the best
        /// name-scored clip among all loaded clips. Any hit is cached in _npcTalkClip.
        /// </summary>
        static AudioClip FindNpcTalkClip(BepInEx.Logging.ManualLogSource logger)
        {
            if (_npcTalkClip != null) return _npcTalkClip;
            if (_searchedNpcTalk) return null;
            _searchedNpcTalk = true;

            NPC[] loadedNpcs;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, not only active
                // scene objects. If the call throws, it counts as finding no NPCs and the search
                // falls through to name scoring.
                loadedNpcs = Resources.FindObjectsOfTypeAll<NPC>();
            }
            catch
            {
                loadedNpcs = null;
            }

            if (loadedNpcs != null)
            {
                for (int i = 0; i < loadedNpcs.Length; i++)
                {
                    NPC npc = loadedNpcs[i];
                    if (npc == null) continue;

                    // Passing false selects the talk keywords in ScoreClipForOwner. The first NPC
                    // with any clip at all wins, even if that clip scores only the base 100.
                    AudioClip clip = FindBestClipOnObject(
                        npc.gameObject,
                        false);

                    if (clip != null)
                    {
                        _npcTalkClip = clip;
                        logger?.LogInfo(
                            "Resolved NPC Talk from loaded NPC '" +
                            npc.name + "': " + clip.name);
                        return clip;
                    }

                    // Used only when this NPC holds no clip: a string field of that exact name is
                    // read by reflection and matched against loaded clip names.
                    string npcTalkPath = ReadStringMember(npc, "_audioClipPath");
                    if (!string.IsNullOrWhiteSpace(npcTalkPath))
                    {
                        clip = FindLoadedClipMatchingPath(npcTalkPath);
                        if (clip != null)
                        {
                            _npcTalkClip = clip;
                            logger?.LogInfo(
                                "Resolved NPC Talk from NPC._audioClipPath '" +
                                npcTalkPath + "': " + clip.name);
                            return clip;
                        }
                    }
                }
            }

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            // Starting at int.MinValue lets the first named clip become best even if its score is
            // negative.
            int bestScore = int.MinValue;
            AudioClip bestClip = null;

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip candidate = clips[i];
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.name))
                    continue;

                string lower = candidate.name.ToLowerInvariant();
                int score = 0;

                if (lower.Contains("npc")) score += 800;
                if (lower.Contains("talk")) score += 700;
                if (lower.Contains("speak") || lower.Contains("speech"))
                    score += 650;
                if (lower.Contains("voice")) score += 550;
                if (lower.Contains("dialog") || lower.Contains("dialogue"))
                    score += 650;
                if (lower.Contains("hello") || lower.Contains("greet"))
                    score += 400;
                if (lower.Contains("male") || lower.Contains("female"))
                    score += 120;

                // A penalty for background or interface sounds. For example, "npc_talk_01" scores
                // 800 + 700 = 1500, while "ui_voice" scores 550 - 900 = -350.
                if (lower.Contains("music") ||
                    lower.Contains("ambience") ||
                    lower.Contains("ambient") ||
                    lower.Contains("ui"))
                    score -= 900;

                if (score > bestScore)
                {
                    bestScore = score;
                    bestClip = candidate;
                }
            }

            // A single "voice" match (550) is enough to pass the threshold. "hello" alone (400)
            // fails, and so does "hello_male" (400 + 120 = 520).
            if (bestClip != null && bestScore >= 550)
            {
                _npcTalkClip = bestClip;
                logger?.LogInfo(
                    "Resolved NPC Talk AudioClip '" + bestClip.name +
                    "' with score " + bestScore + ".");
                return bestClip;
            }

            // On failure, loaded clip names containing any of these tokens are written to the log,
            // so the real names can be seen there. The method returns null with the searched flag
            // still set; Play then clears it.
            LogCandidateClips(
                logger,
                "NPC",
                clips,
                new string[]
                {
                    "npc", "talk", "speak", "speech", "voice",
                    "dialog", "hello", "greet"
                });

            return null;
        }

        /// <summary>
        /// Gathers distinct clips from every AudioSource in the root's hierarchy, including
        /// inactive ones, and from the fields of every component. It returns the highest
        /// ScoreClipForOwner result. Ties keep the earlier candidate because the comparison is
        /// strict, and it returns null when nothing is found.
        /// </summary>
        static AudioClip FindBestClipOnObject(GameObject root, bool preferDeath)
        {
            if (root == null) return null;

            System.Collections.Generic.List<AudioClip> candidates =
                new System.Collections.Generic.List<AudioClip>();

            AudioSource[] audioSources;
            try
            {
                audioSources = root.GetComponentsInChildren<AudioSource>(true);
            }
            catch
            {
                audioSources = null;
            }

            if (audioSources != null)
            {
                for (int i = 0; i < audioSources.Length; i++)
                {
                    AudioSource source = audioSources[i];
                    if (source != null && source.clip != null &&
                        !candidates.Contains(source.clip))
                        candidates.Add(source.clip);
                }
            }

            Component[] components;
            try
            {
                // Every component, including the game's own scripts, is scanned by reflection for
                // clips held in fields rather than assigned to an AudioSource.
                components = root.GetComponentsInChildren<Component>(true);
            }
            catch
            {
                components = null;
            }

            if (components != null)
            {
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null) continue;
                    CollectAudioClipsFromObject(component, candidates);
                }
            }

            if (candidates.Count == 0) return null;

            AudioClip best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < candidates.Count; i++)
            {
                AudioClip candidate = candidates[i];
                if (candidate == null) continue;

                int score = ScoreClipForOwner(candidate, preferDeath);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the public and non-public instance fields of the owner's runtime type. It adds
        /// clips held directly, clips of referenced AudioSources, and either kind found inside any
        /// enumerable field, one level deep. Contains checks keep the list free of duplicates.
        /// </summary>
        static void CollectAudioClipsFromObject(
            object owner,
            System.Collections.Generic.List<AudioClip> result)
        {
            if (owner == null || result == null) return;

            System.Type type = owner.GetType();
            System.Reflection.FieldInfo[] fields;

            try
            {
                fields = type.GetFields(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
            }
            catch
            {
                fields = null;
            }

            if (fields == null) return;

            for (int i = 0; i < fields.Length; i++)
            {
                System.Reflection.FieldInfo field = fields[i];
                if (field == null) continue;

                object value;
                try
                {
                    value = field.GetValue(owner);
                }
                catch
                {
                    // A field whose read throws is skipped, and the other fields are still read.
                    continue;
                }

                AudioClip directClip = value as AudioClip;
                if (directClip != null)
                {
                    if (!result.Contains(directClip)) result.Add(directClip);
                    continue;
                }

                AudioSource directSource = value as AudioSource;
                if (directSource != null && directSource.clip != null &&
                    !result.Contains(directSource.clip))
                {
                    result.Add(directSource.clip);
                    continue;
                }

                System.Collections.IEnumerable enumerable =
                    value as System.Collections.IEnumerable;
                // Strings are enumerable as characters, so they are excluded explicitly.
                if (enumerable == null || value is string) continue;

                // If enumeration throws partway through, items already added are kept and the
                // remaining fields are still scanned.
                try
                {
                    foreach (object item in enumerable)
                    {
                        AudioClip itemClip = item as AudioClip;
                        if (itemClip != null && !result.Contains(itemClip))
                            result.Add(itemClip);

                        AudioSource itemSource = item as AudioSource;
                        if (itemSource != null && itemSource.clip != null &&
                            !result.Contains(itemSource.clip))
                            result.Add(itemSource.clip);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each named clip starts at 100, and keyword bonuses add up. Talk mode scores
        /// "npc_talk_voice" as 100 + 800 + 650 = 1550, and death mode scores "death_scream" as 100
        /// + 800 + 400 = 1300. A clip with a null or blank name gets int.MinValue, which never
        /// beats the starting best because the comparison is strict.
        /// </summary>
        static int ScoreClipForOwner(AudioClip clip, bool preferDeath)
        {
            if (clip == null || string.IsNullOrWhiteSpace(clip.name))
                return int.MinValue;

            string lower = clip.name.ToLowerInvariant();
            int score = 100;

            if (preferDeath)
            {
                if (lower.Contains("death")) score += 800;
                if (lower.Contains("dead")) score += 750;
                if (lower.Contains("die") || lower.Contains("dying"))
                    score += 700;
                if (lower.Contains("hurt")) score += 500;
                if (lower.Contains("scream") || lower.Contains("cry"))
                    score += 400;
            }
            else
            {
                if (lower.Contains("talk")) score += 800;
                if (lower.Contains("speak") || lower.Contains("speech"))
                    score += 750;
                if (lower.Contains("voice")) score += 650;
                if (lower.Contains("dialog") || lower.Contains("dialogue"))
                    score += 700;
                if (lower.Contains("hello") || lower.Contains("greet"))
                    score += 450;
            }

            return score;
        }

        /// <summary>
        /// Reduces the path to a bare file name and returns the first loaded clip whose lowercase
        /// name equals it, contains it, or appears anywhere in the path. For example,
        /// "Audio\NPC\Talk_01.wav" gives the path "audio/npc/talk_01.wav" and the name "talk_01".
        /// The first match in load order wins, not the closest one.
        /// </summary>
        static AudioClip FindLoadedClipMatchingPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            string normalized = path.Replace('\\', '/').Trim().ToLowerInvariant();
            string fileName = normalized;
            int slash = fileName.LastIndexOf('/');
            // The slash + 1 check keeps the whole string when the path ends with a slash.
            if (slash >= 0 && slash + 1 < fileName.Length)
                fileName = fileName.Substring(slash + 1);

            int dot = fileName.LastIndexOf('.');
            // dot > 0 leaves a name that starts with a dot unchanged.
            if (dot > 0) fileName = fileName.Substring(0, dot);

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || string.IsNullOrWhiteSpace(clip.name)) continue;

                string clipName = clip.name.ToLowerInvariant();
                if (clipName == fileName ||
                    normalized.Contains(clipName) ||
                    clipName.Contains(fileName))
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at fields, not properties, with this exact name and a string type. Any
        /// reflection error yields null.
        /// </summary>
        static string ReadStringMember(object owner, string memberName)
        {
            if (owner == null || string.IsNullOrEmpty(memberName)) return null;

            System.Type type = owner.GetType();
            try
            {
                System.Reflection.FieldInfo field = type.GetField(
                    memberName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                    return field.GetValue(owner) as string;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Logs at most 25 distinct names that contain any token, and logs nothing when none match.
        /// </summary>
        static void LogCandidateClips(
            BepInEx.Logging.ManualLogSource logger,
            string label,
            AudioClip[] clips,
            string[] tokens)
        {
            if (logger == null || clips == null || tokens == null) return;

            System.Collections.Generic.List<string> names =
                new System.Collections.Generic.List<string>();

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || string.IsNullOrWhiteSpace(clip.name))
                    continue;

                string lower = clip.name.ToLowerInvariant();
                bool matched = false;
                for (int t = 0; t < tokens.Length; t++)
                {
                    if (lower.Contains(tokens[t]))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched) continue;

                if (!names.Contains(clip.name)) names.Add(clip.name);
                // The cap of 25 keeps the warning a single readable line.
                if (names.Count >= 25) break;
            }

            if (names.Count > 0)
                logger.LogWarning(
                    label + " AudioClip candidates: " +
                    string.Join(", ", names.ToArray()));
        }

        /// <summary>
        /// Plays the clip from a single named child object on the boat. limitDuration switches from
        /// overlapping one-shots to a restarted clip that is cut after 0.85 seconds.
        /// </summary>
        static void PlayClipLikeDynamite(
            Boat boat,
            AudioClip clip,
            bool limitDuration)
        {
            if (boat == null || clip == null) return;

            // Attaching to the physics rig when it exists keeps the sound with the simulated body.
            Transform parent = boat.HiddenPhysicsRig != null ?
                boat.HiddenPhysicsRig.transform :
                boat.transform;

            // Reusing the child found by its exact name stops repeated presses from piling up
            // objects. Find with a plain name searches direct children only.
            Transform existing = parent.Find("Syrolor Boat Horn Audio");
            GameObject go;

            if (existing != null)
            {
                go = existing.gameObject;
            }
            else
            {
                go = new GameObject("Syrolor Boat Horn Audio");
                // SetParent with false keeps the zero local offset set below instead of preserving
                // a world position.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }

            AudioSource source = go.GetComponent<AudioSource>();
            if (source == null) source = go.AddComponent<AudioSource>();

            // Fully 3D sound, at full level within 2 units and falling off linearly to 45, with no
            // Doppler shift. These settings are reapplied on every play.
            source.spatialBlend = 1f;
            source.playOnAwake = false;
            source.loop = false;
            source.volume = 0.5f;
            source.minDistance = 2f;
            source.maxDistance = 45f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            // Runs on every press, so each press rescans the scene's AudioSources.
            RouteThroughGameFxMixer(source);

            if (limitDuration)
            {
                // Stop cuts off any talk clip still playing, so presses restart the sound instead
                // of layering it.
                source.Stop();
                source.clip = clip;
                source.Play();
                // The cut-off is scheduled on the audio DSP clock 0.85 s ahead. The stopper
                // component gets the same duration, and an exception from scheduling is ignored.
                double boatHornStopTime = AudioSettings.dspTime + 0.85;
                try
                {
                    source.SetScheduledEndTime(boatHornStopTime);
                }
                catch
                {
                }

                BoatHornTimedStopper stopper =
                    go.GetComponent<BoatHornTimedStopper>();
                if (stopper == null)
                    stopper = go.AddComponent<BoatHornTimedStopper>();
                stopper.Arm(source, 0.85f);
            }
            else
            {
                // PlayOneShot leaves source.clip unchanged, so rapid presses layer overlapping
                // explosions.
                source.PlayOneShot(clip, 1f);
            }
        }

        /// <summary>
        /// Makes two passes over loaded clips: names containing "dynamite" win over general
        /// explosion words, and within each pass the first match in load order wins. The flag is
        /// set before the search, so a failure is never retried.
        /// </summary>
        static AudioClip FindDynamiteClip()
        {
            if (_dynamiteClip != null) return _dynamiteClip;
            if (_searchedDynamite) return null;
            _searchedDynamite = true;

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || string.IsNullOrEmpty(clip.name)) continue;

                string lower = clip.name.ToLowerInvariant();
                if (lower.Contains("dynamite"))
                {
                    _dynamiteClip = clip;
                    return clip;
                }
            }

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || string.IsNullOrEmpty(clip.name)) continue;

                string lower = clip.name.ToLowerInvariant();
                if (lower.Contains("explosion") || lower.Contains("explode") ||
                    lower.Contains("blast"))
                {
                    _dynamiteClip = clip;
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the mixer group of the first other active AudioSource whose group name contains
        /// "fx" (which also covers "sfx") or "effect". Failing that, it takes the first other
        /// source with a group and a spatialBlend of at least 0.5, meaning mostly 3D. If neither
        /// exists, the horn's group is left as it was.
        /// </summary>
        static void RouteThroughGameFxMixer(AudioSource hornSource)
        {
            if (hornSource == null) return;

            AudioSource[] sources;
            try
            {
                sources = Object.FindObjectsByType<AudioSource>(
                    FindObjectsSortMode.None);
            }
            catch
            {
                sources = null;
            }

            if (sources == null) return;

            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource candidate = sources[i];
                if (candidate == null || candidate == hornSource ||
                    candidate.outputAudioMixerGroup == null)
                    continue;

                string name = candidate.outputAudioMixerGroup.name ?? string.Empty;
                string lower = name.ToLowerInvariant();
                if (lower.Contains("sfx") || lower.Contains("fx") ||
                    lower.Contains("effect"))
                {
                    hornSource.outputAudioMixerGroup =
                        candidate.outputAudioMixerGroup;
                    return;
                }
            }

            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource candidate = sources[i];
                if (candidate == null || candidate == hornSource ||
                    candidate.outputAudioMixerGroup == null ||
                    candidate.spatialBlend < 0.5f)
                    continue;

                hornSource.outputAudioMixerGroup =
                    candidate.outputAudioMixerGroup;
                return;
            }
        }

    }
}
