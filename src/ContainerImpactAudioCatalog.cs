/*
 * Plays a random impact clip for a container material. The weak or strong clip set is chosen by
 * comparing velocity with a threshold. Clip names follow
 * "ContainerImpact.{material}.{Weak|Strong}.{n}", with n running from 1 to the set's count.
 * GetVolume turns velocity into a volume from a linear weak ramp and a strong ramp that starts at
 * a minimum. The clip plays with a random pitch through a temporary AudioSource added to the given
 * source's GameObject, which is destroyed after the clip ends, so the given source's own settings
 * stay unchanged. The Default constants give the starting values for the tuning parameters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RealisticLiquidTransfer;

internal static class ContainerImpactAudioCatalog
{
    internal const float DefaultWeakVolumeMultiplier = 1f;
    internal const float DefaultStrongVolumeMultiplier = 1f;
    internal const float DefaultStrongMinimumVolume = 0.10f;
    internal const float DefaultFullVolumeVelocity = 2000f;
    internal const float DefaultMasterVolumeMultiplier = 1f;
    internal const float MaximumFullVolumeVelocity = 5000f;

    /// <summary>
    /// Materials with no entry, such as Unknown, make TryPlay return false.
    /// </summary>
    private static readonly Dictionary<ContainerMaterial, int> WeakClipCounts = new()
    {
        [ContainerMaterial.Ceramic] = 11,
        [ContainerMaterial.Plastic] = 4,
        [ContainerMaterial.Glass] = 5,
        [ContainerMaterial.Metal] = 3,
        [ContainerMaterial.Cardboard] = 3
    };

    private static readonly Dictionary<ContainerMaterial, int> StrongClipCounts = new()
    {
        [ContainerMaterial.Ceramic] = 2,
        [ContainerMaterial.Plastic] = 5,
        [ContainerMaterial.Glass] = 2,
        [ContainerMaterial.Metal] = 2,
        [ContainerMaterial.Cardboard] = 3
    };

    internal static bool TryPlay(
        ContainerMaterial material,
        float velocity,
        float strongThreshold,
        float weakVolumeMultiplier,
        float strongVolumeMultiplier,
        float strongMinimumVolume,
        float fullVolumeVelocity,
        float masterVolumeMultiplier,
        float pitchVariationPercent,
        bool forceWeak,
        AudioSource source)
    {
        if (!source || velocity <= 0f) return false;
        // Aluminium shares the Metal clips.
        if (material == ContainerMaterial.Aluminium) material = ContainerMaterial.Metal;
        // forceWeak only picks the clip set; GetVolume still uses the strong curve when velocity
        // reaches the threshold.
        var strong = !forceWeak && velocity >= strongThreshold;
        var counts = strong ? StrongClipCounts : WeakClipCounts;
        if (!counts.TryGetValue(material, out var count) || count <= 0) return false;
        // Unity's integer Random.Range excludes its maximum, so this yields 1 through count.
        var index = Random.Range(1, count + 1);
        if (!LiquidShaderAssets.TryGetAudioClip($"ContainerImpact.{material}.{(strong ? "Strong" : "Weak")}.{index}", out var clip))
            return false;
        var volume = GetVolume(
            velocity,
            strongThreshold,
            weakVolumeMultiplier,
            strongVolumeMultiplier,
            strongMinimumVolume,
            fullVolumeVelocity,
            masterVolumeMultiplier);
        // The percentage is clamped to 0–50; for example, 10 gives a pitch between 0.9 and 1.1.
        var variationRatio = Mathf.Clamp(pitchVariationPercent, 0f, 50f) / 100f;
        var pitch = Random.Range(1f - variationRatio, 1f + variationRatio);
        var oneShotSource = source.gameObject.AddComponent<AudioSource>();
        oneShotSource.playOnAwake = false;
        oneShotSource.loop = false;
        oneShotSource.spatialBlend = 0f;
        // The source stays at 1 so that loudness is set only by the PlayOneShot scale.
        oneShotSource.volume = 1f;
        oneShotSource.dopplerLevel = 0f;
        oneShotSource.pitch = pitch;
        oneShotSource.PlayOneShot(clip, volume);
        // Lower pitch plays longer, so the lifetime is length ÷ pitch plus a 0.1 s margin; a 1 s
        // clip at pitch 0.8 lives 1.35 s.
        Object.Destroy(oneShotSource, clip.length / pitch + 0.1f);
        Debug.Log($"[RealisticLiquidTransfer] Impact audio: volume={volume * 100f:F0}%, " +
            $"pitch={pitch:F2} (variation=±{variationRatio * 100f:F0}%).");
        return true;
    }

    internal static float GetVolume(
        float velocity,
        float strongThreshold,
        float weakVolumeMultiplier,
        float strongVolumeMultiplier,
        float strongMinimumVolume,
        float fullVolumeVelocity,
        float masterVolumeMultiplier)
    {
        weakVolumeMultiplier = Mathf.Clamp(weakVolumeMultiplier, 0f, 2f);
        strongVolumeMultiplier = Mathf.Clamp(strongVolumeMultiplier, 0f, 2f);
        strongMinimumVolume = Mathf.Clamp01(strongMinimumVolume);
        // Forcing the full-volume velocity at least 1 above the threshold keeps the strong
        // InverseLerp range from being zero.
        fullVolumeVelocity = Mathf.Max(strongThreshold + 1f, fullVolumeVelocity);
        masterVolumeMultiplier = Mathf.Clamp(masterVolumeMultiplier, 0f, 2f);
        // With threshold 500, velocity 250 gives 0.5 × weak multiplier; with full velocity 2000
        // and minimum 0.1, velocity 1250 gives Lerp(0.1, 1, 0.5) = 0.55 × strong multiplier.
        var baseVolume = velocity < strongThreshold
            ? Mathf.InverseLerp(0f, strongThreshold, velocity) * weakVolumeMultiplier
            : Mathf.Lerp(
                strongMinimumVolume,
                1f,
                Mathf.InverseLerp(strongThreshold, fullVolumeVelocity, velocity))
            * strongVolumeMultiplier;
        // Because the multipliers can reach 2, the returned volume can exceed 1.
        return baseVolume * masterVolumeMultiplier;
    }
}
