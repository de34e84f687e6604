// Stand-in for the device's native share sheet (Rallavio.GeneralSharing): no share sheet is here,
// so each share is recorded in Shared (what was shared, the file, the platform) for tests to read.
using System.Collections.Generic;

namespace Rallavio
{
    public class GeneralSharing
    {
        public enum SharePlatform { OTHER }

        public static GeneralSharing Instance { get; } = new GeneralSharing();

        /// <summary>The shares made, in order; kind is "animation" or "screenshot".</summary>
        public static readonly List<(string kind, string path, SharePlatform platform)> Shared = new List<(string, string, SharePlatform)>();

        public void ShareAnimation(string path, SharePlatform platform) { Shared.Add(("animation", path, platform)); }

        public void ShareScreenshot(string path, SharePlatform platform) { Shared.Add(("screenshot", path, platform)); }
    }
}
