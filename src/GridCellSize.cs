/*
 * Keeps a GridLayoutGroup's cells square, each half the width of its RectTransform: a width of 800
 * gives 400 × 400 cells. The size is set in Start and set again whenever the rectangle changes
 * size.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridCellSize : MonoBehaviour
{

    GridLayoutGroup gridLayoutGroup;
    RectTransform rect;

    public float height;
    public int cellCount;

    void Start()
    {
        gridLayoutGroup = GetComponent<GridLayoutGroup>();
        rect = GetComponent<RectTransform>();
        gridLayoutGroup.cellSize = new Vector2(rect.rect.width / 2, rect.rect.width / 2);
    }

    void OnRectTransformDimensionsChange()
    {
        // Size-change callbacks can come before Start has cached the components; this check skips
        // those calls.
        if (gridLayoutGroup != null && rect != null)
        {
            gridLayoutGroup.cellSize = new Vector2(rect.rect.width / 2, rect.rect.width / 2);
        }
    }
}
