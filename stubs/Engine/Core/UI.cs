// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): the
// components keep their state and fire their events, nothing is drawn. A scene's inspector wiring
// of an event is a persistent listener (AddPersistentListener, not Unity), which Instantiate
// points at the copy; listeners added by code at run time are not copied, as in Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events keep inspector-wired and code-added delegates in two lists and call them in that
    /// order. The Toggle, Slider and InputField setters fire onValueChanged only when the stored
    /// value changes.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal List<Delegate> persistent = new List<Delegate>();
        internal List<Delegate> runtime = new List<Delegate>();

        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy.persistent = persistent.ConvertAll(d => Cloner.Remap(d, map));
            return copy;
        }

        protected void InvokeAll(params object[] args)
        {
            List<Delegate> all = new List<Delegate>(persistent);
            all.AddRange(runtime);
            // DynamicInvoke wraps a listener's exception in a TargetInvocationException, where
            // Unity calls listeners directly and the original exception surfaces.
            foreach (Delegate d in all) d.DynamicInvoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { runtime.Add(call); }

        /// <summary>Not Unity: what wiring the event in the scene's inspector does.</summary>
        public void AddPersistentListener(UnityAction call) { persistent.Add(call); }

        public void Invoke() { InvokeAll(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void RemoveListener(UnityAction<T0> call) { runtime.Remove(call); }

        /// <summary>Not Unity: what wiring the event in the scene's inspector does.</summary>
        public void AddPersistentListener(UnityAction<T0> call) { persistent.Add(call); }

        public void Invoke(T0 arg0) { InvokeAll(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() { return isActiveAndEnabled; }
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        public int pixelDragThreshold { get; set; } = 10;
    }

    public class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultGraphicMaterial;
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected Material m_Material;

        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }

        /// <summary>The material set on it, else the shared default UI material, as in Unity.</summary>
        public virtual Material material
        {
            get { return m_Material ?? (defaultGraphicMaterial ?? (defaultGraphicMaterial = new Material(Shader.Find("UI/Default")))); }
            set { m_Material = value; }
        }

        /// <summary>
        /// Unity normally returns its built-in white texture here, and Image does so too when it
        /// has no sprite; this stub gives null in both cases.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }

        /// <summary>The alpha the CanvasRenderer fades to; not the colour's alpha.</summary>
        public float CrossFadeTarget { get; private set; } = 1f;

        /// <summary>
        /// The target is set at once, ignoring duration and ignoreTimeScale, where Unity tweens the
        /// CanvasRenderer's alpha over the duration.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { CrossFadeTarget = alpha; }
        public virtual void SetLayoutDirty() { }
        public virtual void SetNativeSize() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        float fill = 1f;
        public Sprite sprite { get; set; }
        public float fillAmount { get { return fill; } set { fill = Mathf.Clamp01(value); } }
        public override Texture mainTexture { get { return sprite != null ? sprite.texture : null; } }

        public override void SetNativeSize()
        {
            // Unity divides the sprite's size by pixelsPerUnit and first sets anchorMax to
            // anchorMin. This stub copies the pixel size and leaves the anchors alone.
            if (sprite != null) rectTransform.sizeDelta = sprite.rect.size;
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override void SetNativeSize()
        {
            // Unity scales the texture size by uvRect's width and height and collapses the
            // anchors. This stub uses the full texture size only.
            if (texture != null) rectTransform.sizeDelta = new Vector2(texture.width, texture.height);
        }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A tap: runs onClick when the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float current;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers does not re-clamp the current value here, as
        /// Unity's setters do.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        /// <summary>Clamped to minValue..maxValue; a change fires onValueChanged.</summary>
        public virtual float value
        {
            get { return current; }
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (current == v) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        string current = "";
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        /// <summary>The label that shows the text.</summary>
        public Text textComponent { get; set; }

        public string text
        {
            get { return current; }
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (current == v) return;
                current = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public Vector2 velocity { get; set; }
        public bool inertia { get; set; } = true;

        public virtual void StopMovement() { velocity = Vector2.zero; }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public class CanvasScaler : UIBehaviour { }
}
