/*
 * Shows stacked join and leave notices on an overlay canvas that is built the first time a notice
 * is shown and kept across scene loads. Show hands the name to Add, which reuses a pooled card or
 * builds one, measures it, and puts it at the bottom of the stack. Update ages each card, drives
 * its fade and sideways drift, returns expired cards to the pool, and eases every card toward its
 * stacked height. Every half second FindSpot re-reads where the money block sits on screen, using
 * field references resolved once by Learn. The host deactivates itself when no card remains, which
 * stops Update until the next notice.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KingFishersIslandTools.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
///     "Player X joined/left", stacked above the money block rather than under it.
///     Peak holds about three and a half seconds. The stack settles toward the money block
///     (MoneyUI's moneyTextHolder / euroTextHolder read from screen points) on its own
///     canvas, falling back to a fixed spot when that block cannot be read.
/// </summary>
internal sealed class Notices : MonoBehaviour
{
    /// <summary>
    /// When a fifth notice arrives, the oldest is retired at once.
    /// </summary>
    private const int Most = 4;
    /// <summary>
    /// A card fades in over InTime, holds until Stay, then fades over OutTime, so it is retired at
    /// 3.9 seconds.
    /// </summary>
    private const float Stay = 3.5f;
    private const float InTime = 0.35f;
    private const float OutTime = 0.4f;
    private const float Spacing = 8f;
    private const float AboveMoney = 28f;
    private const float NameWidth = 260f;
    private const float LookEvery = 0.5f;
    /// <summary>
    /// The easing rate per second; at 60 fps the per-frame easing share is 1 - e^(-14/60), about
    /// 0.21.
    /// </summary>
    private const float Glide = 14f;
    private const int SortOrder = 29990;

    private static readonly Vector2 Fallback = new(46f, 220f);
    /// <summary>
    /// Shared buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static Notices _self;
    /// <summary>
    /// Set even when the lookup fails, so the fields are resolved, or the failure logged, only once
    /// per process.
    /// </summary>
    private static bool _learned;
    private static AccessTools.FieldRef<MoneyUI, RectTransform> _dollarBox;
    private static AccessTools.FieldRef<MoneyUI, RectTransform> _euroBox;
    private static AccessTools.FieldRef<MoneyUI, CanvasGroup> _euroFade;
    private readonly List<Card> _shown = new(Most);
    private readonly List<Card> _spare = new(Most);
    private RectTransform _canvas;
    private MoneyUI _money;
    private Vector2 _spot;
    /// <summary>
    /// FindSpot writes the target, and Update eases _spot toward it.
    /// </summary>
    private Vector2 _spotWanted;
    private float _look;

    internal static void Show(bool joined, string name)
    {
        // Create can fail and leave _self null, and then the notice is dropped.
        if (_self == null) Create();
        if (_self != null) _self.Add(joined, name);
    }

    internal static void Clear()
    {
        if (_self != null) _self.Empty();
    }

    private static void Create()
    {
        try
        {
            // Layer 5 is Unity's built-in UI layer.
            GameObject host = new("King Fisher's Island Tools Notices") { layer = 5 };
            DontDestroyOnLoad(host);
            Canvas canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortOrder;
            CanvasScaler scaler = host.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All positions below are in units of this 1920x1080 reference, blending width and
            // height equally.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = .5f;
            _self = host.AddComponent<Notices>();
            _self._canvas = (RectTransform)host.transform;
            host.SetActive(false);
        }
        catch (Exception e)
        {
            IslandPlugin.Log.LogError("Notices could not be built: " + e);
            if (_self != null)
            {
                Destroy(_self.gameObject);
                _self = null;
            }
        }
    }

    private void OnDestroy()
    {
        if (_self == this) _self = null;
    }

    private void Add(bool joined, string name)
    {
        // An inactive host means no card is visible, so this notice starts a fresh stack that
        // snaps into place instead of gliding.
        bool first = !gameObject.activeSelf;
        if (first) gameObject.SetActive(true);
        // A single retire is enough because the count never goes above Most.
        if (_shown.Count >= Most) Retire(_shown[0]);

        Card card = _spare.Count > 0 ? Take() : Build();
        Words words = Words.Current;
        card.Icon.sprite = Art.Picture(joined ? "wave" : "door");
        card.Name.text = name ?? string.Empty;
        // Caps the name's width, so a name measuring 340 units gets 260.
        card.NameSize.preferredWidth = Mathf.Min(NameWidth, card.Name.GetPreferredValues(card.Name.text).x);
        card.Word.text = Art.Safe(joined ? words.Joined : words.Left);
        card.Word.color = joined ? Palette.Green : Palette.Red;
        card.Age = 0f;
        card.Fade.alpha = 0f;
        card.Rect.gameObject.SetActive(true);
        card.Rect.SetAsLastSibling();
        // Forces the size fitter to run now, so the height read next matches this card's new text.
        LayoutRebuilder.ForceRebuildLayoutImmediate(card.Rect);
        card.Height = card.Rect.rect.height;
        card.Y = 0f;
        _shown.Add(card);

        if (first)
        {
            FindSpot();
            _spot = _spotWanted;
        }
        // On a fresh stack, cards are placed exactly. Otherwise a share of 0 leaves older cards
        // where they are, so Update slides them up over later frames.
        Arrange(first ? 1f : 0f, first);
        Show(card);
    }

    private Card Take()
    {
        // Taking from the end avoids shifting the list.
        Card card = _spare[_spare.Count - 1];
        _spare.RemoveAt(_spare.Count - 1);
        return card;
    }

    private Card Build()
    {
        Card card = new();
        card.Rect = Make.Node("Notice", _canvas);
        // A bottom-left anchor and pivot make anchoredPosition the card's corner measured from the
        // canvas's bottom-left, the frame FindSpot produces.
        card.Rect.anchorMin = card.Rect.anchorMax = Vector2.zero;
        card.Rect.pivot = Vector2.zero;
        Make.Row(card.Rect, Spacing, Make.Pad(12, 16, 8, 8), TextAnchor.MiddleLeft);
        ContentSizeFitter fit = card.Rect.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        card.Fade = card.Rect.gameObject.AddComponent<CanvasGroup>();
        card.Fade.blocksRaycasts = false;
        card.Fade.interactable = false;
        Image shade = Make.Layer("Shade", card.Rect, Art.Haze(20, 14), Palette.Alpha(Color.black, .35f));
        // The shadow reaches 14 units left, 22 down, 14 right and 6 up past the card.
        shade.rectTransform.offsetMin = new Vector2(-14, -22);
        shade.rectTransform.offsetMax = new Vector2(14, 6);
        Make.Layer("Back", card.Rect, Art.Box(20, 0f), Palette.Alpha(Palette.Panel, .86f));
        Image rim = Make.Layer("Rim", card.Rect, Art.Box(21, 1f), Palette.Alpha(Palette.PanelEdge, .18f));
        rim.rectTransform.offsetMin = new Vector2(-1, -1);
        rim.rectTransform.offsetMax = new Vector2(1, 1);
        card.Icon = Make.Paint(Make.Node("Icon", card.Rect), null, Color.white, false);
        Make.Size(card.Icon, 20f, 20f);
        card.Name = Make.Text("Name", card.Rect, 15f, Color.white, true,
            TextAlignmentOptions.Left | TextAlignmentOptions.Bottom);
        // Names are shown literally, so a name containing tags is not styled.
        card.Name.richText = false;
        card.NameSize = Make.Size(card.Name);
        card.Word = Make.Text("Word", card.Rect, 15f, Palette.Green, true,
            TextAlignmentOptions.Left | TextAlignmentOptions.Bottom);
        card.Word.overflowMode = TextOverflowModes.Overflow;
        return card;
    }

    private void Retire(Card card)
    {
        // The card object is kept, only hidden, and goes back to the pool for Take.
        _shown.Remove(card);
        card.Rect.gameObject.SetActive(false);
        _spare.Add(card);
    }

    private void Empty()
    {
        // Runs backwards because Retire removes from _shown.
        for (int i = _shown.Count - 1; i >= 0; i--) Retire(_shown[i]);
        // Forces FindSpot to search for the money block again.
        _money = null;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        // Unscaled time keeps notices moving while the game's time scale is changed, and the 0.1
        // cap keeps a long hitch from skipping a card's whole fade.
        float dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
        _look -= dt;
        if (_look <= 0f) FindSpot();
        // Frame-rate independent easing: dt 0.1 gives 1 - e^(-1.4), about 0.75.
        float glide = 1f - Mathf.Exp(-dt * Glide);
        _spot = Vector2.Lerp(_spot, _spotWanted, glide);
        for (int i = _shown.Count - 1; i >= 0; i--)
        {
            Card card = _shown[i];
            card.Age += dt;
            if (card.Age >= Stay + OutTime) Retire(card);
            else Show(card);
        }
        if (_shown.Count == 0)
        {
            gameObject.SetActive(false);
            return;
        }
        Arrange(glide, false);
    }

    private void Arrange(float share, bool jump)
    {
        float y = 0f;
        // The newest card sits at offset 0 and each older one above it. With cards 40 tall, the
        // second newest targets 48 and the third 96.
        for (int i = _shown.Count - 1; i >= 0; i--)
        {
            Card card = _shown[i];
            card.Y = jump ? y : Mathf.Lerp(card.Y, y, share);
            Vector2 p = card.Rect.anchoredPosition;
            // Only y is written here; Show sets x.
            p.y = _spot.y + card.Y;
            card.Rect.anchoredPosition = p;
            y += card.Height + Spacing;
        }
    }

    private void Show(Card card)
    {
        float drop;
        if (card.Age < InTime)
        {
            // Alpha is clamped, while the slide uses the raw curve value, starting the card up to
            // 18 units left of the spot.
            float rise = Curve.Spring.At(card.Age / InTime);
            card.Fade.alpha = Mathf.Clamp01(rise);
            drop = -18f * (1f - rise);
        }
        else if (card.Age < Stay)
        {
            card.Fade.alpha = 1f;
            drop = 0f;
        }
        else
        {
            // While fading out, the card drifts up to 10 units left.
            float gone = Curve.EaseIn.At((card.Age - Stay) / OutTime);
            card.Fade.alpha = 1f - gone;
            drop = -10f * gone;
        }
        card.Rect.anchoredPosition = new Vector2(_spot.x + drop, card.Rect.anchoredPosition.y);
    }

    private void FindSpot()
    {
        // The timer is reset first, so an early return also waits half a second before the next
        // try.
        _look = LookEvery;
        // The fixed spot stays unless every step below succeeds.
        _spotWanted = Fallback;
        try
        {
            Learn();
            if (_dollarBox == null) return;
            if (_money == null) _money = FindAnyObjectByType<MoneyUI>();
            if (_money == null || !_money.isActiveAndEnabled) return;
            RectTransform box = _dollarBox(_money);
            RectTransform other = _euroBox(_money);
            CanvasGroup euroFade = _euroFade(_money);
            if (box == null) return;
            Canvas own = box.GetComponentInParent<Canvas>();
            if (own == null) return;
            Canvas root = own.rootCanvas;
            // Screen-space overlay canvases need a null camera for screen conversion.
            Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            box.GetWorldCorners(Corners);
            // Together these give the box's left edge and top edge.
            Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(camera, Corners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, Corners[1]);
            // count the euro block only while it is actually on screen
            if (other != null && other.gameObject.activeInHierarchy
                && (euroFade == null || euroFade.alpha > .01f))
            {
                other.GetWorldCorners(Corners);
                Vector2 shelf = RectTransformUtility.WorldToScreenPoint(camera, Corners[1]);
                // The stack clears whichever of the two blocks reaches higher.
                topRight.y = Mathf.Max(topRight.y, shelf.y);
            }
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _canvas, new Vector2(topLeft.x, topRight.y), null, out Vector2 local))
            {
                Rect area = _canvas.rect;
                // Converts from the canvas pivot to its bottom-left corner, plus a 28-unit gap.
                // With a centred 1920-wide canvas, local x of -800 gives 160.
                _spotWanted = new Vector2(local.x - area.xMin, local.y - area.yMin + AboveMoney);
            }
        }
        catch (Exception)
        {
            _spotWanted = Fallback;
        }
    }

    private static void Learn()
    {
        if (_learned) return;
        // Set before the attempt, so a failure is not retried.
        _learned = true;
        try
        {
            _dollarBox = AccessTools.FieldRefAccess<MoneyUI, RectTransform>("_moneyTextHolder");
            _euroBox = AccessTools.FieldRefAccess<MoneyUI, RectTransform>("_euroTextHolder");
            _euroFade = AccessTools.FieldRefAccess<MoneyUI, CanvasGroup>("_euroTextGroup");
        }
        catch (Exception e)
        {
            // Clearing this one is enough, since FindSpot checks it before using the other two.
            _dollarBox = null;
            IslandPlugin.Log.LogWarning("Money block not found; notices use a fixed spot: " + e.Message);
        }
    }

    /// <summary>
    /// Card is a pooled notice: Y is its eased offset above the spot, and Height is measured once
    /// in Add.
    /// </summary>
    private sealed class Card
    {
        internal RectTransform Rect;
        internal CanvasGroup Fade;
        internal Image Icon;
        internal TextMeshProUGUI Name;
        internal TextMeshProUGUI Word;
        internal LayoutElement NameSize;
        internal float Age;
        internal float Y;
        internal float Height;
    }
}
