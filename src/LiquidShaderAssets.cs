/*
 * Loads an asset bundle embedded in the assembly and keeps its surface material, optional compute
 * shader and on-demand audio clips in static fields until Unload. Nothing is available until Load
 * runs, and Load first clears any earlier state. Load throws InvalidDataException when the
 * resource is absent, when Unity rejects the bytes, or when the material or its shader is missing
 * or unsupported. A missing compute shader only logs a warning and leaves DensityComputeShader
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RealisticLiquidTransfer;

internal static class LiquidShaderAssets
{
    private const string BundleResourceName =
        "RealisticLiquidTransfer.Resources.liquidshaders.bundle";
    private const string MaterialAssetName = "LiquidSurfaceMaterial";
    private const string DensityComputeAssetName = "LiquidDensityCompute";

    /// <summary>
    /// Set by Load and cleared by Unload; while it is null or destroyed, TryGetAudioClip finds only
    /// clips already cached.
    /// </summary>
    private static AssetBundle? bundle;
    private static Material? surfaceMaterial;
    private static ComputeShader? densityComputeShader;
    /// <summary>
    /// Clips loaded on demand, keyed by exact, case-sensitive asset address; Unload destroys and
    /// removes every entry.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> AudioClips =
        new(StringComparer.Ordinal);

    internal static Material? SurfaceMaterial
    {
        get { return surfaceMaterial; }
    }

    internal static ComputeShader? DensityComputeShader
    {
        get { return densityComputeShader; }
    }

    /// <summary>
    /// Returns a cached clip first, otherwise asks the bundle for an AudioClip at that address and
    /// caches it only when found, so a failed lookup is repeated against the bundle on the next
    /// call.
    /// </summary>
    internal static bool TryGetAudioClip(string addressName, out AudioClip? clip)
    {
        if (AudioClips.TryGetValue(addressName, out clip))
        {
            return true;
        }

        clip = bundle ? bundle!.LoadAsset<AudioClip>(addressName) : null;
        if (clip)
        {
            AudioClips[addressName] = clip!;
            return true;
        }

        clip = null;
        return false;
    }

    internal static void Load()
    {
        // Clearing first lets Load run again, releasing earlier clips, material, shader and bundle
        // before the new bundle is read.
        Unload();

        using (Stream? bundleStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(BundleResourceName))
        {
            if (bundleStream == null)
            {
                throw new InvalidDataException(
                    "Embedded shader bundle '" + BundleResourceName +
                    "' was not found.");
            }

            using (MemoryStream memory = new MemoryStream())
            {
                bundleStream.CopyTo(memory);
                // The resource is buffered whole because AssetBundle.LoadFromMemory takes a byte
                // array; the logged header takes at most the first eight bytes, so shorter data
                // does not throw.
                byte[] bytes = memory.ToArray();
                string header = System.Text.Encoding.ASCII.GetString(
                    bytes,
                    0,
                    Math.Min(bytes.Length, 8));
                Debug.Log(
                    "[RealisticLiquidTransfer] Loading shader bundle: Unity=" +
                    Application.unityVersion + ", " +
                    $"bytes={bytes.Length}, header='{header}'.");
                bundle = AssetBundle.LoadFromMemory(bytes);
            }
        }

        if (!bundle)
        {
            throw new InvalidDataException(
                "Unity " + Application.unityVersion +
                " rejected the embedded liquid shader bundle.");
        }
        Debug.Log(
            "[RealisticLiquidTransfer] Shader bundle loaded; assets=" +
            string.Join(", ", bundle!.GetAllAssetNames()) + ".");

        surfaceMaterial = bundle!.LoadAsset<Material>(MaterialAssetName);
        if (!surfaceMaterial ||
            !surfaceMaterial!.shader ||
            !surfaceMaterial.shader!.isSupported)
        {
            // Releases the bundle that did load, so a failed Load leaves no partly loaded state
            // behind.
            Unload();
            throw new InvalidDataException(
                "The liquid surface shader material '" + MaterialAssetName +
                "' is missing or unsupported.");
        }
        Debug.Log(
            "[RealisticLiquidTransfer] Loaded material '" +
            surfaceMaterial.name + "' with shader " +
            $"'{surfaceMaterial.shader.name}' (supported={surfaceMaterial.shader.isSupported}).");

        densityComputeShader = bundle!.LoadAsset<ComputeShader>(
            DensityComputeAssetName);
        if (densityComputeShader)
        {
            Debug.Log(
                "[RealisticLiquidTransfer] Loaded compute shader '" +
                densityComputeShader!.name + "'.");
        }
        else
        {
            Debug.LogWarning(
                "[RealisticLiquidTransfer] Compute shader '" +
                DensityComputeAssetName +
                "' is missing; the CPU liquid renderer will be used.");
        }
    }

    internal static void Unload()
    {
        foreach (AudioClip clip in AudioClips.Values)
        {
            if (clip)
            {
                UnityEngine.Object.Destroy(clip);
            }
        }
        AudioClips.Clear();

        if (surfaceMaterial)
        {
            UnityEngine.Object.Destroy(surfaceMaterial);
            surfaceMaterial = null;
        }

        if (densityComputeShader)
        {
            UnityEngine.Object.Destroy(densityComputeShader);
            densityComputeShader = null;
        }

        if (bundle)
        {
            // Unload(false) frees the bundle's own data but leaves assets already loaded from it
            // in memory, which is why those were destroyed one by one above.
            bundle!.Unload(false);
            bundle = null;
        }
    }
}
