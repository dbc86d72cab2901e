// Stand-in for BoneLib's level hooks, player lookup and audio mixer groups; the host raises the level events
// and sets the player's head.
using UnityEngine;
using UnityEngine.Audio;

namespace BoneLib;

public record struct LevelInfo(string title, string barcode);

public static class Hooking
{
    public static event Action<LevelInfo> OnLevelLoading, OnLevelLoaded;
    public static void RaiseLevelLoading(LevelInfo info) => OnLevelLoading?.Invoke(info);
    public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    /// <summary>Drops every subscriber, for a fresh start.</summary>
    public static void Reset() { OnLevelLoading = null; OnLevelLoaded = null; }
}

public static class Player
{
    public static Transform Head { get; set; }
}

public static class Audio
{
    static AudioMixerGroup _soft, _inHead;
    public static AudioMixerGroup SoftInteraction => _soft ? _soft : _soft = new AudioMixerGroup { name = "SoftInteraction" };
    public static AudioMixerGroup InHead => _inHead ? _inHead : _inHead = new AudioMixerGroup { name = "InHead" };
}
