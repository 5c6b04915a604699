using System;
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Low-level UI primitive used by the liquid display. Draws a single quad
    /// textured with the liquid density texture and owns the GPU resources
    /// that feed it.
    /// </summary>
    internal sealed class LiquidSurfaceGraphic : MaskableGraphic
    {
        /// <summary>
        /// Everything handed in through the setters is owned from then on. OnDestroy releases and
        /// destroys it, so callers must not pass an object they keep using or destroy themselves.
        /// </summary>
        private Texture densityTexture;
        private Texture liquidColorTexture;
        private Texture2D densityUploadTexture;
        private RenderTexture densityRenderTexture;
        private ComputeBuffer densityAccumulationBuffer;
        private ComputeBuffer colorAccumulationBuffer;
        private ComputeBuffer computeDropDataBuffer;
        private ComputeBuffer computeDropRadiusBuffer;
        private ComputeBuffer computeDropColorBuffer;
        private ComputeBuffer computeDropOpacityBuffer;
        private ComputeBuffer computeDropSwapPathBuffer;
        private Material surfaceMaterial;

        /// <summary>
        /// Without a density texture the quad samples the built-in white texture, so it still draws
        /// in the vertex color.
        /// </summary>
        public override Texture mainTexture => densityTexture ? densityTexture : Graphic.s_WhiteTexture;

        internal void SetDensityTexture(Texture texture)
        {
            densityTexture = texture;
            // Kept separately so OnDestroy can Release the render target before destroying it. It
            // is null when the texture is not a RenderTexture.
            densityRenderTexture = texture as RenderTexture;
            SetVerticesDirty();
        }

        internal void SetLiquidColorTexture(Texture texture)
        {
            // Stored even without a material. SetSurfaceMaterial applies it later, so the two
            // setters can be called in either order.
            liquidColorTexture = texture;
            if (surfaceMaterial)
            {
                surfaceMaterial.SetTexture("_LiquidColorTex", texture);
            }
        }

        internal void SetSurfaceMaterial(Material material)
        {
            surfaceMaterial = material;
            // Assigning Graphic.material as well makes the UI renderer draw this graphic with the
            // surface material.
            this.material = material;
            if (liquidColorTexture)
            {
                surfaceMaterial.SetTexture("_LiquidColorTex", liquidColorTexture);
            }
        }

        internal void SetColorTransitionSharpness(Single sharpness)
        {
            // The value is not kept, so a call made before SetSurfaceMaterial has no effect and
            // must be repeated afterwards.
            if (surfaceMaterial)
            {
                surfaceMaterial.SetFloat("_ColorTransitionSharpness", sharpness);
                SetMaterialDirty();
            }
        }

        internal void SetDensityUploadTexture(Texture2D texture)
        {
            densityUploadTexture = texture;
        }

        internal void SetComputeBuffers(
            ComputeBuffer accumulation,
            ComputeBuffer dropData,
            ComputeBuffer dropRadii,
            ComputeBuffer dropColors,
            ComputeBuffer dropOpacities,
            ComputeBuffer dropSwapPaths,
            ComputeBuffer colorAccumulation)
        {
            densityAccumulationBuffer = accumulation;
            computeDropDataBuffer = dropData;
            computeDropRadiusBuffer = dropRadii;
            computeDropColorBuffer = dropColors;
            computeDropOpacityBuffer = dropOpacities;
            computeDropSwapPathBuffer = dropSwapPaths;
            colorAccumulationBuffer = colorAccumulation;
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            // One quad spans the whole rect, with UVs running from 0 at the bottom-left corner to
            // 1 at the top-right corner.
            vertexHelper.Clear();

            Rect rect = rectTransform.rect;
            // AddUIVertexQuad builds triangles 0-1-2 and 2-3-0, so the four corners must go round
            // the rect in order.
            UIVertex[] quad =
            {
                CreateVertex(new Vector2(rect.xMin, rect.yMin), new Vector2(0f, 0f)),
                CreateVertex(new Vector2(rect.xMin, rect.yMax), new Vector2(0f, 1f)),
                CreateVertex(new Vector2(rect.xMax, rect.yMax), new Vector2(1f, 1f)),
                CreateVertex(new Vector2(rect.xMax, rect.yMin), new Vector2(1f, 0f))
            };

            vertexHelper.AddUIVertexQuad(quad);
        }

        private UIVertex CreateVertex(Vector2 position, Vector2 uv)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = position;
            vertex.uv0 = uv;
            return vertex;
        }

        protected override void OnDestroy()
        {
            // A RenderTexture's GPU memory is freed with Release before the object is destroyed.
            // densityTexture points at the same object, so it is cleared here rather than
            // destroyed a second time.
            if (densityRenderTexture)
            {
                densityRenderTexture.Release();
                Destroy(densityRenderTexture);
                densityRenderTexture = null;
                densityTexture = null;
            }
            else if (densityTexture)
            {
                Destroy(densityTexture);
                densityTexture = null;
            }

            if (densityUploadTexture)
            {
                Destroy(densityUploadTexture);
                densityUploadTexture = null;
            }

            if (liquidColorTexture is RenderTexture ownedColorTexture)
            {
                ownedColorTexture.Release();
                Destroy(ownedColorTexture);
            }
            else if (liquidColorTexture)
            {
                Destroy(liquidColorTexture);
            }

            liquidColorTexture = null;
            // Each ComputeBuffer has to be released explicitly, and each reference is cleared
            // afterwards.
            densityAccumulationBuffer?.Release();
            densityAccumulationBuffer = null;
            colorAccumulationBuffer?.Release();
            colorAccumulationBuffer = null;
            computeDropDataBuffer?.Release();
            computeDropDataBuffer = null;
            computeDropRadiusBuffer?.Release();
            computeDropRadiusBuffer = null;
            computeDropColorBuffer?.Release();
            computeDropColorBuffer = null;
            computeDropOpacityBuffer?.Release();
            computeDropOpacityBuffer = null;
            computeDropSwapPathBuffer?.Release();
            computeDropSwapPathBuffer = null;

            // The material set through SetSurfaceMaterial is destroyed as well, so it must be an
            // instance meant for this graphic alone.
            if (surfaceMaterial)
            {
                Destroy(surfaceMaterial);
                surfaceMaterial = null;
            }

            base.OnDestroy();
        }
    }
}
