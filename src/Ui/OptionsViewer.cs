/*
 * Builds and runs one overlay window, kept as a single static instance, that holds option
 * switches, world actions, a player roster and a save list, all made in code on a screen-space
 * canvas of its own. Show creates the window on first use and opens it. While it is open, Update
 * drives the animations, key capture, the size spring and the timers, and Poll re-reads the game
 * every 0.3 s or as soon as something marks it dirty. A change of stage (title, joined, running)
 * rearranges which tabs and rows exist, and Relabel rewrites every text when the language changes.
 * Place, size, shape and lock go to preferences when a drag ends or a choice is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Features;
using TMPro;

namespace KingFishersIslandTools.Ui
{
    /// <summary>One window for the mod: options, world, players and server tabs.
    /// Opened with the key set in the language box.</summary>
    internal sealed class OptionsViewer : MonoBehaviour
    {
        /// <summary>
        /// Smallest panel width, in the panel's own units before scaling. Build, Shape and
        /// ApplyWidth all raise narrower values to it, and StandardShape resets to it, so a saved
        /// width of 300 comes back as 460.
        /// </summary>
        private const float NarrowestWidth = 460f;
        /// <summary>
        /// Home corner used by PutBack, measured from the canvas's top-left with top counted
        /// downward. TallestPanel also subtracts HomeLeft from the canvas height, so a canvas 1080
        /// high leaves 1040 units for the scaled panel.
        /// </summary>
        private const float HomeLeft = 40f;
        private const float HomeTop = 60f;
        /// <summary>
        /// Bounds of the panel scale. Build clamps the saved size into them and Resize clamps each
        /// request, so a stored 2.0 opens at 1.15.
        /// </summary>
        private const float SmallestSize = 0.6f;
        private const float LargestSize = 1.15f;
        /// <summary>
        /// Seconds of unscaled time between regular Poll calls. Setting _dirty makes the next frame
        /// poll early anyway.
        /// </summary>
        private const float PollEvery = 0.3f;
        /// <summary>
        /// How long the boat button shows its done text after BoatCalled, before CountDown puts the
        /// Bring label back.
        /// </summary>
        private const float DoneTime = 1.2f;
        /// <summary>
        /// How long a refused key message stays before CountDown shows the normal key state again.
        /// </summary>
        private const float RefusedTime = 2.2f;
        /// <summary>
        /// Sorting order of the overlay canvas. A higher order draws above overlay canvases with
        /// lower numbers.
        /// </summary>
        private const int SortOrder = 30000;

        /// <summary>
        /// Scale presets behind the S, M and L buttons, matched to SizeNames by index.
        /// ShowSizeChoice marks the one within 0.005 of the target scale.
        /// </summary>
        private static readonly float[] Sizes = { 0.72f, 0.86f, 1f };

        private static readonly string[] SizeNames = { "S", "M", "L" };
        /// <summary>
        /// Seat count labels built once by the static constructor, indexed by the number of players
        /// shown.
        /// </summary>
        private static readonly string[] Seated;

        /// <summary>
        /// Sorts saves by LastSave in descending order. Comparing b to a instead of a to b reverses
        /// the usual order, so a later save comes first.
        /// </summary>
        private static readonly Comparison<SaveManager.ServerSaveObject> NewestFirst =
            (a, b) => b.LastSave.CompareTo(a.LastSave);

        /// <summary>
        /// Fills Seated with Seats + 1 strings, "0 / 8" through "8 / 8", so RefreshPlayers can
        /// reuse them instead of building a string each time the count changes.
        /// </summary>
        static OptionsViewer()
        {
            Seated = new string[Seats + 1];
            for (int a = 0; a <= Seats; a++)
            {
                Seated[a] = a + " / " + Seats;
            }
        }

        /// <summary>
        /// The one instance, set by Create and cleared in OnDestroy. Every static entry point
        /// checks it before use.
        /// </summary>
        private static OptionsViewer _self;

        /// <summary>
        /// True between Open and Close. Both return early when the flag already has the wanted
        /// value, so a repeated call does nothing.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Tells the next Update to poll at once, and tells Poll to redraw the option states and
        /// the current save name. Open, a stage change, a language change and the session event all
        /// set it.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set by the language event. Update does not run while the window object is inactive, so
        /// Open also checks and clears it before showing.
        /// </summary>
        private bool _wordsDirty;
        /// <summary>
        /// Tells Poll to rebuild the save list. Opening, a stage change, a rename of the open save
        /// and RelabelServer all set it.
        /// </summary>
        private bool _savesDirty;
        /// <summary>
        /// Stage seen by the last Poll. Open resets it to None, so the first Poll either closes the
        /// window or sees a new stage and runs ArrangeStage.
        /// </summary>
        private Stage _stage = Stage.None;
        /// <summary>
        /// Copy of Session.FunctionsOnline, taken only when Poll handles _dirty. Rows, heal chips
        /// and dimming all read this copy, so they agree with each other between dirty polls.
        /// </summary>
        private bool _online;
        private float _poll;
        /// <summary>
        /// Phase of the curtain texture scroll, kept in 0..1. It grows by 1/14 per second, so the
        /// stripe loops every 14 seconds.
        /// </summary>
        private float _drift;
        private float _doneLeft;
        private float _refusedLeft;
        /// <summary>
        /// Which key a running capture is for: true for the viewer's own key, false for the boat
        /// key. ListenForKey and EndCapture both branch on it.
        /// </summary>
        private bool _catchingOpenKey;
        /// <summary>
        /// Seconds left before the logo jump after opening. Open sets it to the slide time so the
        /// fish leaps once the panel has arrived, and ResetTimers clears it.
        /// </summary>
        private float _jumpIn;
        /// <summary>
        /// True while the next key press is taken as a new binding. It also makes Typing true and
        /// keeps ViewerKeyPressed from closing the window.
        /// </summary>
        private bool _capturing;
        /// <summary>
        /// The input field that has the selection. The field's select event sets it; deselect or
        /// ReleaseFocus clears it. Back and Typing read it.
        /// </summary>
        private TMP_InputField _focus;
        /// <summary>
        /// Whether the cursor was unlocked when the window opened, so Close can restore the same
        /// mouse mode.
        /// </summary>
        private bool _cursorWasFree;
        /// <summary>
        /// Event system made by EnsureEvents when the scene had none. Close destroys it; null means
        /// the scene's own system was used.
        /// </summary>
        private GameObject _ownEvents;

        // The canvas, the panel on it and the moving stripe under the header.
        private RectTransform _canvas;
        /// <summary>
        /// The root canvas. Its scale factor turns pointer offsets from screen pixels into canvas
        /// units.
        /// </summary>
        private Canvas _surface;
        private RectTransform _panel;
        private CanvasGroup _panelFade;
        private RawImage _curtain;
        /// <summary>
        /// Runs ShowSlide from 0 to 1 on opening. While it runs, KeepInside leaves the position
        /// alone, and Pick or BeginShape jump it to its end.
        /// </summary>
        private Motion _slide;
        /// <summary>
        /// Runs ShowGlide when a double click on the header sends the panel home.
        /// </summary>
        private Motion _glide;
        /// <summary>
        /// Panel top-left in canvas units, with y counted downward from the top. It is written to
        /// the anchored position as (x, -y) because the panel is anchored and pivoted at its
        /// top-left corner.
        /// </summary>
        private Vector2 _place;
        /// <summary>
        /// Clamped place at the moment the header was picked up. Carry adds each pointer offset to
        /// this start, not to the last frame's position.
        /// </summary>
        private Vector2 _carryFrom;
        /// <summary>
        /// Anchored position the glide starts from, taken before the home place is set.
        /// </summary>
        private Vector2 _glideFrom;
        private bool _carrying;

        // The size and the shape. The frame moves the size towards its target.
        private float _size = 0.86f;
        /// <summary>
        /// Size the spring moves toward, while _size is the scale drawn right now. The width cap
        /// and the preset highlight use the target, so they settle at once while the scale is still
        /// moving.
        /// </summary>
        private float _sizeTarget = 0.86f;
        /// <summary>
        /// Width chosen by the player, in panel units. ApplyWidth draws the smaller of this and the
        /// screen width divided by the target size.
        /// </summary>
        private float _width = NarrowestWidth;
        /// <summary>
        /// Height chosen by dragging a top or bottom edge. A value of 0 makes FitView size the view
        /// to the page instead.
        /// </summary>
        private float _height;
        /// <summary>
        /// True from BeginShape to EndShape. KeepInside waits while it is set, so the drag keeps
        /// control of the position.
        /// </summary>
        private bool _shaping;
        /// <summary>
        /// Sides moved by the current shape drag. Light keeps them lit even after the pointer
        /// leaves the handle.
        /// </summary>
        private Side _shapeSides;
        /// <summary>
        /// Place and unscaled size when the shape drag began. Every Shape call measures from this
        /// start, so rounding does not build up over frames.
        /// </summary>
        private Rect _shapeFrom;

        // How far a grab on the edges reaches out of and into the panel, the corner grabs and the
        // roundness of the panel.
        private const float EdgeOut = 5f;
        /// <summary>
        /// EdgeOut and EdgeIn set how far each edge handle reaches outside and inside the panel.
        /// CornerGrab is the square each corner handle covers, and also the length each edge handle
        /// leaves free at its ends.
        /// </summary>
        private const float EdgeIn = 3f;
        private const float CornerGrab = 12f;
        /// <summary>
        /// Corner radius of the panel boxes. The shine strips are inset by it, so they light only
        /// the straight part of each side.
        /// </summary>
        private const float RimRound = 14f;

        // The logo, the moving pieces on it, the language box and the size buttons.
        private RectTransform _logo;
        private RectTransform _fish;
        private Image _fishImage;
        /// <summary>
        /// Two rings: index 0 where the fish leaves the water, index 1 where it lands.
        /// </summary>
        private Image[] _splashes;
        private Motion _jump;
        private TextMeshProUGUI _languageCaption;
        private KeyCap _openKeyCap;
        /// <summary>
        /// One button per Words.All entry, in the same order. ShowLanguages marks the one equal to
        /// Words.Current.
        /// </summary>
        private LanguageButton[] _languages;
        private CanvasGroup _sizeFade;
        private Tap[] _sizeTaps;
        /// <summary>
        /// Background of each size preset button. ShowSizeChoice gives the chosen one a
        /// green-to-teal blend and makes the rest clear.
        /// </summary>
        private SideBlend[] _sizeBlends;
        private TextMeshProUGUI[] _sizeLabels;
        private Tap _lockTap;
        private Image _lockBack;
        private Image _lockRim;
        private Image _lockIcon;

        // The edge marks and the corner that shows where the size can be dragged.
        private RectTransform _edges;
        /// <summary>
        /// Edge highlight strips in Left, Right, Top, Bottom order, the same order Light tests the
        /// Side bits in.
        /// </summary>
        private Image[] _shines;
        private Image _cornerIcon;
        /// <summary>
        /// Sides of the handle under the pointer, or 0. Light shows them whenever no shape drag is
        /// running.
        /// </summary>
        private Side _hoverSides;

        /// <summary>
        /// Pairs a Words set with the three graphics ShowLanguages recolours for it.
        /// </summary>
        private sealed class LanguageButton
        {
            internal Words Words;
            internal Image Back;
            internal Image Mark;
            internal TextMeshProUGUI Name;
        }

        // The island tag in the header.
        private RectTransform _islandTag;
        private TextMeshProUGUI _islandText;
        private IslandSpot.Kind _shownKind;
        /// <summary>
        /// Together with _shownKind, the island last drawn. ShowIsland(false) skips the redraw
        /// while both still match.
        /// </summary>
        private int _shownNumber = -1;
        /// <summary>
        /// Countdown to the next island check. It restarts at 0.5 s, so the tag is looked up twice
        /// a second rather than every frame.
        /// </summary>
        private float _islandLook;
        /// <summary>
        /// Duration of a full fold, open or shut. ShowChoices shortens it in proportion to the
        /// distance left.
        /// </summary>
        private const float FoldTime = 0.3f;

        // The options tab.
        private Section _forYou;
        private Section _forAll;
        private TextMeshProUGUI _bestNote;
        /// <summary>
        /// Option rows indexed by (int)Row and filled by AddLine. Slots that no row fills stay
        /// null, and every loop over the array skips them.
        /// </summary>
        private readonly OptionLine[] _lines = new OptionLine[19];
        /// <summary>
        /// The Boat row, kept apart because its Active state gates the boat button and the boat key
        /// capture.
        /// </summary>
        private OptionLine _boatLine;
        /// <summary>
        /// Button that calls the boat. Its label swaps to the done text for DoneTime after
        /// BoatCalled.
        /// </summary>
        private Chip _bring;

        // The key the boat is called with.
        private KeyCap _keyCap;
        /// <summary>
        /// Unscaled time the last capture ended, or -1 before any. ViewerKeyPressed ignores presses
        /// within 0.25 s of it, so the press that set the viewer key does not also close the
        /// window.
        /// </summary>
        private float _keyChosenAt = -1f;

        // The cash box.
        private TMP_InputField _amount;
        private Chip _addDollar;
        private Chip _addEuro;
        private Chip _takeDollar;
        private Chip _takeEuro;
        private TextMeshProUGUI _balance;
        /// <summary>
        /// Balance last written. It starts at int.MinValue so the first RefreshBalance always
        /// draws, and Relabel resets the dollar value to force a redraw in the new language.
        /// </summary>
        private int _shownDollars = int.MinValue;
        private int _shownEuros = int.MinValue;
        /// <summary>
        /// Set by Poll only while it handles a stage change, so switches, ticks and folds jump to
        /// their state instead of animating. It is cleared again before that Poll returns.
        /// </summary>
        private bool _instant;

        // The players tab.
        private const int Seats = 8;
        private Section _players;
        private RectTransform _peopleList;
        /// <summary>
        /// Reusable player rows. A row whose player left is hidden and given to the next player
        /// instead of being destroyed.
        /// </summary>
        private readonly List<PlayerLine> _people = new List<PlayerLine>(Seats);
        /// <summary>
        /// Players counted in the last refresh, -1 before the first. LabelTabs adds the count to
        /// the Players tab only once it is 0 or more.
        /// </summary>
        private int _seated = -1;
        /// <summary>
        /// Kick or ban fade-outs still running. RefreshPlayers waits while this is above 0, so a
        /// fading row is not handed to another player.
        /// </summary>
        private int _leavingNow;

        // The server tab.
        private Section _server;
        private GameObject _currentBlock;
        private GameObject _statsDivider;
        private TextMeshProUGUI _currentCaption;
        private TextMeshProUGUI _currentHint;
        private TextMeshProUGUI _savesCaption;
        private TMP_InputField _currentField;
        private Chip _currentRename;
        /// <summary>
        /// Name of the open save as last read, null until read. Typed names are compared to it, and
        /// Back writes it back into the field.
        /// </summary>
        private string _currentSaved;
        /// <summary>
        /// True right after the open save was renamed, so the green confirmation stays until the
        /// typed name changes.
        /// </summary>
        private bool _currentGood;
        private RectTransform _saveList;
        private readonly List<SaveLine> _saveLines = new List<SaveLine>();
        /// <summary>
        /// Scratch list for sorting. FillSaves clears it before and after use, so it holds nothing
        /// between calls.
        /// </summary>
        private readonly List<SaveManager.ServerSaveObject> _saveOrder =
            new List<SaveManager.ServerSaveObject>();
        /// <summary>
        /// Hidden holder for the one rename field while no save row is being edited. CancelEdit
        /// moves the field back here.
        /// </summary>
        private RectTransform _spare;
        private TMP_InputField _editField;
        /// <summary>
        /// Save row being renamed, or null. SaveButton, Back and the edit checks all branch on it.
        /// </summary>
        private SaveLine _editing;
        /// <summary>
        /// Name a save was just renamed to. The next FillSaves uses it to put a green note on that
        /// row, then clears it.
        /// </summary>
        private string _renamedTo;

        // The four tabs on the title.
        private const int TabCount = 4;

        /// <summary>
        /// Tab buttons indexed by (int)Tab.
        /// </summary>
        private readonly TabButton[] _tabs = new TabButton[TabCount];

        // The tabs, the pages behind them, and the bar that slides under the chosen one.
        private RectTransform _tabBar;
        private RectTransform _track;
        private RectTransform _pill;
        /// <summary>
        /// Pill start and end, packed as (left x, width) rather than a position, so ShowPill can
        /// animate both from one vector.
        /// </summary>
        private Motion _pillMove;
        private Vector2 _pillFrom;
        private Vector2 _pillTo;
        private RectTransform _view;
        /// <summary>
        /// Layout size of the view. FitView writes its minimum and preferred height whenever the
        /// height changes.
        /// </summary>
        private LayoutElement _viewSize;
        private SmoothScroll _scroll;
        private Motion _switch;
        /// <summary>
        /// Pages and their fade groups, indexed by (int)Tab and made in BuildView.
        /// </summary>
        private readonly RectTransform[] _pages = new RectTransform[TabCount];
        private readonly CanvasGroup[] _pageFades = new CanvasGroup[TabCount];
        /// <summary>
        /// Index of the page shown, -1 while closed or before the first switch. At -1, Switch shows
        /// the next page without a cross-fade.
        /// </summary>
        private int _page = -1;
        /// <summary>
        /// Page fading out during a switch, -1 otherwise. FinishSwitch hides it and restores its
        /// alpha and raycast blocking.
        /// </summary>
        private int _leaving = -1;
        private Tab _tab;
        /// <summary>
        /// Last progress passed to ShowSwitch. FitView uses it to ease the view height over the
        /// same switch.
        /// </summary>
        private float _switchAt = 1f;
        /// <summary>
        /// View height when a switch began, the start value of FitView's height blend.
        /// </summary>
        private float _heightFrom;

        private const float SwitchTime = 0.35f;
        private const float PageTime = 0.26f;
        /// <summary>
        /// Share of a page switch spent fading out the old page. The new page fades in over the
        /// remaining 0.7.
        /// </summary>
        private const float OutShare = 0.3f;
        private const float ScreenEdge = 20f;
        /// <summary>
        /// Smallest view height. Shape drags and FitView both keep the view at least this tall.
        /// </summary>
        private const float LowestView = 160f;

        // The world tab.
        private const int AmountDigits = 4;
        private const float ResultTime = 2.2f;

        /// <summary>
        /// World rows indexed by (int)Act. The foreach loops over it read every slot without a null
        /// check, so BuildWorld has to fill all eight.
        /// </summary>
        private readonly WorldLine[] _world = new WorldLine[8];
        private Section _fishPart;
        private Section _gullPart;
        private Section _weaponPart;
        private Section _boatPart;
        private TextMeshProUGUI _amountName;
        private TextMeshProUGUI _amountNote;
        private TextMeshProUGUI _amountAll;
        private TMP_InputField _bringAmount;

        /// <summary>
        /// Also false when building failed, because _self stays null then.
        /// </summary>
        internal static bool IsOpen => _self != null && _self._open;

        // Typing in one of the fields or catching a key. The mod's keys have to keep out of the game then.
        internal static bool Typing => IsOpen && (_self._capturing || _self._focus != null);

        /// <summary>
        /// Builds the viewer on first use. Create leaves _self null if building throws, which is
        /// why _self is checked again before opening.
        /// </summary>
        internal static void Show()
        {
            if (_self == null)
            {
                Create();
            }

            if (_self != null)
            {
                _self.Open();
            }
        }

        internal static void Shut()
        {
            if (IsOpen)
            {
                _self.Close();
            }
        }

        /// <summary>
        /// Routes Escape to Back, which undoes one step per call.
        /// </summary>
        internal static void StepBack()
        {
            if (IsOpen)
            {
                _self.Back();
            }
        }

        /// <summary>
        /// Closes the window on the viewer key, but not during a key capture and not within 0.25 s
        /// after a capture ends, so the press that just set the key does not also close the window.
        /// </summary>
        internal static void ViewerKeyPressed()
        {
            if (IsOpen && !_self._capturing && Time.unscaledTime - _self._keyChosenAt > 0.25f)
            {
                _self.Close();
            }
        }

        /// <summary>
        /// Called once the boat has been summoned. It changes the button only when the window is
        /// open.
        /// </summary>
        internal static void BoatCalled()
        {
            if (IsOpen)
            {
                _self.ShowBoatDone();
            }
        }

        // ---------- building ----------

        private static void Create()
        {
            // Makes the root object with its canvas, scaler and raycaster, builds the panel, and
            // leaves the root inactive until Open. If any step throws, the error is logged and the
            // half-built viewer destroyed, so a later Show starts again from scratch.
            try
            {
                GameObject root = new("King Fisher's Island Tools Options Viewer");
                // Kept across scene loads, so the viewer survives moving between the title and a
                // world.
                DontDestroyOnLoad(root);
                // Layer 5 is Unity's built-in UI layer.
                root.layer = 5;

                // Its own canvas, up top, so nothing else can land on top of it.
                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SortOrder;

                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                // Scales against a 1920×1080 reference, weighting width and height equally. At
                // 3840×2160 the scale factor is 2.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;

                // Lets the canvas receive pointer events. Without it no button or drag on the
                // panel would respond.
                root.AddComponent<GraphicRaycaster>();

                _self = root.AddComponent<OptionsViewer>();
                // Assigned before Build because Carry and Shape read this canvas's scale factor.
                _self._surface = canvas;
                _self.Build(root.transform as RectTransform);
                // Left inactive: Open switches it on, and Update only runs while it is active.
                root.SetActive(false);
            }
            catch (Exception error)
            {
                IslandPlugin.Log.LogError("Options Viewer could not be built: " + error);
                if (_self != null)
                {
                    // Destroying the root also removes this component. _self is cleared so IsOpen
                    // reads false.
                    Destroy(_self.gameObject);
                    _self = null;
                }
            }
        }

        /// <summary>
        /// Builds the whole panel. Order matters: BuildView must make the pages before the tab
        /// contents are added to them, the scroller is built after the pages are filled, and the
        /// edge handles are added after the other panel children. Saved place, size, width, height
        /// and lock are then read back from preferences.
        /// </summary>
        private void Build(RectTransform canvas)
        {
            _canvas = canvas;
            // Both handlers only set flags, so the work happens on a later frame. OnDestroy
            // removes both.
            Words.Changed += OnWordsChanged;
            Session.Changed += OnIslandChanged;

            _panel = Make.Node("Panel", canvas);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0f, 1f);
            _panel.pivot = new Vector2(0f, 1f);
            // Anchored and pivoted at the top-left, so anchoredPosition is (left, -top) from the
            // canvas's top-left corner.
            _panel.sizeDelta = new Vector2(NarrowestWidth, 0f);
            Make.Column(_panel, 0f, null);

            // The panel's height follows its content, so FitView sets it indirectly through the
            // view's preferred height.
            ContentSizeFitter fit = _panel.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Faded as a whole when it opens.
            _panelFade = _panel.gameObject.AddComponent<CanvasGroup>();

            // Behind the panel, so it reads as dropped onto the game and not laid over it.
            Image shade = Make.Layer("Shade", _panel, Art.Haze(RimRound, 26f), Palette.Shadow);
            // The shadow reaches 26 units to each side, 44 below and 8 above, so it falls mostly
            // under the panel.
            shade.rectTransform.offsetMin = new Vector2(-26f, -44f);
            shade.rectTransform.offsetMax = new Vector2(26f, 8f);
            // A raycast target over the whole panel, so clicks on empty areas land on the panel
            // instead of passing to anything beneath.
            Make.Layer("Back", _panel, Art.Box(RimRound, 0f), Palette.Panel).raycastTarget = true;
            // One unit larger than the back on every side, drawn as an outline.
            Image rim = Make.Layer("Rim", _panel, Art.Box(15f, 1f), Palette.PanelEdge);
            rim.rectTransform.offsetMin = new Vector2(-1f, -1f);
            rim.rectTransform.offsetMax = new Vector2(1f, 1f);

            // An invisible mask in the panel's rounded shape, so the curtain stripe is clipped at
            // the rounded top corners.
            Image clip = Make.Layer("CurtainClip", _panel, Art.Box(RimRound, 0f), Color.white);
            clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            RectTransform curtain = Make.Node("Curtain", clip.rectTransform);
            curtain.anchorMin = new Vector2(0f, 1f);
            curtain.anchorMax = new Vector2(1f, 1f);
            curtain.pivot = new Vector2(0.5f, 1f);
            // Spans the panel's width and reaches 70 units down from the top edge.
            curtain.sizeDelta = new Vector2(0f, 70f);
            _curtain = curtain.gameObject.AddComponent<RawImage>();
            _curtain.texture = Art.Curtain();
            _curtain.color = new Color(1f, 1f, 1f, 0.55f);
            // Decorative only, so it does not take pointer events meant for the header.
            _curtain.raycastTarget = false;

            BuildHeader(_panel);
            BuildTabs(_panel);
            BuildView(_panel);
            BuildOptions(_pages[(int)Tab.Options]);
            BuildWorld(_pages[(int)Tab.World]);
            BuildPlayers(_pages[(int)Tab.Players]);
            BuildServer(_pages[(int)Tab.Server]);
            _scroll.Build();
            BuildLanguages(_panel);
            BuildEdges(_panel);
            Tips.Build(canvas);

            // Callbacks for the opening slide and the home glide.
            _slide = new Motion(ShowSlide);
            _glide = new Motion(ShowGlide);
            // The saved place is used as stored; Inside clamps it wherever it is applied.
            _place = new Vector2(Prefs.Left.Value, Prefs.Top.Value);
            // The saved size sets both the target and the drawn scale, so the first open does not
            // spring from a default size.
            _sizeTarget = Mathf.Clamp(Prefs.Size.Value, SmallestSize, LargestSize);
            _size = _sizeTarget;
            _panel.localScale = new Vector3(_size, _size, 1f);
            _width = Mathf.Max(NarrowestWidth, Prefs.Width.Value);
            // A negative stored height becomes 0, which makes the view follow its page.
            _height = Mathf.Max(0f, Prefs.Height.Value);
            ApplyWidth();
            _locked = Prefs.SizeLocked.Value;
            ShowSizeChoice();
            ShowLock();

            // The panel is kept inside the screen when its own size or the screen's changes.
            _panel.gameObject.AddComponent<SizeWatch>().Changed = KeepInside;
            // A canvas resize can change both the widest allowed panel and the room left, so the
            // width is applied before the place is clamped.
            canvas.gameObject.AddComponent<SizeWatch>().Changed = () => { ApplyWidth(); KeepInside(); };

            // Texts are set only after every part exists, because Relabel touches all of them.
            Relabel();
            for (int a = 0; a < TabCount; a++)
            {
                // Every page starts hidden. _page stays -1 until the first Switch shows one.
                _pages[a].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unhooks both static events, and clears the instance slot only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            Words.Changed -= OnWordsChanged;
            Session.Changed -= OnIslandChanged;
            if (_self == this)
            {
                _self = null;
            }
        }

        private void OnWordsChanged()
        {
            _wordsDirty = true;
        }

        // Arriving and leaving move which lines are reachable. The next look sorts it out.
        private void OnIslandChanged()
        {
            _dirty = true;
        }

        // ---------- opening and closing ----------

        private static Stage CurrentStage()
        {
            // Maps the session to a stage. In a world it is Running when every function is
            // available and Joined otherwise. Outside a world it is Title at the title screen and
            // None anywhere else; with None, Open refuses and Poll closes.
            if (Session.InWorld)
            {
                return Session.AllFunctions ? Stage.Running : Stage.Joined;
            }

            return Session.AtTitle ? Stage.Title : Stage.None;
        }

        /// <summary>
        /// Does nothing if already open or if there is no stage to show. Otherwise it resets the
        /// per-opening state so the first Poll rebuilds everything, activates the object, takes
        /// over input and starts the slide.
        /// </summary>
        private void Open()
        {
            if (_open)
            {
                return;
            }

            if (CurrentStage() == Stage.None)
            {
                return;
            }

            _open = true;
            // None makes the first Poll treat the stage as new, which arranges tabs and lines and
            // picks a page.
            _stage = Stage.None;
            _page = -1;
            // Cleared so ShowCurrentName rewrites the field even when the save name has not
            // changed.
            _currentSaved = null;
            // Makes the first refresh redraw the seat count and the Players tab label.
            _seated = -1;
            _dirty = true;
            _savesDirty = true;
            if (_wordsDirty)
            {
                _wordsDirty = false;
                Relabel();
            }

            gameObject.SetActive(true);

            // An event system has to exist before any click works. InputGuard and the cursor
            // switch follow it.
            EnsureEvents();
            InputGuard.Engage();
            // Read before the mouse is freed for the window, so Close can restore it.
            _cursorWasFree = Cursor.lockState != CursorLockMode.Locked;
            if (Session.InWorld)
            {
                PlayerCamera.ToggleMouse(true);
            }

            // Polled at once so the layout is right before the first frame is drawn.
            Poll();
            // A forced island redraw; the twice-a-second check then restarts from half a second.
            ShowIsland(true);
            _islandLook = 0.5f;

            // The panel slides in; the jump on the logo comes once it is there.
            _panelFade.alpha = 0f;
            // The panel fades in from alpha 0 while the slide brings it from 18 units to the left,
            // over SwitchTime.
            _slide.Play(0f, 1f, SwitchTime, Curve.Spring, null);
            // The jump waits the same SwitchTime, so it starts as the slide ends.
            _jumpIn = SwitchTime;
        }

        /// <summary>
        /// Ends every half-finished interaction before hiding: capture, rename, focus, tooltips,
        /// running motions, page switch and timers. The size spring is settled so the next open
        /// starts at the final scale. Then input and the mouse are handed back, and any event
        /// system the viewer made is removed.
        /// </summary>
        private void Close()
        {
            if (!_open)
            {
                return;
            }

            _open = false;
            EndCapture(null);
            CancelEdit();
            ReleaseFocus();
            Tips.Hide();
            // Finishing every motion leaves each animated part at its end state instead of stopped
            // halfway while hidden.
            Motions.FinishAll();
            FinishSwitch();
            ResetTimers();
            SettleSize();
            for (int a = 0; a < TabCount; a++)
            {
                _pages[a].gameObject.SetActive(false);
            }

            // Back to -1, so the next Open shows its first page without a cross-fade.
            _page = -1;

            gameObject.SetActive(false);
            InputGuard.Release();
            if (Session.InWorld)
            {
                // In a world the cursor stays free if it was free before opening or the game is
                // paused; otherwise it goes back to locked.
                PlayerCamera.ToggleMouse(_cursorWasFree || PauseManager.IsPaused);
            }

            if (_ownEvents != null)
            {
                Destroy(_ownEvents);
                _ownEvents = null;
            }
        }

        // When Escape is pressed while this is open. Anything half done steps back first.
        private void Back()
        {
            // Escape unwinds one layer per press: a key capture first, then a rename, then a
            // focused field, and only then the window.
            if (_capturing)
            {
                EndCapture(null);
                return;
            }

            if (_editing != null)
            {
                CancelEdit();
                return;
            }

            if (_focus != null)
            {
                // Escape in the open save's field discards the typed text, restoring the saved
                // name and clearing any error.
                if (_focus == _currentField)
                {
                    _currentField.SetTextWithoutNotify(_currentSaved);
                    ShowCurrentState();
                }

                ReleaseFocus();
                return;
            }

            Close();
        }

        // Takes the selection away from the focused field.
        private void ReleaseFocus()
        {
            // Clears the event system's selection only if it is still on the tracked field, so a
            // selection made elsewhere is left alone.
            EventSystem system = EventSystem.current;
            if (_focus != null && system != null && system.currentSelectedGameObject == _focus.gameObject)
            {
                system.SetSelectedGameObject(null);
            }

            _focus = null;
        }

        private void EnsureEvents()
        {
            // Uses the scene's event system when there is one. Otherwise it makes one with the
            // Input System UI module and its default actions, kept across scene loads until Close
            // destroys it.
            if (EventSystem.current != null)
            {
                return;
            }

            _ownEvents = new GameObject("King Fisher's Island Tools Events");
            DontDestroyOnLoad(_ownEvents);
            _ownEvents.AddComponent<EventSystem>();
            _ownEvents.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
        }

        // ---------- frame ----------

        private void Update()
        {
            // Unscaled time keeps animations and timers running even when the game's time scale is
            // 0, as during a pause.
            float delta = Time.unscaledDeltaTime;
            // Motions and tooltips advance first, so the steps below read this frame's values.
            Motions.Advance(delta);
            Tips.Tick(delta);

            // At 60 fps each frame adds about 0.0012. Wrapping at 1 keeps the phase from growing
            // without end.
            _drift += delta / 14f;
            if (_drift >= 1f)
            {
                _drift--;
            }

            // The UV window is half the texture wide and slides left by the phase, which moves the
            // stripe across the curtain.
            _curtain.uvRect = new Rect(-_drift, 0f, 0.5f, 1f);

            // Counts down the delay set by Open and fires one jump when it crosses 0.
            if (_jumpIn > 0f)
            {
                _jumpIn -= delta;
                if (_jumpIn <= 0f)
                {
                    Jump();
                }
            }

            if (_capturing)
            {
                // The cap being captured pulses while the next key press is read.
                KeyCap capturing = _catchingOpenKey ? _openKeyCap : _keyCap;
                capturing.Pulse(delta);
                ListenForKey();
            }

            // Steps the size spring only while it has not settled.
            if (_sizeMoving)
            {
                StepSize(delta);
            }

            CountDown(delta);

            // A language change relabels everything and marks the state dirty, so the poll below
            // redraws states with the new texts in the same frame.
            if (_wordsDirty)
            {
                _wordsDirty = false;
                Relabel();
                _dirty = true;
            }

            // Polls on the timer, or at once when dirty. Poll itself resets the timer to
            // PollEvery.
            _poll -= delta;
            if (_poll <= 0f || _dirty)
            {
                Poll();
            }
        }

        // What the panel reads off the game, at a fixed pace or when something has changed.
        private void Poll()
        {
            // Re-reads the game. Leaving every stage closes the window. A new stage rearranges the
            // tabs with animations off. Dirty state redraws the options and the current save name,
            // and a dirty save list is refilled. Outside the title, the roster and balance are
            // read on every poll.
            _poll = PollEvery;
            Stage now = CurrentStage();
            if (now == Stage.None)
            {
                Close();
                return;
            }

            if (now != _stage)
            {
                _stage = now;
                _dirty = true;
                _savesDirty = true;
                // Redraws caused by the stage change jump to their final look instead of
                // animating.
                _instant = true;
                ArrangeStage();
            }

            if (_dirty)
            {
                _dirty = false;
                // Read only here, so every row sees the same online state between dirty polls.
                _online = Session.FunctionsOnline;
                ShowOptionStates();
                ShowCurrentName();
            }

            // Cleared before the save list and roster are drawn, so only the option and world
            // redraws above snap.
            _instant = false;

            if (_savesDirty)
            {
                _savesDirty = false;
                FillSaves();
            }

            // The roster and the account move without the player doing anything, so they are read
            // again on every look.
            if (_stage != Stage.Title)
            {
                RefreshPlayers();
                RefreshBalance();
            }
        }

        /// <summary>
        /// Runs after every Update, so scrolling and the view height use layout changes made
        /// earlier in the frame.
        /// </summary>
        private void LateUpdate()
        {
            _scroll.Step(Time.unscaledDeltaTime);
            FitView();
        }

        // ---------- the stage ----------

        // The title only has the server tab; in a world every tab is there.
        private void ArrangeStage()
        {
            // Shows the parts that exist at this stage. On the title the tab bar is hidden and
            // only the Server tab remains. The open save block, the Wave line and its divider
            // exist only when running, and the save list is hidden when joined. Then the layout is
            // rebuilt, the remembered tab or a fallback is shown, and the pill is placed without
            // animation.
            bool title = _stage == Stage.Title;
            bool running = _stage == Stage.Running;
            bool joined = _stage == Stage.Joined;

            SetShown(_tabBar, !title);
            for (int a = 0; a < TabCount; a++)
            {
                SetShown(_tabs[a].Rect, HasTab((Tab)a));
            }

            _currentBlock.SetActive(running);
            _lines[(int)Row.Wave].Rect.gameObject.SetActive(running);
            _statsDivider.SetActive(running);
            _saveList.gameObject.SetActive(!joined);

            // When joined the caption is hidden here. On the other stages FillSaves decides it by
            // whether any save is listed.
            if (joined)
            {
                _savesCaption.gameObject.SetActive(false);
            }

            _savesCaption.text = Art.Safe(title ? Words.Current.CapAll : Words.Current.CapOthers);

            // Rebuilt now so PlacePill and the page switch below read the new tab sizes rather
            // than last frame's.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            // Keeps the last chosen tab when it still exists; otherwise Server on the title and
            // Options in a world.
            Switch(HasTab(_tab) ? _tab : title ? Tab.Server : Tab.Options, false);
            PlacePill(false);
        }

        /// <summary>
        /// Slide frame. Alpha follows k clamped to 0..1, but the x offset uses k unclamped, so a
        /// spring curve passing 1 shows as a small overshoot. At k = 0 the panel sits 18 units left
        /// of its resting place.
        /// </summary>
        private void ShowSlide(float k)
        {
            _panelFade.alpha = Mathf.Clamp01(k);
            Vector2 rest = Inside(_place);
            _panel.anchoredPosition = new Vector2(rest.x - 18f * (1f - k), -rest.y);
        }

        // The space the panel has on screen, so it can never sit where it cannot be reached.
        private Vector2 Inside(Vector2 place)
        {
            // Clamps a top-left place so the scaled panel stays on the canvas. On a 1920-wide
            // canvas with width 460 at size 0.86, the scaled width is 395.6 and left is held to
            // 0..1524.4. A panel larger than the screen is pinned at 0.
            Rect space = _canvas.rect;
            Vector2 size = _panel.rect.size * _size;
            float left = Mathf.Clamp(place.x, 0f, Mathf.Max(0f, space.width - size.x));
            float top = Mathf.Clamp(place.y, 0f, Mathf.Max(0f, space.height - size.y));
            return new Vector2(left, top);
        }

        private void KeepInside()
        {
            // Puts the panel back inside the screen, except during the slide, the glide, a carry
            // or a shape drag, which each set the position themselves.
            if (_open && !_slide.Running && !_glide.Running && !_carrying && !_shaping)
            {
                Vector2 rest = Inside(_place);
                _panel.anchoredPosition = new Vector2(rest.x, -rest.y);
            }
        }

        // ---------- moving and resizing ----------

        // The header carries the panel: picking it up starts from where it is.
        private void Pick()
        {
            // Ends the slide and glide at once, so the carry starts from the panel's resting
            // place.
            if (_slide.Running)
            {
                _slide.Jump(1f);
            }

            if (_glide.Running)
            {
                _glide.Jump(1f);
            }

            Tips.Hide();
            _carrying = true;
            // Starts from the clamped place, where the panel is actually drawn, even if the stored
            // place lies partly off screen.
            _carryFrom = Inside(_place);
        }

        // The offset is in real pixels, the panel's own space in canvas units.
        private void Carry(Vector2 screenOffset)
        {
            // Turns the drag offset into canvas units and flips y, because screen y grows upward
            // while _place.y grows downward. With a scale factor of 2, a 100-pixel drag moves the
            // panel 50 units. A scale factor of 0 or less is treated as 1.
            float factor = _surface.scaleFactor > 0f ? _surface.scaleFactor : 1f;
            _place = Inside(_carryFrom + new Vector2(screenOffset.x, -screenOffset.y) / factor);
            _panel.anchoredPosition = new Vector2(_place.x, -_place.y);
        }

        // The place is saved once it is let go, not while the panel is carried.
        private void Drop()
        {
            // Saves only while a carry is in progress, so a stray drop writes nothing.
            if (!_carrying)
            {
                return;
            }

            _carrying = false;
            SavePlace();
        }

        // Double-clicking the header puts the panel back in its home place.
        private void PutBack()
        {
            // The glide starts from the drawn position. The home place is saved at once, before
            // the glide finishes.
            _glideFrom = _panel.anchoredPosition;
            _place = new Vector2(HomeLeft, HomeTop);
            SavePlace();
            _glide.Play(0f, 1f, SwitchTime, Curve.Ease, null);
        }

        private void ShowGlide(float k)
        {
            Vector2 rest = Inside(_place);
            // The end point is clamped again each frame, so the glide still lands inside the
            // screen if the screen or panel changes while it runs.
            _panel.anchoredPosition = Vector2.LerpUnclamped(_glideFrom, new Vector2(rest.x, -rest.y), k);
        }

        private void SavePlace()
        {
            // Places are rounded to whole units, and each preference is written only when its
            // value differs.
            float left = Mathf.Round(_place.x);
            float top = Mathf.Round(_place.y);
            if (!Mathf.Approximately(Prefs.Left.Value, left))
            {
                Prefs.Left.Value = left;
            }

            if (!Mathf.Approximately(Prefs.Top.Value, top))
            {
                Prefs.Top.Value = top;
            }
        }

        private void Resize(float size, bool save)
        {
            // Ignored while locked. Sets a new clamped target for StepSize to spring toward; the
            // width and the preset highlight update at once because they use the target. In the
            // code shown, only the size buttons call this, always with save true.
            if (_locked)
            {
                return;
            }

            _sizeTarget = Mathf.Clamp(size, SmallestSize, LargestSize);
            _sizeMoving = true;
            ApplyWidth();
            ShowSizeChoice();
            if (save)
            {
                SaveSize();
            }
        }

        private void SaveSize()
        {
            // Stored to three decimals: a target of 0.8623 is saved as 0.862.
            float value = Mathf.Round(_sizeTarget * 1000f) / 1000f;
            if (!Mathf.Approximately(Prefs.Size.Value, value))
            {
                Prefs.Size.Value = value;
            }
        }

        // A damped spring, so a new pick slides on from wherever it is instead of snapping.
        private const float SizeStiffness = 116.024994f;
        /// <summary>
        /// Damping as a share of critical damping. Below 1 the spring is slightly underdamped, so a
        /// size change overshoots a little before it settles.
        /// </summary>
        private const float SizeDampingShare = 0.78f;
        /// <summary>
        /// Current rate of change of _size, in scale units per second.
        /// </summary>
        private float _sizeSpeed;
        private bool _sizeMoving;
        private bool _locked;

        /// <summary>
        /// One semi-implicit Euler step of a damped spring: the speed changes by the pull toward
        /// the target minus damping, then the size moves by the new speed. The square root of
        /// 116.025 is about 10.77, so damping is about 2 × 10.77 × 0.78 ≈ 16.8. A 0.2 s frame is
        /// stepped as 0.05 s.
        /// </summary>
        private void StepSize(float delta)
        {
            // The step is held short, so a slow frame cannot throw the spring off.
            float step = Mathf.Min(delta, 0.05f);
            float damping = 2f * Mathf.Sqrt(SizeStiffness) * SizeDampingShare;
            _sizeSpeed += (SizeStiffness * (_sizeTarget - _size) - damping * _sizeSpeed) * step;
            _size += _sizeSpeed * step;

            // Settles once both the gap and the speed are below 0.0005, snapping to the exact
            // target so the scale ends on the chosen value.
            if (Mathf.Abs(_sizeTarget - _size) < 0.0005f && Mathf.Abs(_sizeSpeed) < 0.0005f)
            {
                SettleSize();
                return;
            }

            _panel.localScale = new Vector3(_size, _size, 1f);
            KeepInside();
        }

        /// <summary>
        /// Stops the spring and draws the exact target scale. Close calls it as well, so reopening
        /// does not start mid-spring.
        /// </summary>
        private void SettleSize()
        {
            _size = _sizeTarget;
            _sizeSpeed = 0f;
            _sizeMoving = false;
            _panel.localScale = new Vector3(_size, _size, 1f);
            KeepInside();
        }

        // ---------- the panel's shape ----------

        // Which sides a grab moves: one edge or a corner.
        [Flags]
        private enum Side
        {
            /// <summary>
            /// Bit values, so one type serves edges and corners: a corner passes two sides, such as
            /// Right | Bottom = 10.
            /// </summary>
            Left = 1,
            Right = 2,
            Top = 4,
            Bottom = 8
        }

        /// <summary>
        /// Starts a resize drag from an edge or corner, unless locked. Running motions end and the
        /// place is clamped first, so the recorded start matches what is drawn.
        /// </summary>
        private void BeginShape(Side sides)
        {
            if (_locked)
            {
                return;
            }

            if (_slide.Running)
            {
                _slide.Jump(1f);
            }

            if (_glide.Running)
            {
                _glide.Jump(1f);
            }

            Tips.Hide();
            _place = Inside(_place);
            _shaping = true;
            _shapeSides = sides;
            // Width and height are the unscaled panel rect; Shape multiplies them by the size to
            // get the extent on screen.
            _shapeFrom = new Rect(_place.x, _place.y, _panel.rect.width, _panel.rect.height);
            Light(sides);
        }

        // Moving from the left or the top moves the panel as well, so that the opposite edge
        // stays put.
        private void Shape(Vector2 screenOffset)
        {
            if (!_shaping)
            {
                return;
            }

            // Converts the offset to canvas units with y flipped, as Carry does.
            float factor = _surface.scaleFactor > 0f ? _surface.scaleFactor : 1f;
            Vector2 move = new Vector2(screenOffset.x, -screenOffset.y) / factor;
            // Current scale, floored at 0.1 so dividing by it stays bounded.
            float at = Mathf.Max(0.1f, _size);
            Rect room = _canvas.rect;

            float left = _shapeFrom.x;
            float top = _shapeFrom.y;
            float width = _shapeFrom.width;
            float height = _shapeFrom.height;

            // The view never gets lower than a fixed height, and the panel never taller than the screen.
            float lowest = Rest + LowestView;
            // Smallest and largest panel heights in panel units. The largest is raised to the
            // smallest when the screen is too short for both.
            float tallest = Mathf.Max(lowest, TallestPanel);

            // Right edge: the width grows by the drag divided by the scale, so at size 0.5 a
            // 100-unit drag adds 200 panel units. The upper bound keeps the right edge on the
            // canvas.
            if ((_shapeSides & Side.Right) != 0)
            {
                width = Mathf.Clamp(
                    _shapeFrom.width + move.x / at,
                    NarrowestWidth,
                    Mathf.Max(NarrowestWidth, (room.width - left) / at));
            }
            else if ((_shapeSides & Side.Left) != 0)
            {
                // Left edge: the right edge's canvas position stays fixed and left is recomputed
                // from the new width. From left 100 and width 460 at size 1, the right edge is at
                // 560; dragging 60 left gives width 520 and left 40. The bound edge / at keeps
                // left from going below 0.
                float edge = _shapeFrom.x + _shapeFrom.width * at;
                width = Mathf.Clamp(
                    _shapeFrom.width - move.x / at,
                    NarrowestWidth,
                    Mathf.Max(NarrowestWidth, edge / at));
                left = edge - width * at;
            }

            if ((_shapeSides & Side.Bottom) != 0)
            {
                // Bottom edge: the height follows the drag, held between the lowest panel and the
                // smaller of TallestPanel and the room below the top.
                height = Mathf.Clamp(
                    _shapeFrom.height + move.y / at,
                    lowest,
                    Mathf.Max(lowest, Mathf.Min(tallest, (room.height - top) / at)));
            }
            else if ((_shapeSides & Side.Top) != 0)
            {
                // Top edge: works like the left edge, keeping the bottom fixed and moving the top.
                float edge = _shapeFrom.y + _shapeFrom.height * at;
                height = Mathf.Clamp(
                    _shapeFrom.height - move.y / at,
                    lowest,
                    Mathf.Max(lowest, Mathf.Min(tallest, edge / at)));
                top = edge - height * at;
            }

            // Only a drag touching a top or bottom side stores a height. A pure left or right drag
            // leaves _height alone, so a panel that fits its page keeps doing so.
            if ((_shapeSides & (Side.Top | Side.Bottom)) != 0)
            {
                _height = height;
            }

            // The width is written back even for a top or bottom drag, taken from the drawn width
            // at the start.
            _width = width;
            ApplyWidth();
            _place = new Vector2(left, top);
            _panel.anchoredPosition = new Vector2(left, -top);
        }

        /// <summary>
        /// Ends the shape drag: lights the handle still under the pointer, saves place and shape,
        /// then clamps the panel into the screen.
        /// </summary>
        private void EndShape()
        {
            if (!_shaping)
            {
                return;
            }

            _shaping = false;
            Light(_hoverSides);
            SavePlace();
            SaveShape();
            KeepInside();
        }

        /// <summary>
        /// A double click on any edge handle goes back to the narrowest width and a height that
        /// follows the page, unless locked.
        /// </summary>
        private void StandardShape()
        {
            if (_locked)
            {
                return;
            }

            _width = NarrowestWidth;
            _height = 0f;
            ApplyWidth();
            SaveShape();
            KeepInside();
        }

        // The panel is never drawn wider than the screen at its size.
        private void ApplyWidth()
        {
            // Caps the drawn width at the screen width in panel units, e.g. 1920 / 1.15 ≈ 1669.6.
            // The cap uses the target size, so it does not move while the spring runs. _width
            // keeps the chosen value, so a wider screen brings it back.
            float widest = Mathf.Max(NarrowestWidth, _canvas.rect.width / Mathf.Max(0.1f, _sizeTarget));
            float width = Mathf.Min(_width, widest);
            if (Mathf.Abs(_panel.sizeDelta.x - width) > 0.01f)
            {
                _panel.sizeDelta = new Vector2(width, _panel.sizeDelta.y);
            }
        }

        private void SaveShape()
        {
            float width = Mathf.Round(_width);
            float height = Mathf.Round(_height);
            // Rounded to whole units; each preference is written only when its value differs.
            if (!Mathf.Approximately(Prefs.Width.Value, width))
            {
                Prefs.Width.Value = width;
            }

            if (!Mathf.Approximately(Prefs.Height.Value, height))
            {
                Prefs.Height.Value = height;
            }
        }

        // Locking fixes the size and the shape together.
        private void Lock(bool locked)
        {
            // Through ShowLock, locking hides the edge handles and greys the size buttons. The
            // preference is written only when it differs.
            _locked = locked;
            ShowLock();
            if (Prefs.SizeLocked.Value != locked)
            {
                Prefs.SizeLocked.Value = locked;
            }
        }

        // ---------- timers ----------

        private void CountDown(float delta)
        {
            // Runs every timer from Update: world result notes, the island check, the boat done
            // label and the refused key message.
            CountDownWorld(delta);
            LookAtIsland(delta);

            // When the done time runs out, the boat button goes back to its Bring label.
            if (_doneLeft > 0f)
            {
                _doneLeft -= delta;
                if (_doneLeft <= 0f)
                {
                    _bring.Say(Art.Safe(Words.Current.Bring));
                }
            }

            // A refused key goes back to what it is once the time is up. Not while the player is
            // still picking one.
            if (_refusedLeft > 0f)
            {
                _refusedLeft -= delta;
                if (_refusedLeft <= 0f && !_capturing)
                {
                    ShowKeyState();
                }
            }
        }

        /// <summary>
        /// The Close-time version of the countdowns: a label still showing a temporary text is
        /// restored at once, and a pending logo jump is dropped.
        /// </summary>
        private void ResetTimers()
        {
            if (_doneLeft > 0f)
            {
                _doneLeft = 0f;
                _bring.Say(Art.Safe(Words.Current.Bring));
            }

            if (_refusedLeft > 0f)
            {
                _refusedLeft = 0f;
                ShowKeyState();
            }

            _jumpIn = 0f;
            ResetWorld();
        }

        /// <summary>
        /// Flashes the button and shows the done label for DoneTime. Another call restarts the
        /// time.
        /// </summary>
        private void ShowBoatDone()
        {
            _bring.Flash();
            _bring.Say(Art.Safe(Words.Current.Done));
            _doneLeft = DoneTime;
        }

        // ---------- keys ----------

        private void StartCapture()
        {
            // Starts catching a new boat key, unless a capture is already running or the boat line
            // is inactive. Any refusal still shown is cleared first; then the boat cap shows its
            // waiting look and the note asks for a key.
            if (_capturing || !_boatLine.Active)
            {
                return;
            }

            ReleaseFocus();
            Tips.Hide();
            _refusedLeft = 0f;
            ShowKeyState();
            _capturing = true;
            _catchingOpenKey = false;
            _keyCap.State = KeyCap.Look.Waiting;
            _keyCap.Label.text = Art.Safe("…");
            _boatLine.Note.text = Art.Safe(Words.Current.KeyWait);
            _boatLine.Note.color = Palette.Tell;
        }

        /// <summary>
        /// Does what StartCapture does, but for the viewer key, with the prompt in the language
        /// caption. There is no active-line check, so this works on every stage.
        /// </summary>
        private void StartOpenKeyCapture()
        {
            if (_capturing)
            {
                return;
            }

            ReleaseFocus();
            Tips.Hide();
            _refusedLeft = 0f;
            ShowKeyState();
            _capturing = true;
            _catchingOpenKey = true;
            _openKeyCap.State = KeyCap.Look.Waiting;
            _openKeyCap.Label.text = Art.Safe("…");
            _languageCaption.text = Art.Safe(Words.Current.KeyWait);
            _languageCaption.color = Palette.Tell;
        }

        /// <summary>
        /// Scans every key for one pressed this frame and acts on the first usable one. Escape,
        /// None and skipped keys are passed over. Pressing the key already bound keeps it. The
        /// other binding's key and game keys are refused with a message naming the key. Any other
        /// key is bound.
        /// </summary>
        private void ListenForKey()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            ReadOnlyArray<KeyControl> keys = keyboard.allKeys;
            for (int a = 0; a < keys.Count; a++)
            {
                KeyControl control = keys[a];
                if (control == null || !control.wasPressedThisFrame)
                {
                    continue;
                }

                Key key = control.keyCode;
                if (key == Key.Escape || key == Key.None || Keys.IsSkipped(key))
                {
                    continue;
                }

                Key own = _catchingOpenKey ? Keys.ViewerKey : Keys.BoatKey;
                Key other = _catchingOpenKey ? Keys.BoatKey : Keys.ViewerKey;
                // The key already bound ends the capture with no change and no message.
                if (key == own)
                {
                    EndCapture(null);
                    return;
                }

                // A key held by the other binding is refused; {k} in the message becomes the key's
                // label.
                if (key == other)
                {
                    EndCapture(Words.Current.KeyInUse.Replace("{k}", Keys.Label(key)));
                    return;
                }

                // Keys the game itself uses are refused the same way.
                if (Keys.IsGameKey(key))
                {
                    EndCapture(Words.Current.KeyUsed.Replace("{k}", Keys.Label(key)));
                    return;
                }

                if (_catchingOpenKey)
                {
                    Keys.BindViewer(key);
                }
                else
                {
                    Keys.BindBoat(key);
                }

                EndCapture(null);
                return;
            }
        }

        /// <summary>
        /// Stops a capture and restores the normal key look. With a null refusal it ends quietly;
        /// otherwise the refusal is shown in the warning colour on whichever cap was being set, for
        /// RefusedTime. The end time is recorded for ViewerKeyPressed's short guard.
        /// </summary>
        private void EndCapture(string refusal)
        {
            if (!_capturing)
            {
                return;
            }

            _capturing = false;
            _keyChosenAt = Time.unscaledTime;
            ShowKeyState();
            if (refusal == null)
            {
                return;
            }

            if (_catchingOpenKey)
            {
                _openKeyCap.State = KeyCap.Look.Refused;
                _languageCaption.text = Art.Safe(refusal);
                _languageCaption.color = Palette.Warn;
            }
            else
            {
                _keyCap.State = KeyCap.Look.Refused;
                _boatLine.Note.text = Art.Safe(refusal);
                _boatLine.Note.color = Palette.Warn;
            }

            _refusedLeft = RefusedTime;
        }

        /// <summary>
        /// Resets both key caps, the boat note and the language caption to their normal texts and
        /// colours. Called wherever a capture or a refusal ends.
        /// </summary>
        private void ShowKeyState()
        {
            _keyCap.State = KeyCap.Look.Normal;
            _keyCap.Label.text = Keys.Label(Keys.BoatKey);
            _boatLine.Note.text = Art.Safe(Words.Current.Row(Row.Boat, 1));
            _boatLine.Note.color = Palette.TextDim;
            _openKeyCap.State = KeyCap.Look.Normal;
            _openKeyCap.Label.text = Keys.Label(Keys.ViewerKey);
            _languageCaption.text = Art.Safe(Words.Current.Language);
            _languageCaption.color = Palette.Caption;
        }

        // ---------- fields ----------

        private TMP_InputField Field(Transform parent, float height, float size, int limit, bool digits, out Image rim)
        {
            // Builds a single-line input box whose rim turns teal while selected. The box stays
            // inactive while its components are added and is switched on at the end. A digits
            // field accepts only digits and has tighter side padding. Selecting sets _focus, which
            // makes Typing true; deselecting clears it only if it still points at this field.
            RectTransform box = Make.Node("Field", parent);
            box.gameObject.SetActive(false);
            Make.Size(box, -1f, height, -1f);
            Make.Paint(box, Art.Box(7f, 0f), Palette.Field, true);
            Image edge = Make.Layer("Rim", box, Art.Box(7f, 1.5f), Palette.FieldEdge);

            RectTransform area = Make.Node("Area", box);
            Make.Fill(area, 0f);
            area.offsetMin = new Vector2(digits ? 7f : 9f, 0f);
            area.offsetMax = new Vector2(digits ? -7f : -9f, 0f);
            // Clips text longer than the box, since the text component itself is set to overflow.
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI text = Make.Text("Text", area, size, Color.white, true, TextAlignmentOptions.MidlineLeft);
            Make.Fill(text.rectTransform, 0f);
            text.overflowMode = TextOverflowModes.Overflow;

            TMP_InputField field = box.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            if (Art.Font != null)
            {
                field.fontAsset = Art.Font;
            }

            field.pointSize = size;
            field.characterLimit = limit;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Rich text is off, so tags typed into a name stay plain characters.
            field.richText = false;
            if (digits)
            {
                field.contentType = TMP_InputField.ContentType.Custom;
                field.characterValidation = TMP_InputField.CharacterValidation.Digit;
            }

            field.customCaretColor = true;
            field.caretColor = Color.white;
            field.caretWidth = 1;
            field.selectionColor = Palette.Alpha(Palette.Teal, 0.35f);
            field.transition = Selectable.Transition.None;
            // No navigation, so arrow keys do not move the selection to another control.
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            field.onSelect.AddListener(_ =>
            {
                _focus = field;
                edge.color = Palette.Teal;
            });
            field.onDeselect.AddListener(_ =>
            {
                if (_focus == field)
                {
                    _focus = null;
                }

                edge.color = Palette.FieldEdge;
            });
            box.gameObject.AddComponent<ScrollPass>();
            box.gameObject.SetActive(true);
            rim = edge;
            return field;
        }

        private static TextMeshProUGUI Placeholder(TMP_InputField field, float size)
        {
            // Adds a placeholder in the field's viewport, which the input field shows while empty.
            TextMeshProUGUI text = Make.Text("Placeholder", field.textViewport, size, Palette.Placeholder, true, TextAlignmentOptions.MidlineLeft);
            Make.Fill(text.rectTransform, 0f);
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = false;
            field.placeholder = text;
            return text;
        }

        // ---------- the header ----------

        private void BuildHeader(Transform panel)
        {
            // Builds the header row: logo, title, island tag, a flexible gap, then the size
            // buttons and the lock. The whole row acts as the grip for carrying the panel.
            RectTransform head = Make.Node("Header", panel);
            Make.Row(head, 10f, Make.Pad(16, 14, 14, 10), TextAnchor.MiddleLeft);

            // A clear image across the header that still catches raycasts, so the pointer can grab
            // anywhere on it. cullTransparentMesh skips drawing it.
            Image hold = Make.Layer("Hold", head, null, Color.clear);
            hold.raycastTarget = true;
            hold.canvasRenderer.cullTransparentMesh = true;

            // Holding the header carries the panel; a double click puts it back home.
            Grip grip = head.gameObject.AddComponent<Grip>();
            // Pick starts the carry, Carry follows the pointer, Drop saves the place, and a double
            // click sends the panel home.
            grip.Picked = Pick;
            grip.Moved = Carry;
            grip.Dropped = Drop;
            grip.DoubleClicked = PutBack;

            _logo = Make.Node("Logo", head);
            Make.Size(_logo, 34f, 34f, -1f);
            Make.Paint(_logo, Art.Picture("logo"), Color.white, true);
            // Hovering the logo replays the jump; Jump ignores the call while one is running.
            _logo.gameObject.AddComponent<Tap>().Enter = Jump;

            _splashes = new Image[2];
            for (int a = 0; a < 2; a++)
            {
                _splashes[a] = Make.Layer("Splash", _logo, Art.Ring, Palette.Splash);
                RectTransform splash = _splashes[a].rectTransform;
                // Splashes and fish are anchored to the logo's top-left, the origin of the
                // coordinates ShowJump and Splash compute.
                splash.anchorMin = splash.anchorMax = new Vector2(0f, 1f);
                splash.pivot = new Vector2(0.5f, 0.5f);
                _splashes[a].enabled = false;
            }

            _fishImage = Make.Layer("Fish", _logo, Art.Picture("fish"), Color.white);
            _fish = _fishImage.rectTransform;
            _fish.anchorMin = _fish.anchorMax = new Vector2(0f, 1f);
            _fish.sizeDelta = new Vector2(12.75f, 6.233333f);
            _fish.pivot = new Vector2(0.57777774f, 0.5f);
            // Hidden until ShowJump shows it during the leap.
            _fishImage.enabled = false;
            _jump = new Motion(ShowJump);

            TextMeshProUGUI title = Make.Text("Title", head, 15.5f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            title.characterSpacing = 1.9f;
            title.text = "King Fisher's Island Tools";
            // A zero minimum width lets the title shrink on a narrow panel.
            Make.Size(title, -1f, -1f, -1f).minWidth = 0f;

            _islandTag = Make.Node("Island", head);
            Make.Row(_islandTag, 0f, Make.Pad(8, 8, 2, 3), TextAnchor.MiddleCenter);
            Make.Paint(_islandTag, Art.Box(9f, 0f), Palette.Alpha(Palette.Teal, 0.12f), false);
            Make.Layer("Rim", _islandTag, Art.Box(9f, 1f), Palette.Alpha(Palette.Teal, 0.35f));
            _islandText = Make.Text("Name", _islandTag, 11f, Palette.Teal, true, TextAlignmentOptions.Center);
            _islandText.richText = false;
            _islandText.overflowMode = TextOverflowModes.Overflow;
            // Hidden until ShowIsland finds an island.
            _islandTag.gameObject.SetActive(false);

            // Empty node with flexible width 1. It takes the free space and pushes the size
            // buttons and the lock to the right end.
            Make.Size(Make.Node("Room", head), 0f, 0f, 1f);
            BuildSizes(head);
            BuildLock(head);
        }

        // The island tag: shown only on an island, rebuilt only when the island changes.
        private void ShowIsland(bool always)
        {
            // Redraws the tag when forced or when the island kind or number changed. The default
            // kind means no island and hides the tag. The pattern is chosen by kind, its {n}
            // replaced with the number in invariant digits, and the minimum width set to the text
            // width rounded up, so the layout does not squeeze the tag.
            IslandSpot.Kind kind = IslandSpot.Find(out int number);
            if (!always && kind == _shownKind && number == _shownNumber)
            {
                return;
            }

            _shownKind = kind;
            _shownNumber = number;
            bool shown = kind != default(IslandSpot.Kind);
            if (_islandTag.gameObject.activeSelf != shown)
            {
                _islandTag.gameObject.SetActive(shown);
            }

            if (!shown)
            {
                return;
            }

            Words w = Words.Current;
            string pattern = kind == IslandSpot.Kind.Test ? w.IslandTest : kind == IslandSpot.Kind.Mini ? w.IslandMini : w.IslandMain;
            _islandText.text = Art.Safe(pattern.Replace("{n}", number.ToString(CultureInfo.InvariantCulture)));
            Make.Size(_islandText, -1f, -1f, -1f).minWidth = Mathf.Ceil(_islandText.GetPreferredValues(_islandText.text).x);
        }

        private void LookAtIsland(float delta)
        {
            // Checks the island twice a second from CountDown.
            _islandLook -= delta;
            if (_islandLook <= 0f)
            {
                _islandLook = 0.5f;
                ShowIsland(false);
            }
        }

        private void BuildSizes(Transform head)
        {
            // Three preset buttons in a row, clipped to a rounded box by a mask whose own graphic
            // is hidden. The rim is moved last so it is drawn over them.
            RectTransform sizes = Make.Node("Sizes", head);
            Make.Row(sizes, 0f, null, TextAnchor.MiddleLeft).childForceExpandHeight = true;
            Make.Paint(sizes, Art.Box(7f, 0f), Color.white, false).gameObject.AddComponent<Mask>().showMaskGraphic = false;
            _sizeFade = sizes.gameObject.AddComponent<CanvasGroup>();
            _sizeTaps = new Tap[Sizes.Length];
            _sizeBlends = new SideBlend[Sizes.Length];
            _sizeLabels = new TextMeshProUGUI[Sizes.Length];
            for (int a = 0; a < Sizes.Length; a++)
            {
                RectTransform button = Make.Node(SizeNames[a], sizes);
                Make.Size(button, 24f, 22f, -1f);
                _sizeBlends[a] = Make.Paint(button, null, Color.white, true).gameObject.AddComponent<SideBlend>();
                _sizeBlends[a].Set(Color.clear, Color.clear);
                _sizeLabels[a] = Make.Text("Label", button, 11f, Palette.Heading, true, TextAlignmentOptions.Center);
                Make.Fill(_sizeLabels[a].rectTransform, 0f);
                _sizeLabels[a].text = SizeNames[a];
                _sizeLabels[a].overflowMode = TextOverflowModes.Overflow;
                // A copy per pass of the loop, so each button's click resizes to its own preset.
                float size = Sizes[a];
                _sizeTaps[a] = button.gameObject.AddComponent<Tap>();
                _sizeTaps[a].Click = () => Resize(size, true);
            }

            Make.Layer("Rim", sizes, Art.Box(7f, 1.5f), Palette.FieldEdge).transform.SetAsLastSibling();
        }

        private void BuildLock(Transform head)
        {
            // Lock button. Hovering shows a tip saying what a click will do, and the icon turns
            // white on hover only while unlocked. A click flips the lock.
            RectTransform button = Make.Node("Lock", head);
            Make.Size(button, 28f, 24f, -1f);
            _lockBack = Make.Paint(button, Art.Box(7f, 0f), Color.clear, true);
            _lockRim = Make.Layer("Rim", button, Art.Box(7f, 1.5f), Palette.FieldEdge);
            RectTransform icon = Make.Node("Icon", button);
            icon.sizeDelta = new Vector2(15f, 15f);
            _lockIcon = Make.Paint(icon, Art.Picture("unlock"), Palette.Heading, false);
            _lockTap = button.gameObject.AddComponent<Tap>();
            _lockTap.Enter = () =>
            {
                ShowLock();
                Tips.Hover(button, Art.Safe(_locked ? Words.Current.UnlockSize : Words.Current.LockSize));
            };
            _lockTap.Leave = () =>
            {
                ShowLock();
                Tips.Away(button);
            };
            _lockTap.Click = () =>
            {
                Tips.Away(button);
                Lock(!_locked);
            };
        }

        // ---------- the edges ----------

        private void BuildEdges(Transform panel)
        {
            // Overlay holding the edge shines, the corner mark and eight invisible handles. It
            // ignores the panel's layout and stretches over the whole panel. Edge handles stop
            // CornerGrab short of each end, leaving the corners to the corner handles.
            _edges = Make.Node("Edges", panel);
            _edges.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Make.Fill(_edges, 0f);

            _shines = new Image[4];
            // Each shine is a 2-unit strip along one side, inset by the corner radius at both
            // ends.
            _shines[0] = Shine("LeftShine", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, RimRound), new Vector2(2f, -RimRound));
            _shines[1] = Shine("RightShine", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-2f, RimRound), new Vector2(0f, -RimRound));
            _shines[2] = Shine("TopShine", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(RimRound, -2f), new Vector2(-RimRound, 0f));
            _shines[3] = Shine("BottomShine", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(RimRound, 0f), new Vector2(-RimRound, 2f));

            // Corner mark at the bottom-right, 4 units in from both edges.
            RectTransform mark = Make.Node("Mark", _edges);
            mark.anchorMin = mark.anchorMax = new Vector2(1f, 0f);
            mark.pivot = new Vector2(1f, 0f);
            mark.sizeDelta = new Vector2(CornerGrab, CornerGrab);
            mark.anchoredPosition = new Vector2(-4f, 4f);
            _cornerIcon = Make.Paint(mark, Art.Picture("corner"), Palette.Heading, false);

            Handle("Left", Side.Left, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(-EdgeOut, CornerGrab), new Vector2(EdgeIn, -CornerGrab));
            Handle("Right", Side.Right, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-EdgeIn, CornerGrab), new Vector2(EdgeOut, -CornerGrab));
            Handle("Top", Side.Top, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(CornerGrab, -EdgeIn), new Vector2(-CornerGrab, EdgeOut));
            Handle("Bottom", Side.Bottom, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(CornerGrab, -EdgeOut), new Vector2(-CornerGrab, EdgeIn));
            Handle("TopLeft", Side.Left | Side.Top, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(-EdgeOut, -CornerGrab), new Vector2(CornerGrab, EdgeOut));
            Handle("TopRight", Side.Right | Side.Top, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-CornerGrab, -CornerGrab), new Vector2(EdgeOut, EdgeOut));
            Handle("BottomLeft", Side.Left | Side.Bottom, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(-EdgeOut, -EdgeOut), new Vector2(CornerGrab, CornerGrab));
            // The bottom-right handle reaches 18 units in, more than the other corners, so it also
            // covers the corner mark.
            Handle("BottomRight", Side.Right | Side.Bottom, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-18f, -EdgeOut), new Vector2(EdgeOut, 18f));
        }

        private Image Shine(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // An edge strip, hidden until Light turns it on.
            Image shine = Make.Layer(name, _edges, null, Palette.Teal);
            shine.rectTransform.anchorMin = anchorMin;
            shine.rectTransform.anchorMax = anchorMax;
            shine.rectTransform.offsetMin = offsetMin;
            shine.rectTransform.offsetMax = offsetMax;
            shine.enabled = false;
            return shine;
        }

        private void Handle(string name, Side sides, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Invisible handle over one edge or corner. Hovering lights its sides, and leaving
            // clears the hover only if it was this handle's. During a drag, the dragged sides stay
            // lit whatever is hovered. Dragging runs BeginShape, Shape and EndShape; a double
            // click restores the standard shape.
            RectTransform handle = Make.Node(name, _edges);
            handle.anchorMin = anchorMin;
            handle.anchorMax = anchorMax;
            handle.offsetMin = offsetMin;
            handle.offsetMax = offsetMax;
            // Clear but still a raycast target, so the handle takes the pointer while drawing
            // nothing.
            Make.Paint(handle, null, Color.clear, true).canvasRenderer.cullTransparentMesh = true;

            Tap tap = handle.gameObject.AddComponent<Tap>();
            tap.Enter = () =>
            {
                _hoverSides = sides;
                Light(_shaping ? _shapeSides : sides);
            };
            tap.Leave = () =>
            {
                if (_hoverSides == sides)
                {
                    _hoverSides = 0;
                }

                Light(_shaping ? _shapeSides : _hoverSides);
            };

            Grip grip = handle.gameObject.AddComponent<Grip>();
            grip.Picked = () => BeginShape(sides);
            grip.Moved = Shape;
            grip.Dropped = EndShape;
            grip.DoubleClicked = StandardShape;
        }

        private void Light(Side sides)
        {
            // Lights one strip per Side bit. The corner mark turns teal only when both Right and
            // Bottom are set, as for the bottom-right corner.
            _shines[0].enabled = (sides & Side.Left) != 0;
            _shines[1].enabled = (sides & Side.Right) != 0;
            _shines[2].enabled = (sides & Side.Top) != 0;
            _shines[3].enabled = (sides & Side.Bottom) != 0;
            _cornerIcon.color = (sides & (Side.Right | Side.Bottom)) == (Side.Right | Side.Bottom) ? Palette.Teal : Palette.Heading;
        }

        private void ShowSizeChoice()
        {
            // Highlights the preset within 0.005 of the target size. A saved size that is not a
            // preset, such as 0.9, highlights none.
            for (int a = 0; a < Sizes.Length; a++)
            {
                bool chosen = Mathf.Abs(Sizes[a] - _sizeTarget) < 0.005f;
                _sizeBlends[a].Set(chosen ? Palette.Green : Color.clear, chosen ? Palette.Teal : Color.clear);
                _sizeLabels[a].color = chosen ? Palette.Ink : Palette.Heading;
            }
        }

        private void ShowLock()
        {
            // Redraws the lock and applies it. While locked, the size buttons fade to 0.35 and
            // stop responding, any running shape drag ends, and the edge handles are hidden.
            bool hovered = _lockTap != null && _lockTap.Hovered;
            _lockIcon.sprite = Art.Picture(_locked ? "lock" : "unlock");
            _lockIcon.color = _locked ? Palette.Amber : hovered ? Color.white : Palette.Heading;
            _lockRim.color = _locked ? Palette.Alpha(Palette.Amber, 0.6f) : Palette.FieldEdge;
            _lockBack.color = _locked ? Palette.Alpha(Palette.Amber, 0.1f) : Color.clear;
            _sizeFade.alpha = _locked ? 0.35f : 1f;
            for (int a = 0; a < _sizeTaps.Length; a++)
            {
                _sizeTaps[a].Enabled = !_locked;
            }

            if (_locked)
            {
                EndShape();
                _hoverSides = 0;
            }

            Light(_hoverSides);
            _edges.gameObject.SetActive(!_locked);
        }

        // ---------- the logo ----------

        private void Jump()
        {
            // Starts a 0.9 s linear jump unless one is running, so repeated hovers do not restart
            // it.
            if (!_jump.Running)
            {
                _jump.Play(0f, 1f, 0.9f, Curve.Linear, null);
            }
        }

        // The fish leaps out of the water on the logo and dives back in.
        private void ShowJump(float u)
        {
            // Draws the leap at progress u. The fish moves right from 2.5 to 21.5 on y = 19 -
            // 78u(1 - u), so at u = 0.5 it is at -0.5, its highest point. Its angle follows the
            // slope, atan2(-78(1 - 2u), 19). Both coordinates are multiplied by the same 1.4166666
            // factor. The fish is hidden in the first and last 4 % of u; the splashes play over
            // the first and last 14 %.
            bool visible = u > 0.04f && u < 0.96f;
            _fishImage.enabled = visible;
            if (visible)
            {
                float x = 2.5f + 19f * u;
                float y = 19f - 78f * u * (1f - u);
                float angle = Mathf.Atan2(-78f * (1f - 2f * u), 19f) * Mathf.Rad2Deg;
                _fish.anchoredPosition = new Vector2(x * 1.4166666f, -y * 1.4166666f);
                _fish.localEulerAngles = new Vector3(0f, 0f, -angle);
            }

            Splash(0, 2.5f, u / 0.14f, 1.4166666f);
            Splash(1, 21.5f, (u - 0.86f) / 0.14f, 1.4166666f);

            // At u = 1 the second splash has k = 1, which leaves it enabled with zero alpha; this
            // hides it along with the rest.
            if (u >= 1f)
            {
                _fishImage.enabled = false;
                _splashes[0].enabled = false;
                _splashes[1].enabled = false;
            }
        }

        private void Splash(int index, float cx, float k, float s)
        {
            Image splash = _splashes[index];
            if (k < 0f || k > 1f)
            {
                splash.enabled = false;
                return;
            }

            splash.enabled = true;
            float width = 1f + 2.5f * k;
            float height = 0.4f + 0.5f * k;
            RectTransform rect = splash.rectTransform;
            rect.anchoredPosition = new Vector2(cx * s, -19.5f * s);
            rect.sizeDelta = new Vector2(2f * width * s, 2f * height * s);
            splash.color = Palette.Alpha(Palette.Splash, 1f - k);
        }

        // ---------- languages ----------

        private void BuildLanguages(Transform panel)
        {
            // Footer row: a divider along the top, the language caption with the viewer key cap,
            // then one button per language inside a masked rounded box.
            RectTransform box = Make.Node("Languages", panel);
            Make.Row(box, 8f, Make.Pad(16, 16, 8, 14), TextAnchor.MiddleLeft);

            Image line = Make.Layer("Line", box, null, Palette.Divider);
            line.rectTransform.anchorMin = new Vector2(0f, 1f);
            line.rectTransform.offsetMin = new Vector2(0f, -1f);
            line.rectTransform.offsetMax = Vector2.zero;

            _languageCaption = Make.Text("Caption", box, 12f, Palette.Caption, false, TextAlignmentOptions.MidlineLeft);
            Make.Size(_languageCaption, -1f, -1f, 1f).minWidth = 0f;
            // Clicking the cap starts capturing a new viewer key.
            _openKeyCap = new KeyCap(box, StartOpenKeyCapture);
            Make.Size(Make.Node("Gap", box), 4f, 0f, -1f);

            RectTransform choices = Make.Node("Choices", box);
            Make.Row(choices, 0f, null, TextAnchor.UpperLeft).childForceExpandHeight = true;
            Make.Paint(choices, Art.Box(9f, 0f), Color.white, false).gameObject.AddComponent<Mask>().showMaskGraphic = false;

            _languages = new LanguageButton[Words.All.Length];
            for (int a = 0; a < Words.All.Length; a++)
            {
                Words words = Words.All[a];
                // Each button is named by its language code and shows the language's own name,
                // plus an English name when there is one.
                RectTransform rect = Make.Node(words.Code, choices);
                Make.Column(rect, 0f, Make.Pad(9, 9, 5, 5));

                LanguageButton button = new() { Words = words };
                button.Back = Make.Paint(rect, null, Color.clear, true);
                button.Name = Make.Text("Name", rect, 12f, Palette.SegText, true, TextAlignmentOptions.MidlineLeft);
                button.Name.text = words.Endonym;
                button.Name.overflowMode = TextOverflowModes.Overflow;

                if (!string.IsNullOrEmpty(words.InEnglish))
                {
                    TextMeshProUGUI english = Make.Text("English", rect, 9.5f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
                    english.text = words.InEnglish;
                    english.overflowMode = TextOverflowModes.Overflow;
                }

                // A 2-unit underline along the bottom, shown only on the chosen language.
                button.Mark = Make.Layer("Underline", rect, null, Palette.Teal);
                button.Mark.rectTransform.anchorMax = new Vector2(1f, 0f);
                button.Mark.rectTransform.offsetMax = new Vector2(0f, 2f);

                // Picks the language through Words. The viewer redraws only when Words.Changed
                // reaches OnWordsChanged.
                rect.gameObject.AddComponent<Tap>().Click = () => Words.Choose(words.Code);
                _languages[a] = button;
            }

            Make.Layer("Rim", choices, Art.Box(9f, 1f), Palette.FieldEdge).transform.SetAsLastSibling();
        }

        private void ShowLanguages()
        {
            // Marks the language equal to Words.Current and resets the caption text.
            _languageCaption.text = Art.Safe(Words.Current.Language);
            for (int a = 0; a < _languages.Length; a++)
            {
                LanguageButton button = _languages[a];
                bool chosen = button.Words == Words.Current;
                button.Back.color = chosen ? Palette.SegOn : Color.clear;
                button.Name.color = chosen ? Color.white : Palette.SegText;
                button.Mark.enabled = chosen;
            }
        }

        // ---------- the options tab ----------

        private void BuildOptions(Transform page)
        {
            // Options page: a note shown only while joined and offline, then the personal section
            // from God to Boat and the shared section from Cash to Money.
            _bestNote = Make.Text("Note", page, 11.5f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
            _bestNote.textWrappingMode = TextWrappingModes.Normal;
            _bestNote.overflowMode = TextOverflowModes.Overflow;
            _bestNote.margin = new Vector4(0f, 2f, 0f, 6f);
            _bestNote.gameObject.AddComponent<Spread>();

            _forYou = new Section(page, "ForYou");
            // Walks Row values in increasing order, so every row valued from God to Boat gets a
            // line. Only the first has no divider above it.
            for (Row row = Row.God; row <= Row.Boat; row++)
            {
                AddLine(_forYou.Inner, row, row == Row.God);
            }

            _forAll = new Section(page, "ForAll");
            for (Row row = Row.Cash; row <= Row.Money; row++)
            {
                AddLine(_forAll.Inner, row, row == Row.Cash);
            }

            // Looked up after the loop above has built the Boat line.
            _boatLine = _lines[(int)Row.Boat];
        }

        private OptionLine AddLine(Transform list, Row row, bool first)
        {
            // Builds one option row: icon, name, the key cap for Boat, a tag saying who it
            // affects, and a note. Shot and Bet get folding tick choices, Stats a size slider.
            // Money gets the cash box, Boat the call button, and every other row an on/off switch
            // that writes through Switches.
            OptionLine line = new() { Row = row };

            RectTransform rect = Make.Node(row.ToString(), list);
            Make.Row(rect, 12f, Make.Pad(0, 0, 8, 8), TextAnchor.MiddleLeft);
            line.Rect = rect;
            line.Fade = rect.gameObject.AddComponent<CanvasGroup>();

            // Every line except the first in its list gets a divider at its top.
            if (!first)
            {
                TopLine(rect, 0f);
            }

            RectTransform text = Make.Node("Text", rect);
            Make.Column(text, 1f, null);
            Make.Size(text, -1f, -1f, 1f).minWidth = 0f;

            RectTransform title = Make.Node("Title", text);
            Make.Row(title, 0f, null, TextAnchor.MiddleLeft);
            Make.Size(Make.Paint(Make.Node("Icon", title), Art.Picture(PictureOf(row)), Color.white, false), 20f, 20f, -1f);
            Spacer(title, 10f);
            line.Name = Make.Text("Name", title, 14f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            Make.Size(line.Name, -1f, -1f, -1f).minWidth = 30f;

            if (row == Row.Boat)
            {
                Spacer(title, 6f);
                _keyCap = new KeyCap(title, StartCapture);
            }

            Spacer(title, 5f);
            // Shared rows get a teal tag, personal ones green.
            bool everyone = ForAll(row);
            line.Tag = Make.Text("Who", title, 11f, everyone ? Palette.Teal : Palette.Green, true, TextAlignmentOptions.MidlineLeft);
            line.Tag.overflowMode = TextOverflowModes.Overflow;

            line.Note = Make.Text("Note", text, 11.5f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
            line.Note.textWrappingMode = TextWrappingModes.Normal;
            line.Note.overflowMode = TextOverflowModes.Overflow;
            line.Note.richText = false;
            line.Note.margin = new Vector4(28f, 0f, 0f, 0f);

            if (row == Row.Shot)
            {
                // Shot gets one tick, for the default choice value; Bet gets two.
                AddChoices(line, text, default(Switches.Choice));
            }
            else if (row == Row.Bet)
            {
                AddChoices(line, text, Switches.Choice.BetMe, Switches.Choice.BetAll);
            }
            else if (row == Row.Stats)
            {
                AddSizeSlide(line, text);
            }

            if (row == Row.Money)
            {
                _balance = Make.Text("Balance", text, 11.5f, Palette.Balance, true, TextAlignmentOptions.MidlineLeft);
                _balance.margin = new Vector4(28f, 2f, 0f, 0f);
                _balance.richText = false;

                RectTransform controls = Make.Node("Controls", text);
                Make.Row(controls, 6f, Make.Pad(28, 0, 6, 0), TextAnchor.MiddleLeft);
                // Up to 7 digits, so the largest amount is 9,999,999.
                _amount = Field(controls, 24f, 12f, 7, true, out _);
                Make.Size(_amount, 70f, 24f, -1f);
                // Starts at 1000 without firing change events.
                _amount.SetTextWithoutNotify("1000");
                _addDollar = new Chip(controls, Palette.Green, () => AddMoney(Currency.Dollar));
                _addEuro = new Chip(controls, Palette.Green, () => AddMoney(Currency.Euro));

                RectTransform remove = Make.Node("Remove", text);
                Make.Row(remove, 6f, Make.Pad(28, 0, 6, 2), TextAnchor.MiddleLeft);
                // A 70-unit gap, the amount field's width, so the remove chips line up under the
                // add chips.
                Spacer(remove, 70f);
                _takeDollar = new Chip(remove, Palette.Red, () => RemoveMoney(Currency.Dollar));
                _takeEuro = new Chip(remove, Palette.Red, () => RemoveMoney(Currency.Euro));
            }
            else if (row == Row.Boat)
            {
                _bring = new Chip(rect, Palette.Teal, IslandHub.CallBoat);
            }
            else
            {
                // A per-call copy captured by the switch callback.
                Row which = row;
                line.Switch = new OnOff(rect, on => Switches.Set(which, on));
            }

            _lines[(int)row] = line;
            return line;
        }

        private static void AddChoices(OptionLine line, RectTransform text, params Switches.Choice[] choices)
        {
            // Adds a folding row of ticks, each of which sets its own choice through
            // Switches.SetChoice.
            RectTransform row = AddFold(line, text);
            line.Choices = choices;
            line.Ticks = new Tick[choices.Length];
            for (int a = 0; a < choices.Length; a++)
            {
                Switches.Choice which = choices[a];
                line.Ticks[a] = new Tick(row, on => Switches.SetChoice(which, on));
            }
        }

        private static void AddSizeSlide(OptionLine line, RectTransform text)
        {
            RectTransform row = AddFold(line, text);
            // Slider from 0.8 to 2 in steps of 0.05. StatsBox.Resize receives the size; the other
            // callback writes it to preferences only when it differs.
            line.Slide = new SlideBar(row, 0.8f, 2f, 0.05f, StatsBox.Resize, size =>
            {
                if (!Mathf.Approximately(Prefs.StatsSize.Value, size))
                {
                    Prefs.StatsSize.Value = size;
                }
            });
        }

        // The part under a line that folds open while its switch is on.
        private static RectTransform AddFold(OptionLine line, RectTransform text)
        {
            // The holder clips its row so the fold can show part of it while opening. The fold
            // motion sets the open share and switches the holder off at 0, so a closed fold takes
            // no space. It starts jumped to 0, closed.
            RectTransform holder = Make.Node("Choices", text);
            holder.gameObject.AddComponent<RectMask2D>();
            line.More = holder.gameObject.AddComponent<FoldBody>();

            RectTransform row = Make.Node("Row", holder);
            Make.Row(row, 18f, Make.Pad(28, 0, 6, 2), TextAnchor.MiddleLeft);

            FoldBody body = line.More;
            line.MoreFold = new Motion(k =>
            {
                body.Open = k;
                bool shown = k > 0f;
                if (body.gameObject.activeSelf != shown)
                {
                    body.gameObject.SetActive(shown);
                }
            });
            line.MoreFold.Jump(0f);
            return row;
        }

        private void ShowChoices(OptionLine line, bool open)
        {
            // Opens or closes a line's fold and updates its ticks and slider. In a stage-change
            // redraw it jumps. Otherwise the time scales with the distance left, at least a
            // quarter: a full fold takes 0.3 s, a half one 0.15 s, a tiny one 0.075 s.
            float target = open ? 1f : 0f;
            if (_instant)
            {
                line.MoreFold.Jump(target);
            }
            else if (line.MoreFold.Value != target)
            {
                float share = Mathf.Max(0.25f, Mathf.Abs(target - line.MoreFold.Value));
                line.MoreFold.Play(line.MoreFold.Value, target, FoldTime * share, Curve.Ease, null);
            }

            if (line.Ticks != null)
            {
                for (int a = 0; a < line.Ticks.Length; a++)
                {
                    line.Ticks[a].Set(Switches.EntryOf(line.Choices[a]).Value, !_instant);
                    // Ticks can be clicked only while the line itself is active.
                    line.Ticks[a].Clickable = line.Active;
                }
            }

            if (line.Slide != null)
            {
                line.Slide.Set(Prefs.StatsSize.Value);
            }
        }

        private static string PictureOf(Row row)
        {
            // Picture name for a row's icon. Any row not listed, Money included, gets the money
            // picture.
            switch (row)
            {
                case Row.God:
                    return "god";
                case Row.Hunger:
                    return "hunger";
                case Row.Poison:
                    return "poison";
                case Row.Ammo:
                    return "ammo";
                case Row.Head:
                    return "head";
                case Row.Shot:
                    return "shot";
                case Row.Drip:
                    return "drip";
                case Row.Bite:
                    return "bite";
                case Row.Bait:
                    return "bait";
                case Row.Keep:
                    return "keep";
                case Row.Boat:
                    return "boat";
                case Row.Wave:
                    return "wave";
                case Row.Cash:
                    return "cash";
                case Row.Gull:
                    return "gull";
                case Row.Safe:
                    return "safe";
                case Row.Bet:
                    return "bet";
                case Row.Freeze:
                    return "freeze";
                case Row.Stats:
                    return "stats";
                default:
                    return "money";
            }
        }

        private static bool ForAll(Row row)
        {
            // Boat, and every row valued from Cash to Freeze, affect everyone; the other rows
            // affect only the local player.
            return row == Row.Boat || (row >= Row.Cash && row <= Row.Freeze);
        }

        private static void Spacer(Transform parent, float width)
        {
            Make.Size(Make.Node("Gap", parent), width, 0f, -1f);
        }

        private static Image TopLine(RectTransform rect, float down)
        {
            // A 1-unit divider at the top of rect, moved down by down: 0 lies on the top edge, 10
            // lies 10 units lower.
            Image line = Make.Layer("Line", rect, null, Palette.Divider);
            RectTransform shape = line.rectTransform;
            shape.anchorMin = new Vector2(0f, 1f);
            shape.anchorMax = new Vector2(1f, 1f);
            shape.pivot = new Vector2(0.5f, 1f);
            shape.offsetMin = new Vector2(0f, -down - 1f);
            shape.offsetMax = new Vector2(0f, -down);
            return line;
        }

        private void AddMoney(Currency currency)
        {
            // Reads the amount as a long. Empty, non-numeric, zero and negative amounts do
            // nothing; otherwise the balance is redrawn straight after.
            if (!long.TryParse(_amount.text, out long amount) || amount <= 0L)
            {
                return;
            }

            Cashbox.Add(amount, currency);
            RefreshBalance();
        }

        private void RemoveMoney(Currency currency)
        {
            if (!long.TryParse(_amount.text, out long amount) || amount <= 0L)
            {
                return;
            }

            Cashbox.Remove(amount, currency);
            RefreshBalance();
        }

        private void ShowOptionStates()
        {
            // Redraws every option row and the world tab for the current stage and online state.
            // Shared sections need Running, or Joined while online. Personal rows and Boat dim to
            // 0.4 when offline. Boat is active only online in a world, Money only when running,
            // and other rows when Switches allows.
            bool running = _stage == Stage.Running;
            bool joined = _stage == Stage.Joined;

            _forAll.Rect.gameObject.SetActive(running || joined && _online);
            _boatPart.Rect.gameObject.SetActive(running || joined && _online);
            ShowWorldStates();
            _bestNote.gameObject.SetActive(joined && !_online);
            _lines[(int)Row.Money].Rect.gameObject.SetActive(running);

            foreach (OptionLine line in _lines)
            {
                if (line == null)
                {
                    continue;
                }

                // For example, a personal row while joined and offline is dimmed and its switch
                // drawn off, even if the setting itself is on.
                bool dimmed = (Switches.ReachOf(line.Row) == Switches.Reach.Personal || line.Row == Row.Boat) && !_online;
                line.Active = line.Row == Row.Boat
                    ? _online && Session.InWorld
                    : line.Row == Row.Money ? running : Switches.CanSwitch(line.Row);
                line.Fade.alpha = dimmed ? 0.4f : 1f;

                if (line.Switch != null)
                {
                    line.Switch.Set(Switches.IsOn(line.Row) && !dimmed, !_instant);
                    line.Switch.Clickable = line.Active;
                }

                if (line.More != null)
                {
                    // The fold opens with the switch, except that Bet's choices stay closed unless
                    // running. Each line with a fold is a Shot, Bet or Stats line, and those
                    // always get a switch.
                    ShowChoices(line, line.Switch.On && (line.Row != Row.Bet || running));
                }
            }

            _bring.Enabled = _boatLine.Active;
            _keyCap.Tap.Enabled = _boatLine.Active;
            // A boat key capture cannot continue once the boat line goes inactive.
            if (!_boatLine.Active && _capturing && !_catchingOpenKey)
            {
                EndCapture(null);
            }

            // The cash controls respond only when running.
            _addDollar.Enabled = running;
            _addEuro.Enabled = running;
            _takeDollar.Enabled = running;
            _takeEuro.Enabled = running;
            _amount.interactable = running;
        }

        private void RefreshBalance()
        {
            // Works only when running, and redraws the balance only when either amount changed
            // since the last draw.
            if (_stage != Stage.Running)
            {
                return;
            }

            int dollars = MoneyManager.Money;
            int euros = MoneyManager.Euro;
            if (dollars == _shownDollars && euros == _shownEuros)
            {
                return;
            }

            _shownDollars = dollars;
            _shownEuros = euros;
            _balance.text = Art.Safe(Cashbox.Balance(Words.Current));
        }

        // ---------- texts ----------

        // The one place every visible string is decided, so switching language changes all of them
        // and not some.
        private void Relabel()
        {
            // Rewrites every text from the current Words: languages, tabs, island, section titles,
            // each option line, the boat button, the key captions, the cash chips, and the world,
            // players and server tabs. A running capture keeps its prompt, while a refusal still
            // shown is dropped.
            Words w = Words.Current;
            ShowLanguages();
            LabelTabs();
            ShowIsland(true);

            _forYou.Title.text = Art.Safe(w.ForYou);
            _forAll.Title.text = Art.Safe(w.ForAll);
            _bestNote.text = Art.Safe(w.BestWithAll);

            foreach (OptionLine line in _lines)
            {
                if (line == null)
                {
                    continue;
                }

                bool everyone = ForAll(line.Row);
                line.Name.text = Art.Safe(w.Row(line.Row, 0));
                line.Note.text = Art.Safe(w.Row(line.Row, 1));
                line.Note.color = Palette.TextDim;
                // The tag is measured after its text is set, and its minimum width fixed to that,
                // so it is not squeezed.
                line.Tag.text = "(" + Art.Safe(everyone ? w.TagAll : w.TagYou) + ")";
                Make.Size(line.Tag, -1f, -1f, -1f).minWidth = line.Tag.GetPreferredValues(line.Tag.text).x;

                if (line.Ticks != null)
                {
                    for (int a = 0; a < line.Ticks.Length; a++)
                    {
                        line.Ticks[a].Label.text = Art.Safe(w.ChoiceText(line.Choices[a]));
                    }
                }

                if (line.Slide != null)
                {
                    line.Slide.Caption.text = Art.Safe(w.StatSize);
                }
            }

            // Keeps the done label while its time has not run out.
            _bring.Say(Art.Safe(_doneLeft > 0f ? w.Done : w.Bring));
            _keyCap.Tip = Art.Safe(w.KeyTip);
            _openKeyCap.Tip = Art.Safe(w.KeyChange);
            if (_capturing && _catchingOpenKey)
            {
                _languageCaption.text = Art.Safe(w.KeyWait);
                _languageCaption.color = Palette.Tell;
            }
            else if (_capturing)
            {
                _boatLine.Note.text = Art.Safe(w.KeyWait);
                _boatLine.Note.color = Palette.Tell;
            }
            else if (_refusedLeft > 0f)
            {
                // A refusal is not carried over into the new language; the key shows its state.
                _refusedLeft = 0f;
                ShowKeyState();
            }
            else
            {
                ShowKeyState();
            }

            _addDollar.Say("+ $");
            _addEuro.Say(Art.Safe("+ €"));
            _takeDollar.Say(Art.Safe("− $"));
            _takeEuro.Say(Art.Safe("− €"));

            // Each pair of chips gets the wider width of the pair, so add and remove for one
            // currency have equal widths.
            float cashWidest = Mathf.Max(_addDollar.Width, _takeDollar.Width);
            float eurosWidest = Mathf.Max(_addEuro.Width, _takeEuro.Width);
            _addDollar.MinWidth = cashWidest;
            _takeDollar.MinWidth = cashWidest;
            _addEuro.MinWidth = eurosWidest;
            _takeEuro.MinWidth = eurosWidest;

            // Makes RefreshBalance redraw so the balance is written in the new language.
            _shownDollars = int.MinValue;

            // The tab sections relabel last, after the shared texts.
            RelabelWorld(w);
            RelabelPlayers(w);
            RelabelServer(w);
        }

        // ---------- players ----------

        // One bit per thing that changes how the row is shown, so the row is only redrawn when the
        // number changes.
        private const int LookMe = 1;
        private const int LookServer = 2;
        private const int LookAfk = 4;
        private const int LookDown = 8;
        private const int LookRunning = 16;
        /// <summary>
        /// For example, the local player in a running world with heal available has 1 | 16 | 32 =
        /// 49. ShowPerson runs only when this combined number changes.
        /// </summary>
        private const int LookHeal = 32;

        private void BuildPlayers(Transform page)
        {
            // Players page: a section with its count shown, and Seats rows built up front.
            _players = new Section(page, "Players");
            _players.Count.gameObject.SetActive(true);
            _peopleList = Make.Node("List", _players.Inner);
            Make.Column(_peopleList, 0f, Make.Pad(-8, -8, 0, 0));
            for (int a = 0; a < Seats; a++)
            {
                AddPerson();
            }
        }

        private PlayerLine AddPerson()
        {
            // Builds one hidden player row: hover tint, a state dot with glow, the name, four
            // badges and six action chips that wrap. Each chip acts on whoever line.Player is at
            // the moment of the click, so a row can be reused. Heal and Revive zero the poll
            // timer, so the new state shows on the next frame.
            PlayerLine line = new();
            line.Rect = Make.Node("Player", _peopleList);
            line.Holder = line.Rect.gameObject.AddComponent<FoldBody>();
            line.Fade = line.Rect.gameObject.AddComponent<CanvasGroup>();

            RectTransform content = Make.Node("Inner", line.Rect);
            Make.Column(content, 0f, Make.Pad(8, 8, 7, 7));

            line.Back = Make.Paint(content, Art.Box(8f, 0f), Color.clear, true);
            Tap hover = content.gameObject.AddComponent<Tap>();
            hover.Enter = () => line.Back.color = Palette.RowHover;
            hover.Leave = () => line.Back.color = Color.clear;

            RectTransform top = Make.Node("Top", content);
            Make.Row(top, 9f, null, TextAnchor.MiddleLeft);

            // The dot before the name shows the player's state; the glow behind it follows it.
            RectTransform anchor = Make.Node("Dot", top);
            Make.Size(anchor, 8f, 8f, -1f);
            line.Glow = Make.Layer("Glow", anchor, Art.Glow, Palette.Green);
            line.Glow.rectTransform.offsetMin = new Vector2(-8f, -8f);
            line.Glow.rectTransform.offsetMax = new Vector2(8f, 8f);

            line.Dot = Make.Layer("Face", anchor, Art.Dot, Palette.Green);

            line.Name = Make.Text("Name", top, 14f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            line.Name.richText = false;
            Make.Size(line.Name, -1f, -1f, 1f).minWidth = 0f;

            line.You = AddBadge(top, Palette.TagText, Palette.TagBack, false);
            line.Server = AddBadge(top, Palette.Ink, Color.white, true);
            line.Afk = AddBadge(top, Palette.Amber, Palette.AfkBack, false);
            line.Down = AddBadge(top, Palette.DownText, Palette.DownBack, false);

            // The chips wrap onto a second line when they do not fit.
            line.Actions = Make.Node("Actions", content);
            FlowRow chips = line.Actions.gameObject.AddComponent<FlowRow>();
            chips.padding = Make.Pad(17, 0, 7, 1);

            line.MeTo = new Chip(line.Actions, Palette.Teal, () => PlayerFunctions.GoTo(line.Player));
            line.ToMe = new Chip(line.Actions, Palette.Teal, () => PlayerFunctions.Fetch(line.Player));
            line.Heal = new Chip(line.Actions, Palette.Green, () =>
            {
                PlayerFunctions.Heal(line.Player);
                _poll = 0f;
            });
            line.Revive = new Chip(line.Actions, Palette.Violet, () =>
            {
                PlayerFunctions.Revive(line.Player);
                _poll = 0f;
            });
            line.Kick = new Chip(line.Actions, Palette.Amber, () => Remove(line, false));
            line.Ban = new Chip(line.Actions, Palette.Red, () => Remove(line, true));

            // Kick or ban fade-out: alpha drops to 0 while the row shifts by 24 units.
            line.Out = new Motion(k =>
            {
                line.Fade.alpha = 1f - Mathf.Clamp01(k);
                line.Holder.Shift = 24f * k;
            });

            line.Rect.gameObject.SetActive(false);
            _people.Add(line);
            return line;
        }

        private static Badge AddBadge(Transform parent, Color text, Color back, bool blend)
        {
            // A small rounded label, hidden until ShowPerson shows it. The server badge gets a
            // green-to-teal blend.
            Badge badge = new();
            badge.Rect = Make.Node("Badge", parent);
            Make.Row(badge.Rect, 0f, Make.Pad(6, 6, 2, 2), TextAnchor.MiddleCenter);

            Image body = Make.Paint(badge.Rect, Art.Box(5f, 0f), back, false);
            if (blend)
            {
                body.gameObject.AddComponent<SideBlend>().Set(Palette.Green, Palette.Teal);
            }

            badge.Text = Make.Text("Text", badge.Rect, 10.5f, text, true, TextAlignmentOptions.MidlineLeft);
            badge.Text.characterSpacing = 5.7f;
            badge.Text.overflowMode = TextOverflowModes.Overflow;
            badge.Rect.gameObject.SetActive(false);
            return badge;
        }

        // Kick and Ban both take the player out; the row fades away while that goes through.
        private void Remove(PlayerLine line, bool ban)
        {
            // Ignores a row with no player or one already fading. Otherwise it kicks or bans, then
            // fades the row. _leavingNow keeps the roster refresh away until the fade ends, and
            // the end callback polls at once.
            Player who = line.Player;
            if (who == null || line.Out.Running)
            {
                return;
            }

            if (ban)
            {
                PlayerFunctions.Ban(who);
            }
            else
            {
                PlayerFunctions.Kick(who);
            }

            Tips.Hide();
            _leavingNow++;
            line.Out.Play(0f, 1f, SwitchTime, Curve.Spring, () =>
            {
                _leavingNow--;
                _poll = 0f;
            });
        }

        private void RefreshPlayers()
        {
            // While a row is fading out the roster is not settled yet.
            if (_leavingNow > 0)
            {
                return;
            }

            // Fills rows in roster order, skipping null, deinitialising and leaving players, and
            // adds rows when more are listed than exist. A row given a new player resets its look,
            // and a changed look number redraws it. Rows past the last player are hidden and
            // freed. The count label and tab change only when the count does.
            bool running = _stage == Stage.Running;
            Player me = Session.Me;
            List<Player> roster = PlayerManager.Players;

            int shown = 0;
            for (int a = 0; a < roster.Count; a++)
            {
                Player player = roster[a];
                if (player == null || player.IsDeinitializing || PlayerFunctions.IsLeaving(player.SteamID))
                {
                    continue;
                }

                if (shown == _people.Count)
                {
                    // A row made now takes the current texts, as the rows built at the start did.
                    AddPerson();
                    RelabelPlayers(Words.Current);
                }

                PlayerLine line = _people[shown];
                shown++;

                bool down = Roster.IsDown(player);
                int now = (player == me ? LookMe : 0) |
                          (Roster.RunsServer(player) ? LookServer : 0) |
                          (player.IsAfk ? LookAfk : 0) |
                          (down ? LookDown : 0) |
                          (running ? LookRunning : 0) |
                          (running || _online ? LookHeal : 0);

                if (line.Player != player)
                {
                    line.Player = player;
                    line.Called = Session.NameOf(player);
                    line.Name.text = line.Called;
                    // A look number is always 0 or more, so -1 makes ShowPerson run for the new
                    // player.
                    line.Look = -1;
                    line.Fade.alpha = 1f;
                    line.Holder.Shift = 0f;
                    line.Back.color = Color.clear;
                    if (!line.Rect.gameObject.activeSelf)
                    {
                        line.Rect.gameObject.SetActive(true);
                    }

                    // The teleport labels contain the player's name, so they are rebuilt with it.
                    LabelTeleports(line, Words.Current);
                }

                if (line.Look != now)
                {
                    line.Look = now;
                    ShowPerson(line, now);
                }
            }

            // Rows whose player has gone are kept hidden for the next one that joins, not destroyed.
            for (int a = shown; a < _people.Count; a++)
            {
                PlayerLine line = _people[a];
                if (line.Player != null || line.Rect.gameObject.activeSelf)
                {
                    line.Player = null;
                    line.Look = -1;
                    line.Rect.gameObject.SetActive(false);
                }
            }

            if (shown != _seated)
            {
                _seated = shown;
                // Counts up to 8 reuse the cached labels; 9 or more builds one, such as "9 / 8".
                _players.Count.text = shown < Seated.Length ? Seated[shown] : shown + " / " + Seats;
                LabelTabs();
            }
        }

        private static void ShowPerson(PlayerLine line, int look)
        {
            // Applies a look number. Down wins over AFK, so a down player shows the down colour
            // and badge only, with the glow off.
            bool me = (look & LookMe) != 0;
            bool down = (look & LookDown) != 0;
            bool afk = !down && (look & LookAfk) != 0;
            bool running = (look & LookRunning) != 0;

            Color state = down ? Palette.Down : afk ? Palette.Amber : Palette.Green;
            line.Dot.color = state;
            line.Glow.enabled = !down;
            line.Glow.color = Palette.Alpha(state, 0.9f);

            SetShown(line.You.Rect, me);
            SetShown(line.Server.Rect, (look & LookServer) != 0);
            SetShown(line.Afk.Rect, afk);
            SetShown(line.Down.Rect, down);

            // Nobody teleports to themselves.
            line.MeTo.Shown = !me;
            // Fetching to me and kick or ban need a running world and another player. Heal shows
            // with the heal bit. Revive is always shown but works only on a down player. Fetch and
            // heal are disabled for a down player.
            line.ToMe.Shown = running && !me;
            line.ToMe.Enabled = !down;
            line.Heal.Shown = (look & LookHeal) != 0;
            line.Heal.Enabled = !down;
            line.Revive.Shown = true;
            line.Revive.Enabled = down;
            line.Kick.Shown = running && !me;
            line.Ban.Shown = running && !me;

            SetShown(line.Actions, true);
        }

        // Only the part that changed.
        private static void SetShown(Component part, bool shown)
        {
            // Calls SetActive only when the state would change.
            if (part.gameObject.activeSelf != shown)
            {
                part.gameObject.SetActive(shown);
            }
        }

        private void RelabelPlayers(Words words)
        {
            // Sets every badge, chip and tip text on every pooled row, hidden ones included, so a
            // reused row is already in the current language.
            _players.Title.text = Art.Safe(words.PlayerOptions);
            for (int a = 0; a < _people.Count; a++)
            {
                PlayerLine line = _people[a];
                line.You.Text.text = Art.Safe(words.You);
                line.Server.Text.text = Art.Safe(words.ServerTag);
                line.Afk.Text.text = Art.Safe(words.Afk);
                line.Down.Text.text = Art.Safe(words.Down);
                line.Heal.Say(Art.Safe(words.Heal));
                line.Revive.Say(Art.Safe(words.Revive));
                line.Kick.Say(Art.Safe(words.Kick));
                line.Kick.Tip = Art.Safe(words.TipKick);
                line.Ban.Say(Art.Safe(words.Ban));
                line.Ban.Tip = Art.Safe(words.TipBan);
                LabelTeleports(line, words);
            }
        }

        private static void LabelTeleports(PlayerLine line, Words words)
        {
            line.MeTo.Say(Teleport(words.MeTo, line.Called));
            line.ToMe.Say(Teleport(words.ToMe, line.Called));
        }

        // With the mark sheet the player and the arrow are drawn as marks; without it the name is
        // written out, cut short and kept from being read as rich text.
        private static string Teleport(string pattern, string who)
        {
            // Fills a teleport label's {p}. With the mark sheet, {p} and the arrow become sprite
            // marks. Without it, a name longer than 11 characters is cut to 10 plus an ellipsis,
            // so a 15-character name shows its first 10. The name is wrapped in noparse tags, with
            // any closing noparse tag in it removed so it cannot end the block early.
            if (Marks.Sheet != null)
            {
                return Art.Safe(pattern.Replace("{p}", Marks.Tag(0, true)).Replace("→", Marks.Tag(1, true)));
            }

            string name = who ?? string.Empty;
            if (name.Length > 11)
            {
                name = name.Substring(0, 10) + Art.Safe("…");
            }

            return Art.Safe(pattern).Replace("{p}", "<noparse>" + name.Replace("</noparse>", string.Empty) + "</noparse>");
        }

        // ---------- server ----------

        private void BuildServer(Transform page)
        {
            // Server page: the open save's name with a rename chip and hint, the caption and list
            // of other saves, the hidden holder for the rename field, then the Wave and Stats
            // lines with their dividers.
            _server = new Section(page, "Server");

            RectTransform current = Make.Node("Current", _server.Inner);
            Make.Column(current, 0f, null);
            _currentCaption = Caption(current);

            RectTransform nameRow = Make.Node("NameRow", current);
            Make.Row(nameRow, 8f, null, TextAnchor.MiddleLeft);
            _currentField = Field(nameRow, 28f, 14f, 32, false, out _);
            Make.Size(_currentField, -1f, 28f, 1f).minWidth = 0f;
            // Each keystroke rechecks the name, and Enter submits as the chip does.
            _currentField.onValueChanged.AddListener(_ => ShowCurrentState());
            _currentField.onSubmit.AddListener(_ => SubmitCurrent());
            _currentRename = new Chip(nameRow, Palette.Green, SubmitCurrent);
            _currentHint = Hint(current);
            _currentBlock = current.gameObject;

            _savesCaption = Caption(_server.Inner);
            _saveList = Make.Node("Saves", _server.Inner);
            Make.Column(_saveList, 0f, null);

            // The rename field lives here while no save is being renamed.
            _spare = Make.Node("Spare", _server.Inner);
            Make.Size(_spare, -1f, 0f, -1f);
            _editField = Field(_spare, 28f, 14f, 32, false, out _);
            Make.Size(_editField, -1f, 28f, 1f).minWidth = 0f;
            _editField.onValueChanged.AddListener(_ => ShowEditState());
            _editField.onSubmit.AddListener(_ => SubmitEdit());
            _spare.gameObject.SetActive(false);

            RectTransform options = Make.Node("ServerOptions", _server.Inner);
            Make.Column(options, 0f, Make.Pad(0, 0, 14, 0));
            TopLine(options, 10f);
            AddLine(options, Row.Wave, true);
            // The Stats line gets a divider at its top, which ArrangeStage shows only when
            // running.
            _statsDivider = TopLine(AddLine(options, Row.Stats, true).Rect, 0f).gameObject;
        }

        private static TextMeshProUGUI Caption(Transform parent)
        {
            TextMeshProUGUI caption = Make.Text("Caption", parent, 12f, Palette.Caption, false, TextAlignmentOptions.MidlineLeft);
            caption.margin = new Vector4(0f, 4f, 0f, 5f);
            return caption;
        }

        private static TextMeshProUGUI Hint(Transform parent)
        {
            // A minimum height of 21 keeps the space while the hint is empty, so the layout does
            // not jump as messages come and go.
            TextMeshProUGUI hint = Make.Text("Hint", parent, 11.5f, Palette.Caption, false, TextAlignmentOptions.MidlineLeft);
            hint.textWrappingMode = TextWrappingModes.Normal;
            hint.overflowMode = TextOverflowModes.Overflow;
            hint.richText = false;
            hint.margin = new Vector4(0f, 4f, 0f, 2f);
            Make.Size(hint, -1f, -1f, -1f).minHeight = 21f;
            return hint;
        }

        private static string Problem(SaveNames.Verdict verdict)
        {
            Words w = Words.Current;
            // Message for a failed check. Any verdict not listed falls back to the general save
            // error.
            switch (verdict)
            {
                case SaveNames.Verdict.Empty:
                    return w.ErrEmpty;
                case SaveNames.Verdict.Reserved:
                    return w.ErrLocal;
                case SaveNames.Verdict.BadChar:
                    return w.ErrChar;
                case SaveNames.Verdict.System:
                    return w.ErrSystem;
                case SaveNames.Verdict.Taken:
                    return w.ErrDup;
                default:
                    return w.ErrSave;
            }
        }

        private static void Say(TextMeshProUGUI hint, string text, Color color)
        {
            hint.text = Art.Safe(text);
            hint.color = color;
        }

        private void ShowCurrentName()
        {
            // Reads the open save's name when running, with a missing save counted as an empty
            // name. The field is rewritten only when the name changed, so polling does not
            // overwrite what is being typed.
            if (_stage != Stage.Running)
            {
                return;
            }

            SaveManager.ServerSaveObject save = SaveManager.CurServerSave;
            string saved = save != null ? save.Name : string.Empty;
            if (saved == _currentSaved)
            {
                return;
            }

            _currentSaved = saved;
            _currentGood = false;
            _currentField.SetTextWithoutNotify(saved);
            ShowCurrentState();
        }

        private void ShowCurrentState()
        {
            // If the cleaned text equals the saved name there is nothing to rename: the chip turns
            // off, and the hint is cleared unless a rename just succeeded. Otherwise any verdict
            // but Fine is shown, and the chip turns on only for a fine name while renaming is
            // allowed.
            string typed = _currentField.text;
            if (SaveNames.Clean(typed) == _currentSaved)
            {
                if (!_currentGood)
                {
                    Say(_currentHint, string.Empty, Palette.Caption);
                }

                _currentRename.Enabled = false;
                return;
            }

            _currentGood = false;
            SaveNames.Verdict verdict = SaveNames.Check(_currentSaved, typed);
            Say(_currentHint, verdict == SaveNames.Verdict.Fine ? string.Empty : Problem(verdict), Palette.Bad);
            _currentRename.Enabled = verdict == SaveNames.Verdict.Fine && SaveNames.Allowed;
        }

        private void SubmitCurrent()
        {
            // Acts only while the chip is enabled, so Enter with an unchanged or invalid name does
            // nothing.
            if (!_currentRename.Enabled)
            {
                return;
            }

            SaveNames.Verdict verdict = SaveNames.RenameCurrent(_currentField.text);
            if (verdict != SaveNames.Verdict.Fine)
            {
                Say(_currentHint, Problem(verdict), Palette.Bad);
                return;
            }

            // Takes the new name back from the game when it can, otherwise the cleaned typed text,
            // and marks the list for refilling.
            SaveManager.ServerSaveObject renamed = SaveManager.CurServerSave;
            _currentSaved = renamed != null ? renamed.Name : SaveNames.Clean(_currentField.text);
            _currentField.SetTextWithoutNotify(_currentSaved);
            _currentGood = true;
            Say(_currentHint, Words.Current.Renamed.Replace("{v}", _currentSaved), Palette.Green);
            _currentRename.Enabled = false;
            _savesDirty = true;
        }

        // The other saves from the game's own list, newest first, each with its date. On the title
        // all saves are listed; in a running world the open one is left out.
        private void FillSaves()
        {
            // Any rename in progress is cancelled, because the rows are reassigned below.
            CancelEdit();
            bool title = _stage == Stage.Title;
            if (!title && _stage != Stage.Running)
            {
                return;
            }

            // In a running world, the open save's name, which is left out of the list comparing
            // without case. On the title nothing is left out.
            string open = !title && SaveManager.CurServerSave != null ? SaveManager.CurServerSave.Name : null;

            _saveOrder.Clear();
            List<SaveManager.ServerSaveObject> saves = SaveManager.ServerSaves;
            for (int a = 0; a < saves.Count; a++)
            {
                SaveManager.ServerSaveObject save = saves[a];
                if (save == null || string.IsNullOrEmpty(save.Name))
                {
                    continue;
                }

                if (open == null || !string.Equals(save.Name, open, StringComparison.OrdinalIgnoreCase))
                {
                    _saveOrder.Add(save);
                }
            }

            _saveOrder.Sort(NewestFirst);

            Words w = Words.Current;
            for (int a = 0; a < _saveOrder.Count; a++)
            {
                // Rows are reused in order, and a new one is made only when there are more saves
                // than rows.
                SaveLine line = a < _saveLines.Count ? _saveLines[a] : AddSave();
                SaveManager.ServerSaveObject save = _saveOrder[a];
                line.SaveName = save.Name;
                line.Name.text = save.Name;
                line.Date.text = Art.Safe(w.Stamp(save.LastSave));
                line.Button.Say(Art.Safe(w.Rename));
                line.Button.Tone = Palette.Blue;
                line.Button.Enabled = SaveNames.Allowed;
                // The row just renamed, matched exactly, gets a green note.
                bool moved = _renamedTo != null && string.Equals(save.Name, _renamedTo, StringComparison.Ordinal);
                line.Message.gameObject.SetActive(moved);
                if (moved)
                {
                    Say(line.Message, w.Renamed.Replace("{v}", save.Name), Palette.Green);
                }

                SetShown(line.Rect, true);
            }

            // Spare rows are hidden, not destroyed.
            for (int a = _saveOrder.Count; a < _saveLines.Count; a++)
            {
                SetShown(_saveLines[a].Rect, false);
            }

            _renamedTo = null;
            // The caption shows only while at least one save is listed.
            _savesCaption.gameObject.SetActive(_saveOrder.Count > 0);
            _saveOrder.Clear();
        }

        private SaveLine AddSave()
        {
            // A save row: divider, name, date and button, plus a hint row hidden until a rename or
            // a result needs it.
            SaveLine line = new();
            line.Rect = Make.Node("Save", _saveList);
            Make.Column(line.Rect, 0f, Make.Pad(0, 0, 6, 6));
            Make.Size(line.Rect, -1f, -1f, -1f).minHeight = 40f;
            TopLine(line.Rect, 0f);

            line.Top = Make.Node("Top", line.Rect);
            Make.Row(line.Top, 8f, null, TextAnchor.MiddleLeft);
            Make.Size(line.Top, -1f, -1f, -1f).minHeight = 28f;

            line.Name = Make.Text("Name", line.Top, 14f, Palette.Text, false, TextAlignmentOptions.MidlineLeft);
            line.Name.richText = false;
            Make.Size(line.Name, -1f, -1f, 1f).minWidth = 0f;

            line.Date = Make.Text("Date", line.Top, 11f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
            line.Date.overflowMode = TextOverflowModes.Overflow;

            line.Button = new Chip(line.Top, Palette.Blue, () => SaveButton(line));

            line.Message = Hint(line.Rect);
            line.Message.gameObject.SetActive(false);

            _saveLines.Add(line);
            return line;
        }

        // The row's button changes job while the row is being renamed: it confirms the new name.
        private void SaveButton(SaveLine line)
        {
            // One button starts a rename and, while that same row is being renamed, submits it.
            if (_editing == line)
            {
                SubmitEdit();
            }
            else
            {
                StartEdit(line);
            }
        }

        private void StartEdit(SaveLine line)
        {
            // Works only while renaming is allowed. Any other rename is cancelled first. The
            // single edit field is then moved into this row's top, in front of the name, filled
            // with the current name, selected and activated. The button stays off until a valid
            // change is typed.
            if (!SaveNames.Allowed)
            {
                return;
            }

            CancelEdit();
            _editing = line;
            line.Name.gameObject.SetActive(false);

            // The one rename field moves into the row in place of the name.
            RectTransform field = _editField.transform as RectTransform;
            field.SetParent(line.Top, false);
            field.SetSiblingIndex(0);

            _editField.SetTextWithoutNotify(line.SaveName);

            line.Button.Enabled = false;
            line.Button.Tone = Palette.Blue;
            Say(line.Message, string.Empty, Palette.Caption);
            line.Message.gameObject.SetActive(true);
            EventSystem system = EventSystem.current;
            if (system != null)
            {
                system.SetSelectedGameObject(_editField.gameObject);
            }

            _editField.ActivateInputField();
        }

        private void ShowEditState()
        {
            if (_editing == null)
            {
                return;
            }

            string typed = _editField.text;
            SaveNames.Verdict verdict = SaveNames.Check(_editing.SaveName, typed);
            // Ready only for a Fine verdict on a cleaned name that differs; the button then turns
            // green.
            bool changed = SaveNames.Clean(typed) != _editing.SaveName;
            Say(_editing.Message, verdict == SaveNames.Verdict.Fine ? string.Empty : Problem(verdict), Palette.Bad);

            bool ready = verdict == SaveNames.Verdict.Fine && changed;
            _editing.Button.Enabled = ready;
            _editing.Button.Tone = ready ? Palette.Green : Palette.Blue;
        }

        private void SubmitEdit()
        {
            // Acts only when ready. A failed rename shows its problem; a successful one records
            // the new name and refills the list, which also ends the edit.
            if (_editing == null || !_editing.Button.Enabled)
            {
                return;
            }

            string typed = _editField.text;
            SaveNames.Verdict verdict = SaveNames.RenameOther(_editing.SaveName, typed);
            if (verdict != SaveNames.Verdict.Fine)
            {
                Say(_editing.Message, Problem(verdict), Palette.Bad);
                return;
            }

            _renamedTo = SaveNames.Clean(typed);
            FillSaves();
        }

        private void CancelEdit()
        {
            // Ends a rename without saving: releases focus if the edit field had it, parks the
            // field back in its holder and restores the row.
            SaveLine line = _editing;
            if (line == null)
            {
                return;
            }

            _editing = null;

            if (_focus == _editField)
            {
                ReleaseFocus();
            }

            (_editField.transform as RectTransform).SetParent(_spare, false);
            line.Name.gameObject.SetActive(true);
            line.Message.gameObject.SetActive(false);
            line.Button.Tone = Palette.Blue;
            line.Button.Enabled = SaveNames.Allowed;
        }

        private void RelabelServer(Words words)
        {
            // Sets the server tab texts. A successful rename of the open save keeps its message,
            // now in the new language; otherwise, once a name has been read, the check runs again.
            // The list is refilled so dates and notes follow the language.
            _server.Title.text = Art.Safe(words.ServerOptions);
            _currentCaption.text = Art.Safe(words.CapCurrent);
            _savesCaption.text = Art.Safe(_stage == Stage.Title ? words.CapAll : words.CapOthers);
            _currentRename.Say(Art.Safe(words.Rename));
            for (int a = 0; a < _saveLines.Count; a++)
            {
                _saveLines[a].Button.Say(Art.Safe(words.Rename));
            }

            // What was already said survives a language change: the rename happened either way.
            if (_currentGood)
            {
                Say(_currentHint, words.Renamed.Replace("{v}", _currentSaved), Palette.Green);
            }
            else if (_currentSaved != null)
            {
                ShowCurrentState();
            }

            _savesDirty = true;
        }

        // ---------- the tabs ----------

        private void BuildTabs(Transform panel)
        {
            // Builds the tab bar: a rounded track, a glowing pill that ignores layout, and four
            // equal buttons. The pill is placed again whenever the track resizes, unless it is
            // animating.
            _tabBar = Make.Node("Tabs", panel);
            Make.Column(_tabBar, 0f, Make.Pad(14, 14, 0, 8));

            _track = Make.Node("Track", _tabBar);
            Make.Row(_track, 0f, Make.Pad(3, 3, 3, 3), TextAnchor.MiddleLeft).childForceExpandWidth = true;
            Make.Paint(_track, Art.Box(10f, 0f), Palette.Alpha(Color.black, 0.28f), false);
            Make.Layer("Rim", _track, Art.Box(10f, 1f), Palette.Alpha(Color.white, 0.06f));

            // The bar sits under the selected tab and slides between them, rather than each tab
            // carrying its own background.
            _pill = Make.Node("Pill", _track);
            _pill.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            _pill.anchorMin = Vector2.zero;
            _pill.anchorMax = new Vector2(0f, 1f);
            // Anchored and pivoted at the track's left and stretched to 3 units short of its top
            // and bottom. ShowPill sets its x and width.
            _pill.pivot = new Vector2(0f, 0.5f);
            _pill.offsetMin = new Vector2(0f, 3f);
            _pill.offsetMax = new Vector2(0f, -3f);

            Image halo = Make.Layer("Glow", _pill, Art.Haze(8f, 10f), Palette.Alpha(Palette.Teal, 0.35f));
            halo.rectTransform.offsetMin = new Vector2(-10f, -10f);
            halo.rectTransform.offsetMax = new Vector2(10f, 10f);
            Make.Layer("Face", _pill, Art.Aurora(8f), Color.white);

            _pillMove = new Motion(ShowPill);

            for (int a = 0; a < TabCount; a++)
            {
                TabButton button = new();
                Tab tab = (Tab)a;

                button.Rect = Make.Node(tab.ToString(), _track);
                // Flexible width 1 each, so the four tabs share the track equally.
                Make.Size(button.Rect, 0f, 30f, 1f);

                Image back = Make.Paint(button.Rect, null, Color.clear, true);
                back.canvasRenderer.cullTransparentMesh = true;

                button.Label = Make.Text("Label", button.Rect, 12.5f, Palette.Heading, true, TextAlignmentOptions.Center);
                Make.Fill(button.Label.rectTransform, 0f);
                button.Label.margin = new Vector4(6f, 0f, 6f, 0f);
                button.Label.characterSpacing = 2.4f;

                button.Tap = button.Rect.gameObject.AddComponent<Tap>();
                // A click switches with animation; hovering in or out only recolours the labels.
                button.Tap.Click = () => Switch(tab, true);
                button.Tap.Enter = PaintTabs;
                button.Tap.Leave = PaintTabs;
                _tabs[a] = button;
            }

            _track.gameObject.AddComponent<SizeWatch>().Changed = () =>
            {
                if (!_pillMove.Running)
                {
                    PlacePill(false);
                }
            };
        }

        private void BuildView(Transform panel)
        {
            // Builds the clipping view that holds the four pages. Each page spans the top, grows
            // to its content's height and has its own fade group.
            _view = Make.Node("Pages", panel);
            _viewSize = Make.Size(_view, -1f, 0f, -1f);
            // Clear but still a raycast target, so pointer events over empty parts of the view
            // land on it.
            Make.Paint(_view, null, Color.clear, true).canvasRenderer.cullTransparentMesh = true;

            // Lets a page be taller than the view it is in without spilling out of it.
            _view.gameObject.AddComponent<RectMask2D>();

            _scroll = _view.gameObject.AddComponent<SmoothScroll>();

            for (int a = 0; a < TabCount; a++)
            {
                RectTransform page = Make.Node(((Tab)a) + "Page", _view);
                page.anchorMin = new Vector2(0f, 1f);
                page.anchorMax = new Vector2(1f, 1f);
                page.pivot = new Vector2(0.5f, 1f);
                page.sizeDelta = Vector2.zero;

                page.gameObject.AddComponent<ColumnFlow>().padding = Make.Pad(16, 16, 0, 10);

                ContentSizeFitter fit = page.gameObject.AddComponent<ContentSizeFitter>();
                fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                _pageFades[a] = page.gameObject.AddComponent<CanvasGroup>();
                _pages[a] = page;
            }

            _switch = new Motion(ShowSwitch);
        }

        private bool HasTab(Tab tab)
        {
            // Joined and Running have every tab; any other stage has only Server.
            return _stage == Stage.Running || _stage == Stage.Joined || tab == Tab.Server;
        }

        private void Switch(Tab tab, bool animate)
        {
            // Shows a tab's page. The chosen tab is remembered even when its page is already
            // shown. A real change ends the previous switch and any capture, rename or focus,
            // activates the new page and rebuilds its layout so its height is known. While open
            // and with a previous page, it cross-fades and slides the pill; otherwise it swaps at
            // once.
            int index = (int)tab;
            _tab = tab;
            if (_page == index)
            {
                return;
            }

            int was = _page;
            FinishSwitch();
            Tips.Hide();
            EndCapture(null);
            CancelEdit();
            ReleaseFocus();

            RectTransform shown = _pages[index];
            shown.gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(shown);

            _page = index;
            _scroll.Follow(shown);
            PaintTabs();
            LabelTabs();

            // The pill slides over and the pages cross-fade over the same time.
            if (animate && was >= 0 && _open)
            {
                _leaving = was;
                _pageFades[was].blocksRaycasts = false;
                // The view height at the start, so FitView can blend to the new page's height.
                _heightFrom = _viewSize.preferredHeight;

                // FinishSwitch runs when the fade completes and hides the old page.
                _switch.Play(0f, 1f, PageTime, Curve.Linear, FinishSwitch);
                PlacePill(true);
                return;
            }

            if (was >= 0)
            {
                _pages[was].gameObject.SetActive(false);
            }

            ShowSwitch(1f);
            PlacePill(false);
        }

        private void FinishSwitch()
        {
            // Jumps a running switch to its end, then hides the page that was leaving and restores
            // its full alpha and raycasts for its next showing.
            if (_switch.Running)
            {
                _switch.Jump(1f);
            }

            if (_leaving < 0)
            {
                return;
            }

            _pages[_leaving].gameObject.SetActive(false);
            _pageFades[_leaving].alpha = 1f;
            _pageFades[_leaving].blocksRaycasts = true;
            _leaving = -1;
        }

        // The old page fades out first, then the new one fades in.
        private void ShowSwitch(float t)
        {
            // The old page fades out over the first 30 % of t; the new one fades in with an
            // ease-out over the last 70 %. At t = 0.65 the new page is at EaseOut(0.5) and the old
            // one already at 0.
            _switchAt = t;
            if (_page < 0)
            {
                return;
            }

            _pageFades[_page].alpha = Curve.EaseOut.At(Mathf.Clamp01((t - OutShare) / (1f - OutShare)));
            if (_leaving >= 0)
            {
                _pageFades[_leaving].alpha = 1f - Mathf.Clamp01(t / OutShare);
            }
        }

        // ---------- layout ----------

        // The view is as tall as the shown page, or as the shape the player dragged, but never
        // taller than the screen allows.
        private void FitView()
        {
            // Sets the view height on each late frame. With a dragged height, it is that height
            // minus the rest of the panel, held between LowestView and the cap; otherwise it is
            // the page height under the cap. During a switch it blends from the old height using
            // the switch's eased progress.
            if (_page < 0)
            {
                return;
            }

            float ceiling = ViewCap();
            float at = _height > 0f
                ? Mathf.Clamp(_height - Rest, LowestView, ceiling)
                : Mathf.Min(_pages[_page].rect.height, ceiling);

            float height = _switch.Running ? Mathf.Lerp(_heightFrom, at, Curve.Ease.At(_switchAt)) : at;
            if (Mathf.Abs(_viewSize.preferredHeight - height) > 0.01f)
            {
                _viewSize.minHeight = height;
                _viewSize.preferredHeight = height;
            }
        }

        private float ViewCap()
        {
            // The view's ceiling is the tallest panel minus everything that is not the view, but
            // at least LowestView. At size 0.86 on a 1080 canvas the tallest panel is 1040 / 0.86
            // ≈ 1209.3.
            return Mathf.Max(LowestView, TallestPanel - Rest);
        }

        // What the panel may be at its tallest, in its own units.
        private float TallestPanel => (_canvas.rect.height - HomeLeft) / Mathf.Max(0.1f, _sizeTarget);

        // Everything that is not the view itself.
        private float Rest => _panel.rect.height - _view.rect.height;

        // The place is taken from the tabs themselves rather than computed.
        private void PlacePill(bool animate)
        {
            // Moves the pill under the chosen tab using the tab's drawn rect; a hidden tab leaves
            // the pill where it is. The left edge is the anchored x minus width × pivot x, so a
            // tab at 120 with width 100 and pivot 0.5 starts at 70.
            RectTransform tab = _tabs[(int)_tab].Rect;
            if (!tab.gameObject.activeInHierarchy)
            {
                return;
            }

            float width = tab.rect.width;
            _pillTo = new Vector2(tab.anchoredPosition.x - width * tab.pivot.x, width);

            if (animate)
            {
                _pillFrom = new Vector2(_pill.anchoredPosition.x, _pill.sizeDelta.x);
                _pillMove.Play(0f, 1f, SwitchTime, Curve.Spring, null);
                return;
            }

            _pillMove.Jump(1f);
        }

        private void ShowPill(float k)
        {
            // Interpolates between the packed start and end while animating. Otherwise it uses the
            // end directly, so a jump lands exactly on it.
            Vector2 at = _pillMove.Running ? Vector2.LerpUnclamped(_pillFrom, _pillTo, k) : _pillTo;
            _pill.anchoredPosition = new Vector2(at.x, 0f);
            _pill.sizeDelta = new Vector2(at.y, _pill.sizeDelta.y);
        }

        private void PaintTabs()
        {
            // The chosen tab is drawn in ink, a hovered one in the hover colour, the others in the
            // heading colour.
            for (int a = 0; a < TabCount; a++)
            {
                TabButton button = _tabs[a];
                button.Label.color = a == (int)_tab ? Palette.Ink : button.Tap.Hovered ? Palette.TabHover : Palette.Heading;
            }
        }

        // The players tab carries the number of players in the world.
        private void LabelTabs()
        {
            // Writes every tab name. The Players tab adds the seat count, such as "3/8", in a
            // colour tag: ink on the chosen tab, teal otherwise.
            Words words = Words.Current;
            for (int a = 0; a < TabCount; a++)
            {
                string name = Art.Safe(TabName((Tab)a, words));
                if (a == (int)Tab.Players && _seated >= 0)
                {
                    name = name + " <color=" + Palette.Tag(a == (int)_tab ? Palette.Ink : Palette.Teal) + ">" +
                           _seated + "/" + Seats + "</color>";
                }

                _tabs[a].Label.text = name;
            }
        }

        private static string TabName(Tab tab, Words words)
        {
            switch (tab)
            {
                case Tab.Options:
                    return words.TabOptions;
                case Tab.World:
                    return words.TabWorld;
                case Tab.Players:
                    return words.TabPlayers;
                default:
                    return words.TabServer;
            }
        }

        // ---------- the world tab ----------

        // Each line looks like an option line; the button is a chip, with the result written
        // into the line's note for a while.
        private void BuildWorld(Transform page)
        {
            // The amount sits above the lines: the same number goes to whichever button is pressed.
            RectTransform box = Make.Node("Amount", page);
            // World page: the amount box, then the fish, seagull, weapon and boat sections. The
            // boat section holds the Freeze option line.
            Make.Column(box, 0f, Make.Pad(0, 0, 4, 2));
            box.gameObject.AddComponent<Spread>();
            RectTransform inner = Make.Node("Box", box);
            Make.Row(inner, 10f, Make.Pad(10, 10, 8, 8), TextAnchor.MiddleLeft);
            Make.Paint(inner, Art.Box(9f, 0f), Palette.Alpha(Palette.Teal, 0.06f), false);
            Make.Layer("Rim", inner, Art.Box(9f, 1f), Palette.Alpha(Palette.Teal, 0.18f));

            _amountName = Make.Text("Name", inner, 14f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            _amountName.overflowMode = TextOverflowModes.Overflow;

            _bringAmount = Field(inner, 24f, 12f, AmountDigits, true, out _);
            Make.Size(_bringAmount, 70f, 24f, -1f);

            // Its text is set by RelabelWorld; the input field shows it while the amount is empty.
            _amountAll = Placeholder(_bringAmount, 12f);

            _amountNote = Make.Text("Note", inner, 11.5f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
            Make.Size(_amountNote, -1f, -1f, 1f).minWidth = 0f;

            _fishPart = new Section(page, "FishOptions");
            AddWorldLine(_fishPart.Inner, Act.CookFish, "cookfish", Palette.Cook, true);
            AddWorldLine(_fishPart.Inner, Act.BringCooked, "cookedfish", Palette.Teal, false);
            AddWorldLine(_fishPart.Inner, Act.BringRaw, "rawfish", Palette.Teal, false);
            AddWorldLine(_fishPart.Inner, Act.BringFish, "allfish", Palette.Teal, false);

            _gullPart = new Section(page, "SeagullOptions");
            AddWorldLine(_gullPart.Inner, Act.KillGulls, "killgull", Palette.Red, true);
            AddWorldLine(_gullPart.Inner, Act.BringGulls, "deadgull", Palette.Teal, false);
            AddWorldLine(_gullPart.Inner, Act.CookGulls, "cookgull", Palette.Cook, false);

            _weaponPart = new Section(page, "WeaponOptions");
            AddWorldLine(_weaponPart.Inner, Act.BringWeapons, "weapon", Palette.Teal, true);

            _boatPart = new Section(page, "BoatOptions");
            AddLine(_boatPart.Inner, Row.Freeze, true);
        }

        private void AddWorldLine(Transform list, Act act, string picture, Color tone, bool first)
        {
            // Builds a world action row laid out like an option row, with a chip that runs the
            // action. Actions that work on one's own catch also get a tick that stores the choice
            // and redraws the world tab.
            WorldLine line = new() { Act = act };

            RectTransform rect = Make.Node(act.ToString(), list);
            Make.Row(rect, 12f, Make.Pad(0, 0, 8, 8), TextAnchor.MiddleLeft);
            line.Fade = rect.gameObject.AddComponent<CanvasGroup>();

            if (!first)
            {
                TopLine(rect, 0f);
            }

            RectTransform text = Make.Node("Text", rect);
            Make.Column(text, 1f, null);
            Make.Size(text, -1f, -1f, 1f).minWidth = 0f;

            RectTransform title = Make.Node("Title", text);
            Make.Row(title, 0f, null, TextAnchor.MiddleLeft);
            Make.Size(Make.Paint(Make.Node("Icon", title), Art.Picture(picture), Color.white, false), 20f, 20f, -1f);
            Spacer(title, 10f);
            line.Name = Make.Text("Name", title, 14f, Palette.Text, true, TextAlignmentOptions.MidlineLeft);
            Make.Size(line.Name, -1f, -1f, -1f).minWidth = 30f;
            Spacer(title, 5f);
            line.Tag = Make.Text("Who", title, 11f, Palette.Teal, true, TextAlignmentOptions.MidlineLeft);
            line.Tag.overflowMode = TextOverflowModes.Overflow;

            line.Note = Make.Text("Note", text, 11.5f, Palette.TextDim, false, TextAlignmentOptions.MidlineLeft);
            line.Note.textWrappingMode = TextWrappingModes.Normal;
            line.Note.overflowMode = TextOverflowModes.Overflow;
            line.Note.richText = false;
            line.Note.margin = new Vector4(28f, 0f, 0f, 0f);

            if (WorldFunctions.ForOwnCatch(act))
            {
                RectTransform choices = Make.Node("Choices", text);
                Make.Row(choices, 18f, Make.Pad(28, 0, 6, 0), TextAnchor.MiddleLeft);
                line.Mine = new Tick(choices, on =>
                {
                    Prefs.OnlyMyCatch(act).Value = on;
                    ShowWorldStates();
                });
            }

            line.Button = new Chip(rect, tone, () => RunWorld(line));
            _world[(int)act] = line;
        }

        private void RunWorld(WorldLine line)
        {
            // Reads the amount: empty or unreadable text leaves 0, and negatives become 0. The
            // count the action returns is written into the note, or a nothing-found note when it
            // is 0 or less, for ResultTime.
            int count = 0;
            if (!string.IsNullOrEmpty(_bringAmount.text))
            {
                int.TryParse(_bringAmount.text, out count);
            }

            int done = WorldFunctions.Run(line.Act, Mathf.Max(0, count));

            Words words = Words.Current;
            if (done > 0)
            {
                line.Note.text = Art.Safe(ResultOf(line.Act, words).Replace("{n}", done.ToString()));
                line.Note.color = Palette.Tell;
            }
            else
            {
                line.Note.text = Art.Safe(words.NothingFound);
                line.Note.color = Palette.Bad;
            }

            line.ResultLeft = ResultTime;
        }

        private static string ResultOf(Act act, Words words)
        {
            // Result pattern for the note, with {n} standing for the count.
            switch (act)
            {
                case Act.CookFish:
                case Act.CookGulls:
                    return words.Cooked;
                case Act.KillGulls:
                    return words.Killed;
                default:
                    return words.Brought;
            }
        }

        private static string ButtonOf(Act act, Words words)
        {
            switch (act)
            {
                case Act.CookFish:
                case Act.CookGulls:
                    return words.Cook;
                case Act.KillGulls:
                    return words.Kill;
                default:
                    return words.Bring;
            }
        }

        private static void TagWorldLine(WorldLine line, string tag)
        {
            // Rewrites the tag and re-measures its width only when the text differs.
            if (line.Tag.text != tag)
            {
                line.Tag.text = tag;
                Make.Size(line.Tag, -1f, -1f, -1f).minWidth = line.Tag.GetPreferredValues(tag).x;
            }
        }

        private void CountDownWorld(float delta)
        {
            // Counts down each result note and restores the normal note when its time is up.
            foreach (WorldLine line in _world)
            {
                if (line.ResultLeft > 0f)
                {
                    line.ResultLeft -= delta;
                    if (line.ResultLeft <= 0f)
                    {
                        ShowWorldNote(line, Words.Current);
                    }
                }
            }
        }

        private void ResetWorld()
        {
            // Restores any result note still shown; ResetTimers calls it on Close.
            foreach (WorldLine line in _world)
            {
                if (line.ResultLeft > 0f)
                {
                    ShowWorldNote(line, Words.Current);
                }
            }
        }

        private void ShowWorldNote(WorldLine line, Words words)
        {
            // The normal note: the action's description when it can run now, otherwise the note
            // that only the server player can use it.
            line.ResultLeft = 0f;
            bool online = _stage == Stage.Running || WorldFunctions.ForOwnCatch(line.Act);
            line.Note.text = Art.Safe(online ? words.ActText(line.Act, 1) : words.ServerPlayerOnly);
            line.Note.color = Palette.TextDim;
        }

        private void ShowWorldStates()
        {
            // Enables each action when running or when it works on one's own catch, and dims the
            // rest to 0.4. Own-catch ticks show the stored choice and can be clicked only when
            // running. The tag says who is affected, and every note not showing a result is reset.
            Words w = Words.Current;

            bool running = _stage == Stage.Running;
            foreach (WorldLine line in _world)
            {
                bool online = running || WorldFunctions.ForOwnCatch(line.Act);
                line.Button.Enabled = online;
                line.Fade.alpha = online ? 1f : 0.4f;

                if (line.Mine != null)
                {
                    line.Mine.Set(WorldFunctions.OwnCatchOnly(line.Act), !_instant);
                    line.Mine.Clickable = running;
                }

                bool own = online && WorldFunctions.OwnCatchOnly(line.Act);
                TagWorldLine(line, "(" + Art.Safe(own ? w.TagYou : w.TagAll) + ")");

                if (line.ResultLeft <= 0f)
                {
                    ShowWorldNote(line, w);
                }
            }
        }

        private void RelabelWorld(Words words)
        {
            // Sets every world text, then ShowWorldStates writes the tags again and re-measures
            // their widths.
            _fishPart.Title.text = Art.Safe(words.FishOptions);
            _gullPart.Title.text = Art.Safe(words.SeagullOptions);
            _weaponPart.Title.text = Art.Safe(words.WeaponOptions);
            _boatPart.Title.text = Art.Safe(words.BoatOptions);

            _amountName.text = Art.Safe(words.Amount);
            _amountAll.text = Art.Safe(words.AmountAll);
            _amountNote.text = Art.Safe(words.AmountNote);

            foreach (WorldLine line in _world)
            {
                line.Name.text = Art.Safe(words.ActText(line.Act, 0));

                // The tag is set again below, once every line's state has been read.
                line.Tag.text = string.Empty;
                line.Button.Say(Art.Safe(ButtonOf(line.Act, words)));
                if (line.Mine != null)
                {
                    line.Mine.Label.text = Art.Safe(words.OnlyMyCatch);
                }
            }

            ShowWorldStates();
        }

        // ---------- rows ----------

        private sealed class OptionLine
        {
            /// <summary>
            /// The row this line shows, which is also its index in _lines.
            /// </summary>
            internal Row Row;
            internal RectTransform Rect;
            internal CanvasGroup Fade;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Note;
            internal TextMeshProUGUI Tag;
            internal OnOff Switch;
            /// <summary>
            /// Whether the line can be used now, set by ShowOptionStates. A line can be visible and
            /// still inactive.
            /// </summary>
            internal bool Active;
            /// <summary>
            /// Folding part for the Shot, Bet and Stats lines; null on all others.
            /// </summary>
            internal FoldBody More;
            internal Motion MoreFold;
            internal Tick[] Ticks;
            internal Switches.Choice[] Choices;
            internal SlideBar Slide;
        }

        private sealed class Badge
        {
            internal RectTransform Rect;
            internal TextMeshProUGUI Text;
        }

        private sealed class PlayerLine
        {
            internal RectTransform Rect;
            internal FoldBody Holder;
            internal CanvasGroup Fade;
            internal Image Back;
            internal Image Dot;
            internal Image Glow;
            internal TextMeshProUGUI Name;
            internal Badge You;
            internal Badge Server;
            internal Badge Afk;
            internal Badge Down;
            internal RectTransform Actions;
            internal Chip MeTo;
            internal Chip ToMe;
            internal Chip Heal;
            internal Chip Revive;
            internal Chip Kick;
            internal Chip Ban;
            /// <summary>
            /// Player this row shows, or null for a free row.
            /// </summary>
            internal Player Player;
            /// <summary>
            /// Name read when the row was assigned; the teleport labels are built from it.
            /// </summary>
            internal string Called;
            internal Motion Out;
            /// <summary>
            /// Look number last drawn, or -1 when none has been drawn.
            /// </summary>
            internal int Look = -1;
        }

        private sealed class SaveLine
        {
            internal RectTransform Rect;
            internal RectTransform Top;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Date;
            internal TextMeshProUGUI Message;
            internal Chip Button;
            /// <summary>
            /// The name as read from the save list, which typed names are checked against.
            /// </summary>
            internal string SaveName;
        }

        private sealed class TabButton
        {
            internal RectTransform Rect;
            internal TextMeshProUGUI Label;
            internal Tap Tap;
        }

        private sealed class WorldLine
        {
            internal Act Act;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Note;
            internal TextMeshProUGUI Tag;
            internal Chip Button;
            internal CanvasGroup Fade;
            internal Tick Mine;
            /// <summary>
            /// Seconds the result note stays. At 0 or less the line shows its normal note.
            /// </summary>
            internal float ResultLeft;
        }

        private enum Stage
        {
            /// <summary>
            /// None means no window can be shown: Open refuses and Poll closes.
            /// </summary>
            None = 0,
            Title = 1,
            Joined = 2,
            Running = 3
        }

        private enum Tab
        {
            /// <summary>
            /// These values index _tabs, _pages and _pageFades.
            /// </summary>
            Options = 0,
            World = 1,
            Players = 2,
            Server = 3
        }
    }
}
