/*
 * Plays the game's clips in four ways: pooled positional one-shots through AudioEvent, cues whose
 * Playing handle loses its source when the clip ends, looping sources added to a caller's
 * GameObject, and self-destroying hosts that play a slice of a clip. Loop and Slice copy routing
 * and 3D falloff from a template source that is cached once found. Clip lookups go through a
 * per-scene name index of loaded clips, and hits and misses are cached in a dictionary that each
 * reindex clears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using FxClip = UnityEngine.AudioClip;
using FxObj = UnityEngine.GameObject;
using FxPlayer = UnityEngine.AudioSource;
using FxSet = AudioEvent;
using UM = UnityEngine.Mathf;
using UT = UnityEngine.Time;
using UO = UnityEngine.Object;

namespace BossKit.Core;

/// <summary>
/// Plays the mod's audio: positional one-shots (clip, where, pitch, volume), cues that can be
/// stopped or faded, looping sounds on a host GameObject, and a slice of a clip with an edge fade
/// and optional gain.
///
/// Clips are the game's own <c>AudioClip</c>s, found through <c>World.Borrow</c> or by name among
/// the clips already in memory.
///
/// In <c>Play</c>, volume past 1 plays a second copy of the clip at the excess (up to 1 more).
/// </summary>
static class Sound
{
	/// <summary>
	/// These curves are copied from the template so that falloff, blend, spread and reverb mix over
	/// distance match the game's own sounds.
	/// </summary>
	private static readonly AudioSourceCurveType[] Curves =
	[
		AudioSourceCurveType.CustomRolloff, AudioSourceCurveType.SpatialBlend,
		AudioSourceCurveType.Spread, AudioSourceCurveType.ReverbZoneMix,
	];

	/// A started 3D cue: Player is cleared once the cue has finished playing, so stopping or
	/// fading a cue that already rang out leaves the pooled source alone.
	public sealed class Playing
	{
		public FxPlayer Player;

		/// <summary>
		/// Clearing Player makes later FadeOut calls do nothing and tells a running Fader that its
		/// cue has moved on.
		/// </summary>
		public void Stop()
		{
			if (Player != null) Player.Stop();
			Player = null;
		}

		/// <summary>
		/// A Fader already on the GameObject is reused, so a second fade restarts from the current
		/// volume rather than running beside the first.
		/// </summary>
		public void FadeOut(float seconds)
		{
			if (Player == null) return;
			(Player.GetComponent<Fader>() ?? Player.gameObject.AddComponent<Fader>()).Begin(this, Player, seconds);
		}
	}

	/// <summary>
	/// Unity's null check treats a destroyed template as missing, so it is searched for again.
	/// </summary>
	static FxPlayer actors;
	static FxPlayer oneShot;
	/// <summary>
	/// Maps each name to its clip and keeps misses as null entries; Index empties it.
	/// </summary>
	static readonly Dictionary<string, FxClip> loaded = [];
	static readonly HashSet<string> warned = [];
	static Dictionary<string, FxClip> inMemory;
	static int indexedScene = -1;
	static float indexedAt;

	public static void Play(FxClip clip, Vector3 at, float pitch = 1, float volume = 1)
	{
		if (clip == null) return;
		// The pitch range is pinned to one value, so each play uses exactly the given pitch.
		var one = (FxSet)default;
		one.Clip = clip;
		one.PitchMin = pitch;
		one.PitchMax = pitch;
		one.Volume = UM.Min(volume, 1);
		var player = one.SpawnAndPlayOneShot(at, null);
		// At volume 1.4 the first play runs at 1 and the extra one at 0.4, and at volume 3 the
		// extra is capped at 1.
		if (volume > 1 && player != null) player.PlayOneShot(clip, UM.Min(volume - 1, 1));
	}

	public static Playing Start(FxClip clip, Vector3 at, float pitch = 1, float volume = 1, float delay = 0)
	{
		if (clip == null) return null;
		var playing = new Playing();
		var one = new FxSet { Clip = clip, PitchMin = pitch, PitchMax = pitch, Volume = UM.Min(volume, 1) };
		// The callback clears Player when the cue ends.
		playing.Player = one.SpawnAndPlayOneShot(null, at, delay, () => playing.Player = null);
		return playing;
	}

	public static FxPlayer Loop(FxClip clip, FxObj on, float pitch = 1, float volume = 1, FxPlayer like = null)
	{
		if (clip == null || on == null) return null;
		like ??= Actors();
		// Each call adds another source, so two calls on one object stack two sounds. The caller
		// owns the returned source and must stop or destroy it.
		var player = on.AddComponent<FxPlayer>();
		if (like != null)
		{
			player.outputAudioMixerGroup = like.outputAudioMixerGroup;
			player.spatialBlend = like.spatialBlend;
			player.rolloffMode = like.rolloffMode;
			player.minDistance = like.minDistance;
			player.maxDistance = like.maxDistance;
			foreach (var curve in Curves) player.SetCustomCurve(curve, like.GetCustomCurve(curve));
		}
		player.dopplerLevel = 0;
		player.playOnAwake = false;
		player.clip = clip;
		player.loop = true;
		player.pitch = pitch;
		player.volume = UM.Clamp01(volume);
		player.Play();
		return player;
	}

	public static FxPlayer Slice(FxClip clip, Vector3 at, float from, float length,
		float pitch = 1, float volume = 1, float fade = 0.003f, float gain = 1)
	{
		if (clip == null) return null;
		// Keeps the start inside the clip: for a 2 s clip, a start of 5 becomes 1.999.
		from = UM.Clamp(from, 0, UM.Max(0, clip.length - 0.001f));
		if (length <= 0) length = clip.length - from;
		var label = FormattableString.Invariant($"Sound slice {clip.name} @{from:0.####}+{length:0.####}~{UM.Max(0, fade):0.####}");
		// Gain only boosts, and a factor at or below about 1 adds no filter.
		var boost = gain > 1.0001f;
		if (boost) label += FormattableString.Invariant($" x{gain:0.###}");
		var host = new FxObj(label);
		host.transform.position = at;
		var player = host.AddComponent<FxPlayer>();
		if (boost) host.AddComponent<Gain>().Factor = gain;
		var like = OneShotLike();
		if (like != null)
		{
			player.outputAudioMixerGroup = like.outputAudioMixerGroup;
			player.spatialBlend = like.spatialBlend;
			player.rolloffMode = like.rolloffMode;
			player.minDistance = like.minDistance;
			player.maxDistance = like.maxDistance;
			player.spread = like.spread;
			player.reverbZoneMix = like.reverbZoneMix;
			player.priority = like.priority;
			foreach (var curve in Curves) player.SetCustomCurve(curve, like.GetCustomCurve(curve));
		}
		player.dopplerLevel = 0;
		player.playOnAwake = false;
		player.loop = false;
		player.clip = clip;
		// The floor keeps the divisions below finite. Real duration is clip time over pitch, so a
		// 1 s slice at pitch 2 lasts 0.5 s.
		player.pitch = UM.Max(0.01f, pitch);
		player.volume = UM.Clamp01(volume);
		player.time = from;
		player.Play();
		host.AddComponent<Slicer>().Begin(player, length / player.pitch, UM.Max(0, fade) / player.pitch);
		return player;
	}

	/// The first live source routed to the game's "Actors" mixer group, looked up by the group's
	/// name rather than by its position among the groups.
	static FxPlayer Actors()
	{
		if (actors != null) return actors;
		foreach (var source in UO.FindObjectsByType<FxPlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
		{
			var group = source != null ? source.outputAudioMixerGroup : null;
			// Only a hit is cached, so when nothing matches, each call scans every source again.
			if (group != null && group.name == "Actors") return actors = source;
		}
		return null;
	}

	/// The source <c>Slice</c> copies its mixer group, positional curves and reverb settings
	/// from: the game's default audio source prefab (<c>GlobalSettings.Audio.DefaultAudioSourcePrefab</c>),
	/// else the <c>Actors</c> source.
	static FxPlayer OneShotLike()
	{
		if (oneShot != null) return oneShot;
		FxPlayer like = null;
		// Any exception from reading the game's settings is swallowed, and the Actors source is
		// used instead.
		try { like = GlobalSettings.Audio.DefaultAudioSourcePrefab; } catch { }
		like = like ?? Actors();
		if (like != null) Kit.Log.LogInfo(FormattableString.Invariant($"sound: slices take {like.name}'s settings ") +
			FormattableString.Invariant($"(group {(like.outputAudioMixerGroup != null ? like.outputAudioMixerGroup.name : "none")}, ") +
			FormattableString.Invariant($"spatial blend {like.spatialBlend:0.##}, rolloff {like.rolloffMode} {like.minDistance:0.#}-{like.maxDistance:0.#}, ") +
			FormattableString.Invariant($"reverb zone mix {like.reverbZoneMix:0.##}, spread {like.spread:0})"));
		// A null result is not cached, so the search repeats on later calls until a template is
		// found.
		return oneShot = like;
	}

	// The in-memory clips: every AudioClip the runtime has loaded, indexed by asset name once per
	// scene.
	static FxClip InMemory(string name)
	{
		var scene = SceneManager.sceneCount > 0 ? SceneManager.GetActiveScene().handle : 0;
		if (inMemory == null || indexedScene != scene) Index(scene);

		// A miss is kept for ten seconds after indexing, then retried against a fresh index.
		if (loaded.TryGetValue(name, out var hit) && (hit != null || UT.realtimeSinceStartup - indexedAt < 10)) return hit;
		// A stale miss rebuilds the whole index, which drops every cached entry, and the lookup
		// below then uses the fresh index.
		if (loaded.ContainsKey(name)) Index(scene);
		// The result is stored even when null, so a repeated miss within ten seconds costs one
		// dictionary lookup.
		return loaded[name] = inMemory.TryGetValue(name, out var clip) && clip != null ? clip : null;
	}

	static void Index(int scene)
	{
		indexedScene = scene;
		indexedAt = UT.realtimeSinceStartup;
		loaded.Clear();
		inMemory = [];
		// When several clips share a name, the first one returned keeps it.
		foreach (var clip in Resources.FindObjectsOfTypeAll<FxClip>())
			if (clip != null && !inMemory.ContainsKey(clip.name)) inMemory[clip.name] = clip;
	}

	/// Builds the clip index now, ahead of the first lookup.
	public static void Warm() => InMemory("");

	public static FxClip Loaded(string name)
	{
		var hit = InMemory(name);
		// warned is never cleared, so each missing name is logged only once.
		if (hit == null && warned.Add(name)) Kit.Log.LogWarning($"sound: {name} is not in memory; left out");
		return hit;
	}

	/// The named clip out of this world's borrow, else the in-memory clip of that name, else the
	/// fallback clip from memory.
	public static FxClip Pick(string pick, string fallback = null)
	{
		var hit = World.Borrow.Get<FxClip>(pick);
		if (hit != null) return hit;
		if ((hit = InMemory(pick)) != null) return hit;
		// Only the fallback goes through Loaded, so a missing pick stays silent while a missing
		// fallback is logged.
		return fallback == null ? null : Loaded(fallback);
	}

	/// Fades a started cue to silence, then stops it, unless the cue has moved on.
	sealed class Fader : MonoBehaviour
	{
		Playing owner;
		FxPlayer source;
		float from;
		float t;
		float seconds;

		public void Begin(Playing playing, FxPlayer player, float over)
		{
			owner = playing;
			source = player;
			from = player.volume;
			t = 0;
			seconds = UM.Max(0.01f, over);
			enabled = true;
		}

		void Update()
		{
			// Stops without touching the volume once the cue has been stopped or has finished, or
			// its source is gone.
			if (owner == null || source == null || owner.Player != source)
			{
				enabled = false;
				return;
			}
			t += UT.deltaTime;
			// Lerp clamps past 1, so the volume settles at 0 when t overshoots. Scaled time means
			// a time scale of zero holds the fade.
			source.volume = UM.Lerp(from, 0, t / seconds);
			if (t >= seconds)
			{
				owner.Stop();
				enabled = false;
			}
		}
	}

	/// Scales the samples by Factor, clipped just under full scale.
	sealed class Gain : MonoBehaviour
	{
		public volatile float Factor = 1f;

		void OnAudioFilterRead(float[] data, int channels)
		{
			// OnAudioFilterRead runs on the audio thread. Reading Factor once gives a whole buffer
			// one value.
			var factor = Factor;
			for (var i = 0; i < data.Length; i++)
			{
				var sample = data[i] * factor;
				// Interleaved channels are treated alike: with a factor of 2, a sample of 0.6
				// becomes 1.2 and is clipped to 0.99.
				data[i] = sample > 0.99f ? 0.99f : sample < -0.99f ? -0.99f : sample;
			}
		}
	}

	/// Stops a slice after its length, fading out over its last moments, then removes its host.
	sealed class Slicer : MonoBehaviour
	{
		FxPlayer source;
		float t;
		float until;
		float fade;
		float volume;

		public void Begin(FxPlayer player, float seconds, float fadeSeconds)
		{
			source = player;
			until = UM.Max(0.001f, seconds);
			// With the default 0.003 fade and a 0.002 s slice, the whole slice fades.
			fade = UM.Min(fadeSeconds, until);
			volume = player.volume;
		}

		void Update()
		{
			if (source == null)
			{
				UO.Destroy(gameObject);
				return;
			}
			// Unscaled time keeps the cutoff in real seconds whatever Time.timeScale is.
			t += UT.unscaledDeltaTime;
			var left = until - t;
			// With volume 0.8, a 0.003 s fade and 0.0015 s left, the volume becomes 0.4.
			if (fade > 0 && left < fade) source.volume = volume * UM.Clamp01(left / fade);
			// A source that reaches the clip's end also ends the slice. Destroying the host
			// removes the source and any Gain with it.
			if (left <= 0 || !source.isPlaying)
			{
				source.Stop();
				UO.Destroy(gameObject);
			}
		}
	}
}
