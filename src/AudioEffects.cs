/*
 * Plays pooled 3D drip and crack sounds and simulates blast deafness, where nearby explosions add
 * "trauma" that drives a looping ring and lowers the Audio3dManager low-pass cutoff. Ensure lazily
 * builds every clip and source once, and each public entry point calls it before use. Explosion
 * raises trauma, and Update decays it, scaling the ring volume and writing the cutoff.
 * ObserveCutoff records the game's own cutoff as the baseline that ResetHearing restores. Clear
 * resets per-session state, and Dispose destroys everything.
 */
using System;
using BoneLib;
using Crimson.Core;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Crimson;

public sealed class AudioEffects
{
    /// <summary>
    /// Sized to match the clip indexes SoundBank produces; the paired bags are built with the same
    /// counts.
    /// </summary>
    readonly AudioClip[] _drips = new AudioClip[31];
    readonly AudioClip[] _cracks = new AudioClip[8];
    readonly ShuffleBag _dripBag = new(31, 7021);
    readonly ShuffleBag _crackBag = new(8, 1029);
    readonly AudioSource[] _voices = new AudioSource[12];
    GameObject? _root;
    AudioClip? _ringClip;
    AudioSource? _ring;
    Audio3dManager? _manager;
    /// <summary>
    /// Starts well in the past so the first blast is never treated as a duplicate.
    /// </summary>
    float _lastBlast = -10f;
    float _trauma;
    float _baselineCutoff = 22000f;
    float _nextDrip;
    Vector3 _lastBlastPosition;
    bool _writingCutoff;
    bool _hasMuffled;
    internal int BlastCount { get; private set; }

