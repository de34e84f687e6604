/*
 * Pans a RectTransform by an offset kept within bounds set by the anchor span. Callers pass drag
 * deltas to SetDeltaOffsetPosition, and UpdatePosition refreshes the cached rect before clamping
 * again.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDragPanel : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;

    private Vector2 offsetPosition;
    private Rect rect;

    private void SetPosition()
    {
        // ax and ay are the anchor spans as fractions of the parent. (span − 1) / span turns each
        // span into the share of the rect that may move out of view.
        float ax = Mathf.Abs(rectTransform.anchorMin.x - rectTransform.anchorMax.x);
        float ay = Mathf.Abs(rectTransform.anchorMin.y - rectTransform.anchorMax.y);
        float mx = (ax - 1) / ax;
        float my = (ay - 1) / ay;

        // x is held in [-width·mx, 0] and y in [0, height·my]. With an x span of 2 and width 1000,
        // mx is 0.5 and x stays between -500 and 0.
        if (offsetPosition.x > 0) { offsetPosition.x = 0; }
        if (offsetPosition.y < 0) { offsetPosition.y = 0; }
        if (offsetPosition.x < -rect.width * mx) { offsetPosition.x = -rect.width * mx; }
        if (offsetPosition.y > rect.height * my) { offsetPosition.y = rect.height * my; }

        rectTransform.anchoredPosition = offsetPosition;
    }

    public void UpdatePosition(float zm)
    {
        rect = rectTransform.rect;
        SetPosition();
    }

    public void SetDeltaOffsetPosition(Vector2 delta)
    {
        // Divides by the x of lossyScale on both axes, turning screen-space deltas into local
        // units.
        offsetPosition += delta / rectTransform.lossyScale.x;
        SetPosition();
    }

    public void SetOffsetPosition(Vector2 pos)
    {
        // Copies the panel's current anchored position into the offset.
        offsetPosition = rectTransform.anchoredPosition;
    }

	void Start () {
        // Caches the rect once at start; UpdatePosition must be called after a resize, or clamping
        // keeps using the old size.
        rect = rectTransform.rect;
    }
	
	void Update () {

	}
}
