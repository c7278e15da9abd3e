/*
 * Stand-in for Unity's uGUI (UnityEngine.UI) and its event system (UnityEngine.EventSystems), plus
 * the engine's Canvas, CanvasGroup, Sprite and Texture types that uGUI draws with. Graphics keep
 * their colour, sprite and flags; layout parts keep their numbers; nothing is drawn or laid out
 * beyond the values the plug-in reads back.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1f;
        public Camera worldCamera;
        public bool overrideSorting;

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent) top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>
        /// Format and mip chain are ignored, and every texture keeps one Color32 per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            Reshape(width, height);
        }

        internal void Reshape(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Coordinates are not clamped or repeated by wrap mode as Unity does. They index the flat
        /// array directly, so an x past the width reads the next row, and anything outside the
        /// array throws.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Does nothing here, because pixels are stored at once. In Unity, changes reach the GPU
        /// only through this call.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // No decoder here: the texture keeps its size and reports the load as not done.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// Pivot, extrude and mesh type are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
    }

    public partial class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, even for a name no shader has, whereas Unity returns null
        /// then.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and z is dropped. Unity does the same only for a null camera and
        /// projects through any other camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// Always succeeds and ignores the camera. Unity casts a ray onto the rect's plane and can
        /// return false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button;
        public Vector2 position;
        public Vector2 pressPosition;
        public Vector2 delta;
        public Vector2 scrollDelta;
        public int clickCount;
        public bool dragging;
        public bool useDragThreshold = true;
        public Camera pressEventCamera;
        public GameObject pointerDrag;
    }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnRectTransformDimensionsChange() { }
        internal void Resized() => OnRectTransformDimensionsChange();
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta) => scrollDelta / 20f;
    }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        private void OnEnable() { if (current == null) current = this; }
        private void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            GameObject was = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Only the first Selectable on each object is told. Unity sends the deselect and
            // select events to every handler on the object.
            if (was != null && was != selected) was.GetComponent<UI.Selectable>()?.OnDeselect(new BaseEventData(this));
            if (selected != null && was != selected) selected.GetComponent<UI.Selectable>()?.OnSelect(new BaseEventData(this));
        }
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement { }

    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material material { get; set; }
        public Canvas canvas => GetComponentInParent<Canvas>();

        // Hands the quad to each mesh effect on the object, as the engine does on a rebuild.
        public virtual void SetVerticesDirty()
        {
            if (gameObject == null) return;
            // The effects run at once on a fresh four-corner quad. Unity marks the graphic dirty
            // and rebuilds its real mesh at the next canvas update, and that mesh can have more
            // vertices, as a sliced image does.
            foreach (BaseMeshEffect effect in gameObject.Parts.FindAll(p => p is BaseMeshEffect).ConvertAll(p => (BaseMeshEffect)p))
                effect.ModifyMesh(new VertexHelper(this));
        }

        public virtual void SetAllDirty() => SetVerticesDirty();
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public sealed class VertexHelper
    {
        private readonly UIVertex[] _quad = new UIVertex[4];

        internal VertexHelper(Graphic graphic)
        {
            Rect r = graphic.rectTransform.rect;
            Color32 c = graphic.color;
            _quad[0] = new UIVertex { position = new Vector3(r.xMin, r.yMin, 0f), color = c };
            _quad[1] = new UIVertex { position = new Vector3(r.xMin, r.yMax, 0f), color = c };
            _quad[2] = new UIVertex { position = new Vector3(r.xMax, r.yMax, 0f), color = c };
            _quad[3] = new UIVertex { position = new Vector3(r.xMax, r.yMin, 0f), color = c };
        }

        public int currentVertCount => _quad.Length;
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _quad[i];
        public void SetUIVertex(UIVertex vertex, int i) => _quad[i] = vertex;
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => (RectTransform)transform;
        protected readonly List<RectTransform> rectChildren = new List<RectTransform>();
        private readonly float[] _min = new float[2], _preferred = new float[2], _flexible = new float[2];

        public float minWidth => _min[0];
        public float preferredWidth => _preferred[0];
        public float minHeight => _min[1];
        public float preferredHeight => _preferred[1];

        // Lists the active children that layout counts.
        public virtual void CalculateLayoutInputHorizontal()
        {
            rectChildren.Clear();
            foreach (Transform child in transform)
            {
                if (!child.gameObject.activeInHierarchy) continue;
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                rectChildren.Add((RectTransform)child);
            }
        }

        public virtual void CalculateLayoutInputVertical() { }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            _min[axis] = totalMin;
            _preferred[axis] = totalPreferred;
            _flexible[axis] = totalFlexible;
        }

        protected float GetTotalPreferredSize(int axis) => _preferred[axis];

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            Vector2 place = rect.anchoredPosition, scale = rect.sizeDelta;
            // The pivot is ignored, so the child's position equals pos and it lands right only
            // with a top-left pivot. Unity offsets the position by size times pivot.
            if (axis == 0) { place.x = pos; scale.x = size; } else { place.y = -pos; scale.y = size; }
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = place;
            rect.sizeDelta = scale;
        }

        /// <summary>
        /// Empty here, whereas Unity queues a layout rebuild.
        /// </summary>
        protected void SetDirty() { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : UIBehaviour { }

    public static class LayoutRebuilder
    {
        // Runs the layout groups below the rect, deepest first, so their numbers are fresh.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (Transform child in layoutRoot)
                if (child.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate((RectTransform)child);
            LayoutGroup group = layoutRoot.GetComponent<LayoutGroup>();
            if (group == null || !group.isActiveAndEnabled) return;
            // Each group runs all four steps in turn, children first. Unity instead calculates
            // horizontally bottom-up, then sets horizontally top-down, and only then runs the
            // vertical pass the same way. Results can therefore differ when a child's size depends
            // on what its parent sets.
            group.CalculateLayoutInputHorizontal();
            group.SetLayoutHorizontal();
            group.CalculateLayoutInputVertical();
            group.SetLayoutVertical();
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, 1);

        // The largest answer of the rect's layout parts, as the engine takes it.
        private static float Preferred(RectTransform rect, int axis)
        {
            float best = 0f;
            foreach (Component part in rect.gameObject.Parts)
            {
                float min = -1f, preferred = -1f;
                if (part is LayoutElement element)
                {
                    if (element.ignoreLayout) continue;
                    min = axis == 0 ? element.minWidth : element.minHeight;
                    preferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                }
                else if (part is LayoutGroup group)
                {
                    min = axis == 0 ? group.minWidth : group.minHeight;
                    preferred = axis == 0 ? group.preferredWidth : group.preferredHeight;
                }
                else if (part is TMPro.TMP_Text text)
                {
                    Vector2 size = text.GetPreferredValues(text.text);
                    preferred = axis == 0 ? size.x : size.y;
                }
                best = Math.Max(best, Math.Max(min, preferred));
            }
            return best;
        }
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; }
        public Navigation navigation { get; set; }
        public bool interactable { get; set; } = true;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _calls = new List<Action<T>>();
        public void AddListener(Action<T> call) => _calls.Add(call);
        public void RemoveListener(Action<T> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T value) { foreach (Action<T> call in _calls.ToArray()) call(value); }
    }
}
