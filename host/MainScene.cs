// Not Unity: the game's main scene written in code. Each screen's objects are built in a file of
// their own (a partial of this class); Build does what loading the scene does in Unity: all
// objects and fields first, then Awake and OnEnable, then Start on the first frame.
using UnityEngine;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>The UI root that every screen hangs under.</summary>
        public Transform Canvas { get; private set; }

        public static MainScene Build()
        {
            MainScene scene = new MainScene();
            EngineHost.BuildScene(scene.BuildAll);
            return scene;
        }

        void BuildAll()
        {
            Canvas = SceneKit.Obj("Canvas").transform;
            BuildCore();
            BuildPopups();
            BuildStore();
            BuildShelf();
            BuildEditor();
            BuildGallery();
            BuildSettings();
        }

        partial void BuildCore();
        partial void BuildPopups();
        partial void BuildStore();
        partial void BuildShelf();
        partial void BuildEditor();
        partial void BuildGallery();
        partial void BuildSettings();
    }
}