    internal void Ensure()
    {
        // Unity's null check makes this run once, or again only after the root has been destroyed.
        if (_root) return;
        _root = new GameObject("Crimson audio");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        for (var i = 0; i < _drips.Length; i++) _drips[i] = Clip($"Crimson drip {i + 1:00}", SoundBank.Drip(i));
        for (var i = 0; i < _cracks.Length; i++) _cracks[i] = Clip($"Crimson crack {i + 1:00}", SoundBank.Crack(i));
        _ringClip = Clip("Crimson ringing", SoundBank.Ring());
        // A fixed pool of 12 spatial voices; more simultaneous sounds than this are dropped by
        // Play.
        for (var i = 0; i < _voices.Length; i++)
        {
            var go = new GameObject($"Crimson voice {i}");
            go.transform.SetParent(_root.transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = .6f;
            source.maxDistance = 12f;
            _voices[i] = source;
        }
        _ring = _root.AddComponent<AudioSource>();
        _ring.playOnAwake = false;
        _ring.spatialBlend = 0f;
        _ring.loop = true;
        _ring.clip = _ringClip;
        // The ring loops silently until Update raises its volume from trauma.
        _ring.volume = 0f;
        _ring.priority = 100;
    }

    static AudioClip Clip(string name, float[] samples)
    {
        var clip = AudioClip.Create(name, samples.Length, 1, SoundBank.SampleRate, false);
        clip.SetData(samples, 0);
        UnityEngine.Object.DontDestroyOnLoad(clip);
        return clip;
    }

    void Play(AudioClip clip, Vector3 point, float volume)
    {
        // Takes the first idle voice; if all 12 are playing, the sound is skipped.
        foreach (var voice in _voices)
        {
            if (voice && !voice.isPlaying)
            {
                voice.transform.position = point;
                voice.clip = clip;
                voice.volume = volume;
                voice.pitch = UnityEngine.Random.Range(.87f, 1.13f);
                voice.outputAudioMixerGroup = BoneLib.Audio.SoftInteraction;
                voice.Play();
                return;
            }
        }
    }

    internal void Drip(Vector3 point)
    {
        // Unscaled time keeps the 65–180 ms drip spacing independent of slow motion or pause.
        if (!Settings.Sounds.Value || Time.unscaledTime < _nextDrip) return;
        Ensure();
        _nextDrip = Time.unscaledTime + UnityEngine.Random.Range(.065f, .18f);
        Play(_drips[_dripBag.Next()], point, Settings.SoundVolume.Value * UnityEngine.Random.Range(.45f, .9f));
    }

    internal void Crack(Vector3 point)
    {
        if (!Settings.Sounds.Value) return;
        Ensure();
        Play(_cracks[_crackBag.Next()], point, Settings.SoundVolume.Value * UnityEngine.Random.Range(.7f, 1f));
    }

    internal void Explosion(Vector3 point, float radius)
    {
        if (!Settings.Enabled.Value || !Settings.Tinnitus.Value || !Player.Head) return;
        var unscaled = Time.unscaledTime;
        // A second blast within 0.15 s and 1 m of the last is treated as the same blast and
        // ignored.
        if (unscaled - _lastBlast < .15f && (point - _lastBlastPosition).sqrMagnitude < 1f) return;
        _lastBlast = unscaled;
        _lastBlastPosition = point;
        // Example: radius 5 gives a range of 10, and a head 4 m away gives a proximity of 0.6, so
        // trauma rises by 0.25 + 0.39 = 0.64, capped at 1.
        var range = Mathf.Clamp(radius * 2f, 6f, 24f);
        var proximity = Mathf.Clamp01(1f - Vector3.Distance(Player.Head.position, point) / range);
        // The blast is still recorded for de-duplication even when it is out of range.
        if (proximity <= 0f) return;
        Ensure();
        _trauma = Mathf.Clamp01(_trauma + .25f + proximity * .65f);
        _manager = UnityEngine.Object.FindObjectOfType<Audio3dManager>();
        if (_ring) _ring.outputAudioMixerGroup = BoneLib.Audio.InHead;
        if (_ring && !_ring.isPlaying) _ring.Play();
        BlastCount++;
    }

    internal void ObserveCutoff(Audio3dManager manager, ref float cutoff)
    {
        // Skipped while WriteCutoff runs, so this class's own muffled value is never taken as the
        // baseline.
        if (_writingCutoff) return;
        _manager = manager;
        _baselineCutoff = cutoff;
        // Example: trauma 0.5 lerps to 11450 Hz, and the lower of that and the game's value wins.
        if (_trauma > 0f) cutoff = Mathf.Min(cutoff, Mathf.Lerp(22000f, 900f, _trauma));
    }

    internal void Update()
    {
        if (_trauma <= 0f) return;
        if (!Settings.Enabled.Value || !Settings.Tinnitus.Value) { ResetHearing(); return; }
        // Full trauma of 1 fades to zero over 7 unscaled seconds.
        _trauma = Mathf.Max(0f, _trauma - Time.unscaledDeltaTime / 7f);
        // Squaring makes the ring fade faster than the muffling; trauma 0.5 gives a quarter of
        // RingVolume.
        if (_ring) _ring.volume = Settings.RingVolume.Value * _trauma * _trauma;
        WriteCutoff(Mathf.Min(_baselineCutoff, Mathf.Lerp(22000f, 900f, _trauma)));
        if (_trauma <= 0.001f) ResetHearing();
    }

    void WriteCutoff(float value)
    {
        if (!_manager) return;
        _writingCutoff = true;
        // The finally block clears the flag even if SetLowPassFilter throws, so ObserveCutoff is
        // not blocked for good.
        try { _manager.SetLowPassFilter(value); _hasMuffled = true; }
        finally { _writingCutoff = false; }
    }

    internal void ResetHearing()
    {
        _trauma = 0f;
        if (_ring) _ring.Stop();
        // The cutoff is only restored if this class has written it, so untouched managers are left
        // alone.
        if (_hasMuffled) WriteCutoff(_baselineCutoff);
        _hasMuffled = false;
    }

    /// <summary>
    /// Keeps the built objects but forgets the manager and baseline, which are re-learned from
    /// ObserveCutoff or the next blast.
    /// </summary>
    internal void Clear()
    {
        ResetHearing();
        foreach (var voice in _voices) if (voice) voice.Stop();
        _manager = null;
        _baselineCutoff = 22000f;
        _lastBlast = -10f;
    }

    internal void Dispose()
    {
        Clear();
        // Destroying the root also removes the child voices and the ring source; clips are
        // separate assets and are destroyed one by one.
        if (_root) UnityEngine.Object.Destroy(_root);
        foreach (var clip in _drips) if (clip) UnityEngine.Object.Destroy(clip);
        foreach (var clip in _cracks) if (clip) UnityEngine.Object.Destroy(clip);
        if (_ringClip) UnityEngine.Object.Destroy(_ringClip);
    }
}
