using System;
using UnityEngine;
using UnityEngine.UI;

public class childImage : Image
{
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper toFill)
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
    Vector4 GetAdjustedBorders(Vector4 border, Rect rect)
    {
        for (int i = 0; i <= 1; i++)
        {
            float num2 = border[i] + border[i + 2];
            if (rect.size[i] < num2 && num2 != 0f)
            {
                float num3 = rect.size[i] / num2;
                border[i] *= num3;
                border[i + 2] *= num3;
            }
        }
        return border;
    }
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
    private void GenerateSlicedSprite_(VertexHelper toFill)
    {
        Vector4 vector;
        Vector4 vector2;
        Vector4 vector3;
        Vector4 vector4;
        if (overrideSprite != null)
        {
            vector = UnityEngine.Sprites.DataUtility.GetOuterUV(overrideSprite);
            vector2 = UnityEngine.Sprites.DataUtility.GetInnerUV(overrideSprite);
            vector3 = UnityEngine.Sprites.DataUtility.GetPadding(overrideSprite);
            vector4 = overrideSprite.border;
        }
        else
        {
            vector = Vector4.zero;
            vector2 = Vector4.zero;
            vector3 = Vector4.zero;
            vector4 = Vector4.zero;
        }
        Rect pixelAdjustedRect = GetPixelAdjustedRect();
        vector4 = GetAdjustedBorders(vector4 / base.pixelsPerUnit, pixelAdjustedRect);
        vector3 /= base.pixelsPerUnit;
        float num = (vector4.z + vector4.x) / pixelAdjustedRect.width;
        float[] x = new float[4];
        x[0] = 0f;
        if (fillAmount < num)
        {
            x[1] = (fillAmount / 2) * pixelAdjustedRect.width;
            x[2] = x[1];
            x[3] = x[1] * 2;
        }
        else
        {
            x[1] = vector4.x;
            x[2] = pixelAdjustedRect.width * fillAmount - vector4.z;
            x[3] = x[2] + vector4.z;
        }
        float[] posYs = new float[] { pixelAdjustedRect.y, pixelAdjustedRect.height + pixelAdjustedRect.y };
        for (int i = 0; i < 4; i++)
        {
            x[i] += pixelAdjustedRect.x;
        }
        float[] uvYs = new float[4];
        uvYs[0] = vector.x;
        if (fillAmount < num)
        {
            uvYs[1] = vector.x + (float)(fillAmount * pixelAdjustedRect.width / 2 / overrideSprite.rect.size.x) * (vector.z - vector.x);
            uvYs[2] = vector.z + vector.x - uvYs[1];
        }
        else
        {
            uvYs[1] = vector2.x;
            uvYs[2] = vector2.z;
        }
        uvYs[3] = vector.z;
        float num4 = vector.w;
        toFill.Clear();
        for (int j = 0; j < 3; j++)
        {
            int num5 = j + 1;
            AddQuad(toFill, new Vector2(x[j], posYs[0]), new Vector2(x[num5], posYs[1]), color, new Vector2(uvYs[j], vector.y), new Vector2(uvYs[num5], num4));
        }
    }
}
