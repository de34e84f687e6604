using Rallavio;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class BuildConfigTests : TestScene
    {
        [Fact]
        public void DragThresholdInInchesBecomesPixelsOnTheEventSystem()
        {
            EventSystem eventSystem = null;
            EngineHost.BuildScene(() =>
            {
                eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
                BuildConfig config = new GameObject("BuildConfig").AddComponent<BuildConfig>();
                typeof(BuildConfig).GetField("eventSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(config, eventSystem);
            });
            Frames(1);
            // 0.1 inch on the 420 dpi stand-in screen.
            Assert.Equal(42, eventSystem.pixelDragThreshold);
            Assert.Same(Object.FindObjectOfType<BuildConfig>(), BuildConfig.Instance);
        }
    }
}
