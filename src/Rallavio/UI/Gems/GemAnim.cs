/*
 * Cycles an image through its sprites at FPS frames per second of real time, so time scale has no
 * effect; at 24 fps after 1.5 s it shows frame 36 modulo the sprite count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gems
{
    public class GemAnim : MonoBehaviour
    {
        [SerializeField] internal List<Sprite> sprites;
        [SerializeField] internal Image image;
        [SerializeField]
        private int FPS = 24;

        void Start()
        {
        }

        void Update()
        {
            image.sprite = sprites[Mathf.FloorToInt(this.FPS * Time.realtimeSinceStartup % sprites.Count)];
        }
    }
}
