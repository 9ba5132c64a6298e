/*
 * Plays a local lightning warning at a point: a short point-light flash, then a copy of the
 * incinerator's lightning effect with all behaviours, colliders and rigidbodies removed. The copy
 * lives under an inactive host until it has been stripped. An audio clip found in it is replayed
 * from the host, which is destroyed after a timed delay. Play returns false if any part is missing
 * or the stripping leaves a component behind.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class BriderexThorEffect
{
  /// <summary>
  /// Either lookup can be null, and Play checks both before use.
  /// </summary>
  private static readonly FieldInfo lightning = AccessTools.Field(typeof(Incinerator), "m_lightingAOEs");
  private static readonly FieldInfo clips = AccessTools.Field(typeof(ZSFX), "m_audioClips");

  internal static bool Play(Vector3 at)
  {
    // The flash happens even when the rest returns false.
    Flash(at);
    if (lightning == null || !ZNetScene.instance) return false;
    var prefab = ZNetScene.instance.GetPrefab("incinerator");
    if (!prefab) return false;
    var incinerator = prefab.GetComponent<Incinerator>(); if (!incinerator) return false;
    var original = lightning.GetValue(incinerator) as GameObject; if (!original) return false;
    // The host starts inactive so the copied children do not wake up or play before they are
    // stripped.
    var host = new GameObject("Briderex Local Thor Warning"); host.SetActive(false); host.transform.position = at;
    GameObject effect; AudioClip clip = null;
    try {
      effect = UnityEngine.Object.Instantiate(original, host.transform, false);
      effect.transform.localPosition = Vector3.zero;
      // The first clip is kept, and every source is disabled so only the host's source plays.
      foreach (var source in effect.GetComponentsInChildren<AudioSource>(true))
      { if (!clip && source.clip) clip = source.clip; source.playOnAwake = false; source.enabled = false; }
      if (!clip && clips != null)
        foreach (var audio in effect.GetComponentsInChildren<ZSFX>(true))
          if (clips.GetValue(audio) is AudioClip[] all) { foreach (var c in all) if (c) { clip = c; break; } if (clip) break; }
      // DestroyImmediate is used so that the check below sees the components gone in the same
      // frame.
      foreach (var behavior in effect.GetComponentsInChildren<MonoBehaviour>(true)) if (behavior) UnityEngine.Object.DestroyImmediate(behavior);
      foreach (var collider in effect.GetComponentsInChildren<Collider>(true)) if (collider) UnityEngine.Object.DestroyImmediate(collider);
      foreach (var body in effect.GetComponentsInChildren<Rigidbody>(true)) if (body) UnityEngine.Object.DestroyImmediate(body);
      // Never fall back to a network/game component. The pooled prefabs themselves are not altered.
      if (effect.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 || effect.GetComponentsInChildren<Collider>(true).Length != 0 || effect.GetComponentsInChildren<Rigidbody>(true).Length != 0)
      { UnityEngine.Object.Destroy(host); return false; }
      if (clip) { var source = host.AddComponent<AudioSource>(); source.clip = clip; source.spatialBlend = 0.75f; source.volume = 0.55f; source.maxDistance = 20f; source.playOnAwake = true; }
      // The lifetime is the clip length plus 0.15, clamped to 3 through 7 seconds. For example,
      // 1.2 gives 3 and 8 gives 7.
      effect.SetActive(true); host.SetActive(true); UnityEngine.Object.Destroy(host, clip ? Mathf.Clamp(clip.length + 0.15f, 3f, 7f) : 3f);
    } catch { UnityEngine.Object.Destroy(host); throw; }
    return true;
  }
  /// <summary>
  /// A short cool-white light two units above the point, removed after 0.14 seconds.
  /// </summary>
  private static void Flash(Vector3 at)
  {
    var host = new GameObject("Briderex Thor flash");
    host.transform.position = at + Vector3.up * 2f;
    var light = host.AddComponent<Light>();
    light.type = LightType.Point; light.color = new Color(0.7f, 0.84f, 1f); light.range = 11f; light.intensity = 2.5f;
    UnityEngine.Object.Destroy(host, 0.14f);
  }
}
