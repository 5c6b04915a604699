/*
 * A UI graphic that draws one quad over its rect, textured with the density texture or the white
 * fallback. It also holds the color texture, the surface material and seven compute buffers passed
 * in through its setters, and most of these it only stores. The graphic takes ownership of
 * everything it holds, and OnDestroy releases and destroys each texture, buffer and material still
 * referenced. The color texture reaches the material as "_LiquidColorTex" from whichever of
 * SetLiquidColorTexture or SetSurfaceMaterial runs second, so these two setters may be called in
 * either order.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RealisticLiquidTransfer;

internal sealed class LiquidSurfaceGraphic : MaskableGraphic
{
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
    /// Unity's object truthiness treats a destroyed texture as false, so a destroyed or unset
    /// density texture falls back to the white texture.
    /// </summary>
    public override Texture mainTexture => densityTexture ? densityTexture : s_WhiteTexture;

    internal void SetDensityTexture(Texture texture)
    {
        densityTexture = texture;
        // The `as` cast yields null for a non-RenderTexture; this field tells OnDestroy whether
        // Release must run before Destroy.
        densityRenderTexture = texture as RenderTexture ;
        SetVerticesDirty();
        // mainTexture reaches the canvas renderer only when the material is rebuilt.
        SetMaterialDirty();
    }

    internal void SetLiquidColorTexture(Texture texture)
    {
        liquidColorTexture = texture;
        // Without a material the texture is only stored; SetSurfaceMaterial applies it later.
        if (surfaceMaterial)
            surfaceMaterial.SetTexture("_LiquidColorTex", texture);
    }

    internal void SetSurfaceMaterial(Material material)
    {
        surfaceMaterial = material;
        // Assigning Graphic.material makes the UI canvas render this quad with the surface
        // material.
        this.material = material;
        if (liquidColorTexture)
            surfaceMaterial.SetTexture("_LiquidColorTex", liquidColorTexture);
    }

    internal void SetColorTransitionSharpness(float sharpness)
    {
        // The sharpness is not stored, so a value set before any material exists is lost.
        if (!surfaceMaterial) return;
        surfaceMaterial.SetFloat("_ColorTransitionSharpness", sharpness);
        SetMaterialDirty();
    }

    /// <summary>
    /// Stored only so that OnDestroy can destroy it.
    /// </summary>
    internal void SetDensityUploadTexture(Texture2D texture) => densityUploadTexture = texture;

    /// <summary>
    /// The buffers are only stored here; OnDestroy releases whichever buffers are held when it
    /// runs.
    /// </summary>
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
        // Clearing first keeps a rebuild from appending to the previous quad.
        vertexHelper.Clear();
        var rectangle = rectTransform.rect;
        // Corners run bottom-left, top-left, top-right, bottom-right with UVs from 0 to 1, so the
        // density texture spans the rect exactly once.
        var vertices = new[]
        {
            CreateVertex(new Vector2(rectangle.xMin, rectangle.yMin), new Vector2(0f, 0f)),
            CreateVertex(new Vector2(rectangle.xMin, rectangle.yMax), new Vector2(0f, 1f)),
            CreateVertex(new Vector2(rectangle.xMax, rectangle.yMax), new Vector2(1f, 1f)),
            CreateVertex(new Vector2(rectangle.xMax, rectangle.yMin), new Vector2(1f, 0f))
        };
        vertexHelper.AddUIVertexQuad(vertices);
    }

    private UIVertex CreateVertex(Vector2 position, Vector2 uv)
    {
        var vertex = UIVertex.simpleVert;
        // Tints every corner with the Graphic's color.
        vertex.color = color;
        vertex.position = position;
        vertex.uv0 = uv;
        return vertex;
    }

    protected override void OnDestroy()
    {
        if (densityRenderTexture)
        {
            // A RenderTexture's GPU memory is released before the object itself is destroyed;
            // plain textures go to the else branch.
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

        // The color texture gets the same Release-then-Destroy treatment when it is a
        // RenderTexture.
        if (liquidColorTexture is RenderTexture colorRenderTexture)
        {
            colorRenderTexture.Release();
            Destroy(colorRenderTexture);
        }
        else if (liquidColorTexture)
        {
            Destroy(liquidColorTexture);
        }

        liquidColorTexture = null;
        // Null-conditional calls cover buffers that were never supplied.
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
        if (surfaceMaterial)
        {
            Destroy(surfaceMaterial);
            surfaceMaterial = null;
        }
        // The base teardown runs only after every owned resource is freed.
        base.OnDestroy();
    }
}
