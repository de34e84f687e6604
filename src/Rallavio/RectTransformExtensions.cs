/*
 * Reads a RectTransform's rect size and sets it by adding the size difference to sizeDelta, which
 * changes the rect by that same amount whatever the anchors are.
 */
using UnityEngine;

namespace Rallavio {
    /// <summary>Size of a RectTransform's rect, set by moving its edges around the pivot.</summary>
    public static class RectTransformExtensions {
        public static Vector2 GetSize(this RectTransform rt) {
            return rt.rect.size;
        }

        public static float GetWidth(this RectTransform rt) {
            return rt.rect.width;
        }

        public static float GetHeight(this RectTransform rt) {
            return rt.rect.height;
        }

        public static void SetSize(this RectTransform rt, Vector2 newSize) {
            // Example: width 100 with sizeDelta.x -20 and wanted width 150 gives delta 50, so
            // sizeDelta.x becomes 30.
            Vector2 delta = newSize - rt.rect.size;
            rt.sizeDelta = rt.sizeDelta + delta;
        }

        public static void SetWidth(this RectTransform rt, float width) {
            rt.SetSize(new Vector2(width, rt.rect.height));
        }
    }
}
