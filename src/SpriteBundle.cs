/*
 * Keeps its sprite list sorted by name; OnValidate, which Unity calls after inspector edits,
 * re-sorts it.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class SpriteBundle : MonoBehaviour {

    public List<Sprite> sprites;

    void Start()
    {
        
    }

	void Update () {
	
	}

    internal void OnValidate()
    {
        sprites.Sort(SortSprites);
    }

    /// <summary>
    /// Orders by name; null entries go after every sprite.
    /// </summary>
    internal int SortSprites(Sprite sp1, Sprite sp2)
    {
        if (sp1 != null && sp2 != null)
        {
            return sp1.name.CompareTo(sp2.name);
        }

        return (sp1 == null).CompareTo(sp2 == null);
    }
}
