/*
 * Recolours a UI graphic's mesh between a bottom and a top colour as a mesh effect. Changing
 * either colour marks the vertices dirty so that ModifyMesh runs again. Text meshes whose vertex
 * count is a multiple of four get each glyph quad coloured top over bottom. Any other mesh gets a
 * vertical blend by each vertex's height between the mesh's lowest and highest points.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/Gradient")]
public class Gradient : BaseMeshEffect
{
    [SerializeField]
    private Color32 m_TopColor = Color.white;

    [SerializeField]
    private Color32 m_BottomColor = Color.black;

    public Color32 topColor
    {
        get
        {
            return m_TopColor;
        }
        set
        {
            m_TopColor = value;
            // Marking vertices dirty makes the graphic rebuild its mesh, which calls ModifyMesh
            // again with the new colour.
            graphic.SetVerticesDirty();
        }
    }

    public Color32 bottomColor
    {
        get
        {
            return m_BottomColor;
        }
        set
        {
            m_BottomColor = value;
            graphic.SetVerticesDirty();
        }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive())
            return;

        int count = vh.currentVertCount;

        if (count > 0)
        {
            // Text builds one quad of four vertices per glyph, so a multiple of four gets a
            // per-glyph gradient; other counts fall back to one gradient across the whole mesh.
            if (graphic is Text && count % 4 == 0)
            {
                ApplyTextGradient(vh);
            }
            else
            {
                ApplyGradient(vh);
            }
        }
    }

    private void ApplyGradient(VertexHelper vh)
    {
        int vertexCount = vh.currentVertCount;

        // 标准mesh上两个三角形4个点，这个算法理解为2个点，一个y高一个y低
        UIVertex vertex = new UIVertex();
        vh.PopulateUIVertex(ref vertex, 0);
        float bottomY = vertex.position.y;
        float topY = vertex.position.y;

        //遍历找出最高和最低的y
        for (int i = 1; i < vertexCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            float y = vertex.position.y;
            // The first vertex seeds both bounds, so else-if is enough: a value above the top
            // cannot also be below the bottom.
            if (y > topY)
            {
                topY = y;
            }
            else if (y < bottomY)
            {
                bottomY = y;
            }
        }

        // Example: with bottom 0 and top 100, a vertex at y 25 gets a colour 25% of the way from
        // bottom to top. A mesh of no height takes the bottom colour.
        float uiElementHeight = topY - bottomY;

        // 根据处于上下矩形的高度比例渐变颜色
        for (int i = 0; i < vertexCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            vertex.color = Color32.Lerp(m_BottomColor, m_TopColor, uiElementHeight > 0 ? (vertex.position.y - bottomY) / uiElementHeight : 0f);
            vh.SetUIVertex(vertex, i);
        }
    }

    private void ApplyTextGradient(VertexHelper vh)
    {
        int vertexCount = vh.currentVertCount;

        UIVertex vertex = new UIVertex();
        for (int i = 0; i < vertexCount; i++)
        {
            // 文本相应的顶点有4个，分别表示左上、右上、右下、左下，左上与右上为topColor，其余的为bottomColor
            vh.PopulateUIVertex(ref vertex, i);
            vertex.color = (i % 4) < 2 ? m_TopColor : m_BottomColor;
            vh.SetUIVertex(vertex, i);
        }
    }
}
