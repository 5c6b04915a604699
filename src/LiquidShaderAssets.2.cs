using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Holds the shader bundle and the assets loaded from it for the whole process. Load throws
    /// when the bundle or the material is unusable, and in that case leaves nothing loaded.
    /// </summary>
    internal static class LiquidShaderAssets
    {
        private const String BundleResourceName = "RealisticLiquidTransfer.Resources.liquidshaders.bundle";
        private const String MaterialAssetName = "LiquidSurfaceMaterial";
        private const String DensityComputeAssetName = "LiquidDensityCompute";

        private static AssetBundle bundle;
        private static Material surfaceMaterial;
        private static ComputeShader densityComputeShader;
        internal static Material SurfaceMaterial => surfaceMaterial;
        internal static ComputeShader DensityComputeShader => densityComputeShader;

        internal static void Load()
        {
            // Unity refuses a second bundle with the same content while the first is still loaded,
            // so any earlier bundle is dropped first.
            Unload();

            Byte[] bundleBytes;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("Embedded shader bundle '" + BundleResourceName + "' was not found.");
                }

                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    bundleBytes = memory.ToArray();
                    // Logged for diagnosis only. Math.Min stops a bundle shorter than eight bytes
                    // from throwing here.
                    String header = System.Text.Encoding.ASCII.GetString(bundleBytes, 0, Math.Min(bundleBytes.Length, 8));
                    Debug.Log("[RealisticLiquidTransfer] Loading shader bundle: Unity=" + Application.unityVersion + ", " +
                        "bytes=" + bundleBytes.Length + ", header='" + header + "'.");
                    bundle = AssetBundle.LoadFromMemory(bundleBytes);
                }
            }

            if (!bundle)
            {
                throw new InvalidDataException("Unity " + Application.unityVersion + " rejected the embedded liquid shader bundle.");
            }
            Debug.Log("[RealisticLiquidTransfer] Shader bundle loaded; assets=" +
                String.Join(", ", bundle.GetAllAssetNames()) + ".");

            surfaceMaterial = bundle.LoadAsset<Material>(MaterialAssetName);
            if (!surfaceMaterial || !surfaceMaterial.shader || !surfaceMaterial.shader.isSupported)
            {
                // Unloading here keeps the bundle from staying loaded without a usable material.
                Unload();
                throw new InvalidDataException("The liquid surface shader material '" + MaterialAssetName + "' is missing or unsupported.");
            }
            Debug.Log("[RealisticLiquidTransfer] Loaded material '" + surfaceMaterial.name + "' with shader " +
                "'" + surfaceMaterial.shader.name + "' (supported=" + surfaceMaterial.shader.isSupported + ").");

            densityComputeShader = bundle.LoadAsset<ComputeShader>(DensityComputeAssetName);
            // The compute shader is optional. When it is absent, DensityComputeShader stays null
            // and the CPU renderer is used.
            if (densityComputeShader)
            {
                Debug.Log("[RealisticLiquidTransfer] Loaded compute shader '" + densityComputeShader.name + "'.");
            }
            else
            {
                Debug.LogWarning("[RealisticLiquidTransfer] Compute shader '" + DensityComputeAssetName + "' is missing; the CPU liquid renderer will be used.");
            }
        }

        internal static void Unload()
        {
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
                // Passing false frees only the bundle itself and leaves objects already taken from
                // it alive.
                bundle.Unload(false);
                bundle = null;
            }
        }
    }
}
