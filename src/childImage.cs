/*
 * An Image subclass. For Sliced sprites it replaces the usual mesh with one horizontal strip cut
 * at fillAmount, so the left and right borders keep their shape while the middle stretches. Other
 * image types keep the mesh built by Image.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class childImage : Image
{
    protected override void OnPopulateMesh(VertexHelper toFill)
    {
        base.OnPopulateMesh(toFill);

        if (overrideSprite == null)
        {
            base.OnPopulateMesh(toFill);
            return;
        }

        switch (type)
        {
            case Type.Sliced:
                GenerateSlicedSprite_(toFill);
                break;
        }
    }
    /// <summary>
    /// Shrinks a pair of opposite borders proportionally when the rect is smaller than their sum: i
    /// = 0 handles left and right (x, z), i = 1 bottom and top (y, w). Example: a width of 30 with
    /// borders 20 and 20 gives a ratio of 0.75 and borders of 15 and 15.
    /// </summary>
    Vector4 GetAdjustedBorders(Vector4 border, Rect rect)
    {
        for (int i = 0; i <= 1; i++)
        {
            float combinedBorders = border[i] + border[i + 2];
            if (rect.size[i] < combinedBorders && combinedBorders != 0f)
            {
                float borderScaleRatio = rect.size[i] / combinedBorders;
                border[i] *= borderScaleRatio;
                border[i + 2] *= borderScaleRatio;
            }
        }
        return border;
    }
    /// <summary>
    /// Adds the corners bottom-left, top-left, top-right, bottom-right, then two triangles indexed
    /// from the existing vertex count, so several quads can share one VertexHelper.
    /// </summary>
    private static void AddQuad(VertexHelper vertexHelper, Vector2 posMin, Vector2 posMax, Color32 color, Vector2 uvMin, Vector2 uvMax)
    {
        int currentVertCount = vertexHelper.currentVertCount;
        vertexHelper.AddVert(new Vector3(posMin.x, posMin.y, 0f), color, new Vector2(uvMin.x, uvMin.y));
        vertexHelper.AddVert(new Vector3(posMin.x, posMax.y, 0f), color, new Vector2(uvMin.x, uvMax.y));
        vertexHelper.AddVert(new Vector3(posMax.x, posMax.y, 0f), color, new Vector2(uvMax.x, uvMax.y));
        vertexHelper.AddVert(new Vector3(posMax.x, posMin.y, 0f), color, new Vector2(uvMax.x, uvMin.y));
        vertexHelper.AddTriangle(currentVertCount, currentVertCount + 1, currentVertCount + 2);
        vertexHelper.AddTriangle(currentVertCount + 2, currentVertCount + 3, currentVertCount);
    }
    /// <summary>
    /// Builds three quads across the width (left border, stretched middle, right border), each
    /// spanning the full height with the sprite's outer vertical UVs.
    /// </summary>
    private void GenerateSlicedSprite_(VertexHelper toFill)
    {
        Vector4 outerUV;
        Vector4 innerUV;
        Vector4 padding;
        Vector4 border;
        if (overrideSprite != null)
        {
            outerUV = UnityEngine.Sprites.DataUtility.GetOuterUV(overrideSprite);
            innerUV = UnityEngine.Sprites.DataUtility.GetInnerUV(overrideSprite);
            padding = UnityEngine.Sprites.DataUtility.GetPadding(overrideSprite);
            border = overrideSprite.border;
        }
        else
        {
            outerUV = Vector4.zero;
            innerUV = Vector4.zero;
            padding = Vector4.zero;
            border = Vector4.zero;
        }
        Rect pixelAdjustedRect = GetPixelAdjustedRect();
        border = GetAdjustedBorders(border / pixelsPerUnit, pixelAdjustedRect);
        padding /= pixelsPerUnit;
        // The fraction of the width that the two borders occupy; below it, the middle quad
        // collapses. Example: width 200 with borders 20 and 20 gives 0.2. A fill of 0.1 gives x =
        // 0, 10, 10, 20, which is two half-width caps, while a fill of 0.5 gives 0, 20, 80, 100.
        float bordersFill = (border.z + border.x) / pixelAdjustedRect.width;
        float[] x = new float[4];
        x[0] = 0f;
        if (fillAmount < bordersFill)
        {
            x[1] = (fillAmount / 2) * pixelAdjustedRect.width;
            x[2] = x[1];
            x[3] = x[1] * 2;
        }
        else
        {
            x[1] = border.x;
            x[2] = pixelAdjustedRect.width * fillAmount - border.z;
            x[3] = x[2] + border.z;
        }
        float[] posYs = new float[] { pixelAdjustedRect.y, pixelAdjustedRect.height + pixelAdjustedRect.y };
        for (int i = 0; i < 4; i++)
        {
            x[i] += pixelAdjustedRect.x;
        }
        float[] uvXs = new float[4];
        uvXs[0] = outerUV.x;
        if (fillAmount < bordersFill)
        {
            // With the caps squeezed, each one shows only the outer part of its border. uvXs[1]
            // moves in from the left UV edge by the drawn half-width as a fraction of the sprite
            // width, and uvXs[2] mirrors it from the right edge.
            uvXs[1] = outerUV.x + fillAmount * pixelAdjustedRect.width / 2 / overrideSprite.rect.size.x * (outerUV.z - outerUV.x);
            uvXs[2] = outerUV.z + outerUV.x - uvXs[1];
        }
        else
        {
            uvXs[1] = innerUV.x;
            uvXs[2] = innerUV.z;
        }
        uvXs[3] = outerUV.z;
        // Discards the mesh from base.OnPopulateMesh before the three quads are added.
        toFill.Clear();
        for (int j = 0; j < 3; j++)
        {
            AddQuad(toFill, new Vector2(x[j], posYs[0]), new Vector2(x[j + 1], posYs[1]), color, new Vector2(uvXs[j], outerUV.y), new Vector2(uvXs[j + 1], outerUV.w));
        }
    }
}
