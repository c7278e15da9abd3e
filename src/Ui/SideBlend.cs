/*
 * Multiplies each vertex colour of a UI graphic by a colour blended from From at the rect's left
 * edge to To at its right. It works as a mesh effect, applied whenever the graphic rebuilds its
 * vertices. Set swaps the pair and marks the vertices dirty, so the new blend shows on the next
 * rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// Tints a picture with a blend from one colour on its left edge to another on its right, and accepts a new
/// pair without rebuilding anything.
/// </summary>
internal sealed class SideBlend : BaseMeshEffect
{
    internal Color From = Color.white;
    internal Color To = Color.white;

    public override void ModifyMesh(VertexHelper mesh)
    {
        if (!IsActive() || mesh.currentVertCount == 0)
        {
            return;
        }

        Rect rect = graphic.rectTransform.rect;
        UIVertex vertex = default;
        for (int i = 0; i < mesh.currentVertCount; i++)
        {
            mesh.PopulateUIVertex(ref vertex, i);

            // The blend amount is the vertex's horizontal share of the rect, clamped: a vertex at
            // the middle gets 0.5, and a zero-width rect uses From throughout.
            float amount = rect.width > 0f ? Mathf.Clamp01((vertex.position.x - rect.xMin) / rect.width) : 0f;
            Color shade = Color.Lerp(From, To, amount);
            Color32 baked = vertex.color;
            // The colours are multiplied rather than replaced, so the graphic's own colour and
            // alpha still count; 255 times 0.5 truncates to 127.
            vertex.color = new Color32(
                (byte)(baked.r * shade.r),
                (byte)(baked.g * shade.g),
                (byte)(baked.b * shade.b),
                (byte)(baked.a * shade.a));
            mesh.SetUIVertex(vertex, i);
        }
    }

    internal void Set(Color from, Color to)
    {
        From = from;
        To = to;
        if (graphic != null)
        {
            graphic.SetVerticesDirty();
        }
    }
}
