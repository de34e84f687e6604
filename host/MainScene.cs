// Not Unity: the game's main scene written in code. Each screen's objects are built in a file of
// their own (a partial of this class); Build does what loading the scene does in Unity: all
// objects and fields first, then Awake and OnEnable, then Start on the first frame.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>The UI root that every screen hangs under.</summary>
        public Transform Canvas { get; private set; }

        /// <summary>The scene's name in the build, as UnLoadAssets loads it.</summary>
        public const string Name = "Portrait";

        /// <summary>The scene built last: SceneManager.LoadScene(Name) builds it again.</summary>
        public static MainScene Current { get; private set; }

        public static MainScene Build()
        {
            EngineHost.SceneBuilder = name => name == Name ? Load : (Action)null;
            EngineHost.BuildScene(Load);
            return Current;
        }

        /// <summary>Builds the main scene inside a scene load.</summary>
        static void Load()
        {
            Current = new MainScene();
            Current.BuildAll();
        }

        void BuildAll()
        {
            Canvas = SceneKit.Obj("Canvas").transform;
            BuildSettings();
            BuildCore();
            BuildPopups();
            BuildStore();
            BuildShelf();
            BuildEditor();
            BuildGallery();
        }

        /// <summary>A component on a new object, its serialized fields as a loaded scene leaves them.</summary>
        static T Script<T>(string name, Transform parent = null, bool active = true) where T : Component
        {
            return SceneKit.Add<T>(name, parent, active).Fill();
        }

        /// <summary>A static text, translated by AutoTranslate from the object's name.</summary>
        static void Label(Component parent, string key)
        {
            SceneKit.Add<Text>(key, parent.transform).gameObject.AddComponent<AutoTranslate>();
        }

        /// <summary>A button whose click runs the handler, as the inspector wires it.</summary>
        static Button Btn(Component parent, string name, UnityAction click, bool active = true)
        {
            Button button = SceneKit.Add<Button>(name, parent.transform, active);
            button.onClick.AddPersistentListener(click);
            return button;
        }

        static Sprite Blank(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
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
