/*
 * Every frame, copies the target's anchored position and size onto this object's RectTransform;
 * OnTransformUpdate is public so callers can also sync on demand.
 */
using UnityEngine;

public class SpriteTransformMimicker : MonoBehaviour {

    public RectTransform target;

    RectTransform rt;

    void Start()
    {
        // This is null when the object has no RectTransform, in which case the copy is skipped.
        rt = this.transform as RectTransform;
    }

	public void Update ()
    {
        OnTransformUpdate();
    }

    public void OnTransformUpdate()
    {
        if (target != null && rt != null)
        {
            rt.anchoredPosition = target.anchoredPosition;
            rt.sizeDelta = target.sizeDelta;
        }
    }
}
