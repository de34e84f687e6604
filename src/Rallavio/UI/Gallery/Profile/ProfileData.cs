/*
 * Holds adjective and noun word lists and picks random entries from them, plus a random number,
 * using UnityEngine.Random.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rallavio.UI.Gallery.Profile
{
    public class ProfileData
    {
        public List<string> adjectives = new List<string>();
        public List<string> nouns = new List<string>();
        
        internal string GetRandomAdjective()
        {
            // A null or empty list yields an empty string rather than throwing.
            if(adjectives != null && adjectives.Count > 0)
                return adjectives[Random.Range(0, adjectives.Count)];
            
            return string.Empty;
        }
        
        internal string GetRandomNoun()
        {
            if(nouns != null && nouns.Count > 0)
                return nouns[Random.Range(0, nouns.Count)];
            
            return string.Empty;
        }
        
        internal int GetRandomNumber()
        {
            // The integer Range excludes the maximum, so results run from 0 to 99.
            return Random.Range(0, 100);
        }
    }
}
