/*
 * Copies the target's world position onto this object in LateUpdate, after the target's own
 * updates have run.
 */
using UnityEngine;

public class SpriteFollower : MonoBehaviour {

    public RectTransform target;

    void Start()
    {

    }

    void LateUpdate()
    {
        if (target != null)
        {
            this.transform.position = target.position;
        }
    }
}
