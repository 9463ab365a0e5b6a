using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Static owner of every object this UI creates; callers reach it only through the internal
    /// entry points, which compare against the cached _gui and _initialized before touching
    /// anything.
    /// </summary>
    internal static class SearchUI
    {
        /// <summary>
        /// Internal so other code can reuse the same gold; here it colours the item count and the
        /// Chest destination button.
        /// </summary>
        internal static readonly Color ValheimGold = new Color(0.96f, 0.83f, 0.5f, 1f);
        private static readonly Color ValheimText = new Color(0.94f, 0.92f, 0.87f, 1f);
        private static readonly Color ValheimMuted = new Color(0.73f, 0.76f, 0.8f, 1f);
        /// <summary>
        /// Re-reads the plugin accent on every access, so anything that stores the colour (ping
        /// label style, captions, caret colours) keeps the old value until RefreshAccentColor or
        /// AnimateCyberGlow repaints it.
        /// </summary>
        private static Color CyberCyan => SortAndSearchPlugin.GetAccentColor();

        // Native Valheim panels are opaque dark blues, not translucent glass. Keep these
        // surfaces in the same family so Repair/Preparation/Combat remain fully readable.
        private static readonly Color DarkPanelBg = new Color(0.11f, 0.12f, 0.14f, 0.98f);
        /// <summary>
        /// Slightly darker and less opaque than the panel so input boxes read as recessed fields.
        /// </summary>
        private static readonly Color DarkInputBg = new Color(0.05f, 0.06f, 0.08f, 0.94f);
        /// <summary>
        /// Even and odd row tints alternate by result index in UpdateResultRow, giving striped rows
        /// that stay correct after reordering.
        /// </summary>
        private static readonly Color RowTintEven = new Color(0.18f, 0.19f, 0.22f, 0.85f);
        private static readonly Color RowTintOdd = new Color(0.13f, 0.14f, 0.17f, 0.85f);
        /// <summary>
        /// Set only at the end of Initialize and cleared by DestroyUI; SetSearchTabActive,
        /// ApplyTabVisibilityAndLayout and Tick do nothing while it is false.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// The InventoryGui the UI was built into; calls passing a different instance are ignored
        /// so a stale or second GUI cannot drive these objects.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// Native font and material copied onto every TMP label CreateText makes; either may stay
        /// null, and then the TMP defaults remain.
        /// </summary>
        private static TMP_FontAsset _valheimFont;
        private static Material _valheimFontMat;
        /// <summary>
        /// Native sprites captured by CacheNativeAssets; any of them may be null, so each builder
        /// falls back through a chain ending at the generated rounded sprite.
        /// </summary>
        private static Sprite _valheimPanelSprite;
        private static Sprite _valheimButtonSprite;
        /// <summary>
        /// Transition mode and sprite state of the reference button, copied onto new buttons only
        /// when that mode is SpriteSwap.
        /// </summary>
        private static Selectable.Transition _valheimButtonTransition;
        private static SpriteState _valheimButtonSpriteState;
        private static Sprite _valheimInsetSprite;
        private static Sprite _valheimRowSprite;

        /// <summary>
        /// Height of the recipe bar; together with the gap below it (28 + 4 = 32) this is how far
        /// SetRecipeBarSpace pushes the recipe list down.
        /// </summary>
        private const float RecipeBarHeight = 28f;
        private const float RecipeBarGap = 4f;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by every GetLocalRect call to avoid a new
        /// array per call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Bit signature of the last tab layout (1 craft, 2 upgrade, 4 search); -1 never matches,
        /// so the next layout pass always runs.
        /// </summary>
        private static int _laidOutTabs = -1;
        /// <summary>
        /// Last glow strength painted onto static colours; -1 forces AnimateCyberGlow to repaint
        /// them on its next call.
        /// </summary>
        private static float _lastGlowStrength = -1f;

        /// <summary>
        /// Generated sprites are built once and survive DestroyUI, so a rebuild reuses them instead
        /// of regenerating textures.
        /// </summary>
        private static Sprite _softGlowSprite;
        private static Sprite _roundedRectSprite;

        /// <summary>
        /// Snapshot of a tab's anchors and offsets, taken before any custom placement so Restore
        /// can return the vanilla tab to exactly where it was.
        /// </summary>
        private readonly struct TabGeometry
        {
            private readonly Vector2 _anchorMin;
            private readonly Vector2 _anchorMax;
            private readonly Vector2 _offsetMin;
            private readonly Vector2 _offsetMax;

            internal TabGeometry(RectTransform rt)
            {
                _anchorMin = rt.anchorMin;
                _anchorMax = rt.anchorMax;
                _offsetMin = rt.offsetMin;
                _offsetMax = rt.offsetMax;
            }

            internal void Restore(RectTransform rt)
            {
                rt.anchorMin = _anchorMin;
                rt.anchorMax = _anchorMax;
                rt.offsetMin = _offsetMin;
                rt.offsetMax = _offsetMax;
            }
        }

        /// <summary>
        /// Both snapshots are taken in Initialize, before BuildSearchTabButton or any PlaceTab call
        /// has moved the tabs.
        /// </summary>
        private static TabGeometry _craftTabGeometry;
        private static TabGeometry _upgradeTabGeometry;
        /// <summary>
        /// Parent and crafting rectangles the last layout was computed for; a change in either
        /// forces a new layout even when the visibility signature is the same.
        /// </summary>
        private static Rect _laidOutTabParentRect;
        private static Rect _laidOutCraftingRect;
        /// <summary>
        /// True while the vanilla tab rects hold positions written by PlaceTab; they must be
        /// restored before a new measurement or on teardown.
        /// </summary>
        private static bool _tabRectsModified;

        private static Button _searchTabButton;
        private static TMP_Text _searchTabLabel;
        /// <summary>
        /// Original colour of the cloned tab label, used as the starting point when
        /// AnimateCyberGlow blends the label toward the accent.
        /// </summary>
        private static Color _nativeTabTextColor;
        /// <summary>
        /// Material instance owned by this class (a copy of the font material), so DestroyUI
        /// destroys it explicitly.
        /// </summary>
        private static Material _searchTabGlowMaterial;
        private static Image _searchTabGlow;
        /// <summary>
        /// Invisible click catchers laid over the vanilla tabs; UpdateReturnTargets shows them only
        /// while the search tab is open.
        /// </summary>
        private static GameObject _craftTabReturn;
        private static GameObject _upgradeTabReturn;
        /// <summary>
        /// Vanilla tab that was selected when search opened, restored as the selected tab when
        /// search closes.
        /// </summary>
        private static Button _vanillaTabBeforeSearch;

        private static GameObject _recipeBarRoot;
        private static RectTransform _recipeScrollRect;
        private static RectTransform _recipeScrollbarRect;
        /// <summary>
        /// Harmony Traverse onto InventoryGui's non-public m_recipeListBaseSize, with its value at
        /// build time so the reserved bar height can be given back exactly.
        /// </summary>
        private static Traverse _recipeListBaseSize;
        private static float _originalRecipeListBaseSize;
        /// <summary>
        /// Whether the recipe list is currently pushed down for the bar; SetRecipeBarSpace uses it
        /// to apply the shift only once.
        /// </summary>
        private static bool _recipeBarReserved;
        private static Button _sortModeButton;
        private static TMP_Text _sortModeLabel;
        private static Button _craftableButton;
        private static TMP_Text _craftableLabel;
        private static Image _craftableGlow;
        private static TMP_InputField _recipeFilterInput;
        private static GameObject _recipeClearBtn;
        private static Image _recipeInputGlow;

        private static GameObject _searchPanelRoot;
        /// <summary>
        /// CanvasGroups added to the vanilla recipe list and details holders, so they can be hidden
        /// without deactivating the vanilla objects.
        /// </summary>
        private static CanvasGroup _vanillaRecipeList;
        private static CanvasGroup _vanillaRecipeDetails;
        private static Image _searchPanelGlow;
        private static TMP_InputField _baseSearchInput;
        private static Image _baseSearchInputGlow;
        private static GameObject _baseClearBtn;
        private static TMP_Text _chestStatsText;
        private static TMP_Text _itemCountText;
        private static TMP_Text _statusFooterText;

        private static Button _keepOneButton;
        private static TMP_Text _keepOneLabel;
        private static Image _keepOneGlow;

        private static Button _colorButton;
        private static TMP_Text _colorLabel;
        private static Image _colorGlow;

        // ---------------------------------------------------------------
        //  Theme Studio (embedded body — never a popup)
        // ---------------------------------------------------------------
        private static GameObject _searchBodyRoot;   // InnerLayout (search UI)
        private static GameObject _themeBodyRoot;    // Theme Studio (CRATES / TORCHES / COLOR)
        private static bool _inThemeView;
        private static int _themeTarget;             // 0 = All, 1 = Crate, 2 = Torches, 3 = Search UI
        /// <summary>
        /// Theme Studio buttons keyed by target id, colour name, effect name and speed label,
        /// holding label and glow so RefreshThemeStudioVisuals can highlight the current choice.
        /// </summary>
        private static readonly Dictionary<int, (TMP_Text text, Image glow)> _themeTargetUi = new Dictionary<int, (TMP_Text, Image)>();
        /// <summary>
        /// Case-insensitive keys so a colour or effect string from settings matches its button
        /// regardless of letter case.
        /// </summary>
        private static readonly Dictionary<string, (TMP_Text text, Image glow)> _themeColorUi = new Dictionary<string, (TMP_Text, Image)>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, (TMP_Text text, Image glow)> _themeEffectUi = new Dictionary<string, (TMP_Text, Image)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Speed entries also keep their numeric speed, which is compared against the active
        /// target's speed to pick the highlighted button.
        /// </summary>
        private static readonly Dictionary<string, (TMP_Text text, Image glow, float val)> _themeSpeedUi = new Dictionary<string, (TMP_Text, Image, float)>(StringComparer.OrdinalIgnoreCase);
        private static TMP_Text _themeCrateGlowText;
        private static TMP_Text _themeWoodFiresLabel;
        private static Image _themeWoodFiresGlow;
        private static TMP_Text _themeSummaryText;

        private static RectTransform _resultsContent;
        private static ScrollRect _resultsScrollRect;
        private static GameObject _emptyResults;
        /// <summary>
        /// Container that was open when the current results were scanned; PullFromRow refuses to
        /// act once the open container no longer matches it.
        /// </summary>
        private static Container _resultsDestination;
        /// <summary>
        /// Set by typing or switching category so the next refresh scrolls the list back to the
        /// top.
        /// </summary>
        private static bool _scrollResultsToTop;

        private static string _baseQuery = "";
        private static SearchCategoryTab _activeTab = SearchCategoryTab.All;
        private static readonly Dictionary<SearchCategoryTab, Button> _catButtons = new Dictionary<SearchCategoryTab, Button>();
        private static readonly Dictionary<SearchCategoryTab, Image> _catGlows = new Dictionary<SearchCategoryTab, Image>();
        private static readonly Dictionary<SearchCategoryTab, TMP_Text> _catLabels = new Dictionary<SearchCategoryTab, TMP_Text>();
        /// <summary>
        /// Defaults to on, but OnInventoryShow resets it from KeepInChest each time the inventory
        /// opens.
        /// </summary>
        private static bool _keepOneEnabled = true;

        /// <summary>
        /// Starts true so the first Tick inside the search tab scans immediately.
        /// </summary>
        private static bool _resultsDirty = true;
        /// <summary>
        /// Read by other code to tell whether the search tab currently replaces the recipe view.
        /// </summary>
        internal static bool InSearchTab;
        /// <summary>
        /// Unscaled time of the next forced rescan; RefreshSearchResults sets it 0.9 s ahead.
        /// </summary>
        private static float _nextAutoRefresh;
        /// <summary>
        /// Container seen on the previous Tick; a different one marks results dirty.
        /// </summary>
        private static Container _lastContainerRef;
        /// <summary>
        /// Result rows keyed by item shared name with ordinal comparison, so a row persists across
        /// rescans while its item stays in the results.
        /// </summary>
        private static readonly Dictionary<string, ResultRow> ResultRows = new Dictionary<string, ResultRow>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch set used during a refresh to find rows whose item no longer appears; it is empty
        /// between refreshes.
        /// </summary>
        private static readonly HashSet<string> StaleResultKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Widgets of one result row plus the entry they currently show; the row's button callbacks
        /// read these fields when clicked.
        /// </summary>
        private sealed class ResultRow
        {
            internal GameObject Root;
            internal Image Background;
            internal Image Icon;
            internal TMP_Text Name;
            internal TMP_Text Stats;
            internal TMP_Text BagLabel;
            internal Button DestinationButton;
            internal TMP_Text DestinationLabel;
            internal Button PingButton;
            /// <summary>
            /// Replaced on every refresh, so Bag, Chest and Ping always act on the latest scan data
            /// for that item.
            /// </summary>
            internal BaseSearchEntry Entry;
        }

        private static GUIStyle _pingLabelStyle;

        /// <summary>
        /// Lazily built from GUI.skin.label on first access and then reused; RefreshAccentColor
        /// keeps its text colour in step with the accent.
        /// </summary>
        internal static GUIStyle PingLabelStyle
        {
            get
            {
                if (_pingLabelStyle != null) return _pingLabelStyle;
                _pingLabelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _pingLabelStyle.normal.textColor = CyberCyan;
                return _pingLabelStyle;
            }
        }

        /// <summary>
        /// Lets other code request a rescan; the work happens on the next Tick while the search tab
        /// is open.
        /// </summary>
        internal static void MarkResultsDirty()
        {
            _resultsDirty = true;
        }

        // ---------------------------------------------------------------
        //  Initialization
        // ---------------------------------------------------------------
        internal static void Initialize(InventoryGui gui)
        {
            // Without the crafting root and both vanilla tabs there is nothing to clone or lay out
            // against, so nothing is built.
            if (gui == null || gui.m_crafting == null || gui.m_tabCraft == null || gui.m_tabUpgrade == null) return;
            // Already built for this GUI: return. A destroyed tab button compares equal to null in
            // Unity, so its loss forces a full rebuild.
            if (_initialized && _gui == gui && _searchTabButton != null) return;
            // Tears down any earlier build first, which also restores tab geometry and recipe list
            // space taken for a previous GUI.
            DestroyUI();

            _gui = gui;
            // Must run before the builders, which read the cached font, materials and sprites.
            CacheNativeAssets(gui);
            // Snapshots are taken before the search tab exists or any layout has moved the vanilla
            // tabs.
            _craftTabGeometry = new TabGeometry((RectTransform)gui.m_tabCraft.transform);
            _upgradeTabGeometry = new TabGeometry((RectTransform)gui.m_tabUpgrade.transform);
            BuildSearchTabButton(gui);
            // Order matters: BuildRecipeSortBar sets _recipeScrollRect, which BuildSearchTabPanel
            // uses to find the vanilla recipe list holder it hides.
            BuildRecipeSortBar(gui);
            BuildSearchTabPanel(gui);

            // Flag set before the layout call because ApplyTabVisibilityAndLayout returns
            // immediately while _initialized is false.
            _initialized = true;
            InSearchTab = false;
            ApplyTabVisibilityAndLayout(gui, BaseSearchEngine.GetCurrentOpenContainer());
            if (SortAndSearchPlugin.DebugLog.Value) SortAndSearchPlugin.Log.LogInfo("SortAndSearch: Native Valheim uGUI initialized inside InventoryGui.m_crafting.");
        }

        internal static void DestroyUI()
        {
            // Gives back the recipe list space and restores the tab rects while the references
            // needed for that are still set.
            SetRecipeBarSpace(false);
            if (_tabRectsModified && _gui != null) RestoreTabGeometry((RectTransform)_gui.m_tabCraft.transform, (RectTransform)_gui.m_tabUpgrade.transform);
            _tabRectsModified = false;

            if (_searchTabButton != null) UnityEngine.Object.Destroy(_searchTabButton.gameObject);
            if (_craftTabReturn != null) UnityEngine.Object.Destroy(_craftTabReturn);
            if (_upgradeTabReturn != null) UnityEngine.Object.Destroy(_upgradeTabReturn);
            if (_recipeBarRoot != null) UnityEngine.Object.Destroy(_recipeBarRoot);
            if (_searchPanelRoot != null) UnityEngine.Object.Destroy(_searchPanelRoot);
            // Brings the vanilla recipe list and details back to full visibility and input before
            // their CanvasGroups are destroyed.
            SetRecipeLayerVisible(true);
            if (_vanillaRecipeList != null) UnityEngine.Object.Destroy(_vanillaRecipeList);
            if (_vanillaRecipeDetails != null) UnityEngine.Object.Destroy(_vanillaRecipeDetails);
            if (_searchTabGlowMaterial != null) UnityEngine.Object.Destroy(_searchTabGlowMaterial);

            _vanillaRecipeList = null;
            _vanillaRecipeDetails = null;
            _searchTabGlowMaterial = null;
            // -1 makes the next AnimateCyberGlow pass repaint every static colour on the fresh
            // objects.
            _lastGlowStrength = -1f;
            _searchTabButton = null;
            _craftTabReturn = null;
            _upgradeTabReturn = null;
            _vanillaTabBeforeSearch = null;
            _searchTabLabel = null;
            _searchTabGlow = null;
            _recipeBarRoot = null;
            _recipeScrollRect = null;
            _recipeScrollbarRect = null;
            _recipeListBaseSize = null;
            _searchPanelRoot = null;
            _searchBodyRoot = null;
            _themeBodyRoot = null;
            _inThemeView = false;
            _themeTargetUi.Clear();
            _themeColorUi.Clear();
            _themeEffectUi.Clear();
            _themeSpeedUi.Clear();
            _themeCrateGlowText = null;
            _themeWoodFiresLabel = null;
            _themeWoodFiresGlow = null;
            _themeSummaryText = null;
            _colorButton = null;
            _colorLabel = null;
            _colorGlow = null;
            _recipeFilterInput = null;
            _baseSearchInput = null;
            _resultsContent = null;
            _resultsScrollRect = null;
            _catButtons.Clear();
            _catGlows.Clear();
            _catLabels.Clear();
            ResultRows.Clear();
            StaleResultKeys.Clear();
            // Clearing the shared recipe filter keeps the crafting list unfiltered once the bar
            // that set it is gone.
            _baseQuery = "";
            RecipeSorter.RecipeFilterText = "";
            _emptyResults = null;
            _resultsDestination = null;
            _initialized = false;
            // -1 forces the next ApplyTabVisibilityAndLayout to lay the tabs out again.
            _laidOutTabs = -1;
            InSearchTab = false;
            _gui = null;
        }

        /// <summary>
        /// Borrows the native look: font and material from the craft tab label (or the recipe
        /// name), panel, inset and row sprites from vanilla objects, and button sprite and
        /// transition from the craft button or the craft tab.
        /// </summary>
        private static void CacheNativeAssets(InventoryGui gui)
        {
            TMP_Text titleText = gui.m_tabCraft.transform.Find("Text")?.GetComponent<TMP_Text>() ?? gui.m_recipeName;
            _valheimFont = titleText != null ? titleText.font : null;
            _valheimFontMat = titleText != null ? titleText.fontSharedMaterial : null;
            _valheimPanelSprite = gui.m_crafting.Find("Bkg")?.GetComponent<Image>()?.sprite;
            // Inset sprite comes from the Image on the ScrollRect that contains the recipe list;
            // any missing link leaves it null.
            _valheimInsetSprite = gui.m_recipeListRoot?.GetComponentInParent<ScrollRect>(true)?.GetComponent<Image>()?.sprite;
            _valheimRowSprite = gui.m_recipeElementPrefab?.transform.Find("bkg")?.GetComponent<Image>()?.sprite;
            // The craft button is preferred as the style reference; the craft tab stands in when
            // it is missing.
            Button reference = gui.m_craftButton != null ? gui.m_craftButton : gui.m_tabCraft;
            _valheimButtonSprite = reference.targetGraphic is Image image ? image.sprite : null;
            _valheimButtonTransition = reference.transition;
            _valheimButtonSpriteState = reference.spriteState;

            // Generated only when not already cached: a 64 px glow frame with radius 14 and 10 px
            // feather, and a 48 px rounded panel with radius 10.
            if (_softGlowSprite == null) _softGlowSprite = CreateSoftGlowFrameSprite(64, 14, 10);
            if (_roundedRectSprite == null) _roundedRectSprite = CreateRoundedPanelSprite(48, 10);
        }

        private static void RestoreTabGeometry(RectTransform craft, RectTransform upgrade)
        {
            _craftTabGeometry.Restore(craft);
            _upgradeTabGeometry.Restore(upgrade);
        }

        /// <summary>
        /// Returns rt's axis-aligned bounds in parent's local space by mapping its four world
        /// corners and taking the min and max, so it also works when the two transforms differ in
        /// scale or nesting.
        /// </summary>
        private static Rect GetLocalRect(RectTransform rt, RectTransform parent)
        {
            rt.GetWorldCorners(Corners);
            Vector2 min = parent.InverseTransformPoint(Corners[0]);
            Vector2 max = min;
            for (int i = 1; i < Corners.Length; ++i)
            {
                Vector2 point = parent.InverseTransformPoint(Corners[i]);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Places rt by left and bottom in the parent's local space. Anchors go to the parent's
        /// top-left, so the pivot position is shifted by xMin and yMax. Example: left 10, width
        /// 100, pivot 0.5, xMin -200 gives x = 10 + 50 + 200 = 260; bottom -40, height 30, yMax 150
        /// gives y = -40 + 15 - 150 = -175.
        /// </summary>
        private static void PlaceTab(RectTransform rt, Rect parentRect, float left, float bottom, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(left + width * rt.pivot.x - parentRect.xMin, bottom + height * rt.pivot.y - parentRect.yMax);
        }

        /// <summary>
        /// Clones the upgrade tab so the search tab inherits its sprite, label and sizing, then
        /// rewires it to open search.
        /// </summary>
        private static void BuildSearchTabButton(InventoryGui gui)
        {
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent, false);
            // Kept inactive until ApplyTabVisibilityAndLayout decides whether search is allowed
            // for the current container.
            go.SetActive(false);
            go.name = "Tab_SortAndSearch";
            // Placed right after the upgrade tab so a layout group on the parent orders it after
            // the vanilla tabs.
            go.transform.SetSiblingIndex(gui.m_tabUpgrade.transform.GetSiblingIndex() + 1);
            // The clone's copies of these two components are removed at once, before the button is
            // rewired.
            if (go.TryGetComponent(out UIGamePad cloneGamepad)) UnityEngine.Object.DestroyImmediate(cloneGamepad);
            if (go.TryGetComponent(out ButtonTextColor cloneTextColor)) UnityEngine.Object.DestroyImmediate(cloneTextColor);

            _searchTabButton = go.GetComponent<Button>();
            // A new event drops the listeners copied from the upgrade tab, so clicking the clone
            // only opens search.
            _searchTabButton.onClick = new Button.ButtonClickedEvent();
            _searchTabButton.interactable = true;
            _searchTabButton.onClick.AddListener(() => SetSearchTabActive(_gui, true));
            // Walks children backwards because DestroyImmediate removes a child at once and would
            // shift the indices of the ones after it.
            for (int i = go.transform.childCount - 1; i >= 0; --i)
            {
                Transform child = go.transform.GetChild(i);
                if (child.name.IndexOf("gamepad", StringComparison.OrdinalIgnoreCase) >= 0 || child.name.IndexOf("hint", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // Overlays for both vanilla tabs, each calling that tab's own vanilla press handler.
            _craftTabReturn = BuildSelectedTabReturn(gui.m_tabCraft, gui.OnTabCraftPressed);
            _upgradeTabReturn = BuildSelectedTabReturn(gui.m_tabUpgrade, gui.OnTabUpgradePressed);

            // Prefers the child named "Text" and falls back to any TMP label under the clone,
            // inactive ones included.
            _searchTabLabel = go.transform.Find("Text")?.GetComponent<TMP_Text>() ?? go.GetComponentInChildren<TMP_Text>(true);
            if (_searchTabLabel != null)
            {
                _nativeTabTextColor = _searchTabLabel.color;
                _searchTabLabel.text = "Search";
                // The label ignores raycasts so clicks reach the button itself.
                _searchTabLabel.raycastTarget = false;
                AddSearchTabTextGlow();
            }
            // Halo reaches 5 units beyond the tab and starts fully transparent; AnimateCyberGlow
            // sets its alpha each frame.
            _searchTabGlow = CreateGlowOverlay(go.transform, "CyberGlow", 5f, 0f);
        }

        // Crystal text bloom — subtle outer halo around "Search".
        private static void AddSearchTabTextGlow()
        {
            // Glow is added only when the label's font shader has a glow colour property;
            // otherwise the label keeps its shared material and no glow material exists.
            Material source = _searchTabLabel.fontSharedMaterial;
            if (source == null || !source.HasProperty(ShaderUtilities.ID_GlowColor)) return;
            // Works on a copy so the native font material, shared by other labels, is left
            // unchanged.
            _searchTabGlowMaterial = new Material(source);
            _searchTabGlowMaterial.EnableKeyword(ShaderUtilities.Keyword_Glow);
            _searchTabGlowMaterial.SetFloat(ShaderUtilities.ID_GlowOffset, 0f);
            _searchTabGlowMaterial.SetFloat(ShaderUtilities.ID_GlowInner, 0.04f);
            _searchTabGlowMaterial.SetFloat(ShaderUtilities.ID_GlowOuter, 0.22f);
            _searchTabGlowMaterial.SetFloat(ShaderUtilities.ID_GlowPower, 0.65f);
            // Starts with a clear glow colour; AnimateCyberGlow writes the pulsing colour every
            // frame.
            _searchTabGlowMaterial.SetColor(ShaderUtilities.ID_GlowColor, Color.clear);
            _searchTabLabel.fontSharedMaterial = _searchTabGlowMaterial;
            // Recomputes mesh padding for the new material so the outer glow is not clipped at the
            // glyph quads.
            _searchTabLabel.UpdateMeshPadding();
        }

        /// <summary>
        /// Builds a transparent full-size button over a vanilla tab that runs the given vanilla
        /// handler when clicked; UpdateReturnTargets shows it only while search is open and that
        /// tab is non-interactable.
        /// </summary>
        private static GameObject BuildSelectedTabReturn(Button vanillaTab, UnityEngine.Events.UnityAction onClick)
        {
            GameObject obj = new GameObject("SortAndSearch_ReturnToTab", typeof(RectTransform), typeof(Image), typeof(Button));
            obj.SetActive(false);
            obj.transform.SetParent(vanillaTab.transform, false);
            StretchFill(obj.GetComponent<RectTransform>());
            // Fully clear, yet as an Image it still receives raycasts, which is what makes the
            // invisible button clickable.
            obj.GetComponent<Image>().color = Color.clear;
            Button btn = obj.GetComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // Navigation off so keyboard or gamepad focus never moves onto the hidden overlay.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            btn.onClick.AddListener(onClick);
            return obj;
        }

        /// <summary>
        /// Builds the sort button, craftable toggle and filter field in a horizontal bar above the
        /// recipe list; it does nothing unless the list sits inside a ScrollRect with a parent.
        /// </summary>
        private static void BuildRecipeSortBar(InventoryGui gui)
        {
            if (gui.m_recipeListRoot == null) return;
            ScrollRect scrollRect = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>(true);
            if (scrollRect == null) return;
            RectTransform scrollTransform = scrollRect.transform as RectTransform;
            if (scrollTransform == null || scrollTransform.parent == null) return;

            _recipeScrollRect = scrollTransform;
            // The vanilla scrollbar is shifted with the list only when it shares the list's
            // parent, so both offsets refer to the same rectangle.
            if (gui.m_recipeListScroll != null && gui.m_recipeListScroll.transform.parent == scrollTransform.parent)
                _recipeScrollbarRect = (RectTransform)gui.m_recipeListScroll.transform;

            // The private minimum list height is read by reflection; when the field is missing the
            // list is shifted but its minimum height stays as vanilla set it.
            Traverse baseSizeTraverse = Traverse.Create(gui).Field("m_recipeListBaseSize");
            if (baseSizeTraverse.FieldExists())
            {
                _recipeListBaseSize = baseSizeTraverse;
                _originalRecipeListBaseSize = baseSizeTraverse.GetValue<float>();
            }
            else
            {
                SortAndSearchPlugin.Log.LogWarning("SortAndSearch: m_recipeListBaseSize not found; vanilla minimum recipe list height is unchanged.");
            }

            _recipeBarRoot = new GameObject("SortAndSearch_RecipeBar", typeof(RectTransform));
            _recipeBarRoot.transform.SetParent(scrollTransform.parent, false);
            RectTransform bar = _recipeBarRoot.GetComponent<RectTransform>();
            // Anchored along the scroll rect's top edge with the same horizontal span; the offsets
            // make it RecipeBarHeight tall and end at the list's original top, inside the space
            // SetRecipeBarSpace frees.
            bar.anchorMin = new Vector2(scrollTransform.anchorMin.x, scrollTransform.anchorMax.y);
            bar.anchorMax = scrollTransform.anchorMax;
            bar.pivot = new Vector2(scrollTransform.pivot.x, 1f);
            Vector2 top = scrollTransform.offsetMax;
            bar.offsetMin = new Vector2(scrollTransform.offsetMin.x, top.y - RecipeBarHeight);
            bar.offsetMax = top;
            HorizontalLayoutGroup layout = _recipeBarRoot.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = RecipeBarGap;
            layout.padding = new RectOffset(0, 0, 0, 0);
            // Children's widths and heights are driven by the group, with heights stretched to the
            // bar, so the buttons' LayoutElement widths decide the split.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            // "Smart" is only the first caption; UpdateRecipeBarLabels replaces it with the active
            // sort mode's name.
            _sortModeButton = CreateValheimButton(_recipeBarRoot.transform, "SortModeBtn", "Smart", 52f, CyberCyan, out _sortModeLabel, out _);
            _sortModeButton.onClick.AddListener(() =>
            {
                RecipeSorter.CycleSortMode();
                UpdateRecipeBarLabels();
            });

            _craftableButton = CreateValheimButton(_recipeBarRoot.transform, "CraftableBtn", "Craft+", 44f, ValheimText, out _craftableLabel, out _craftableGlow);
            _craftableButton.onClick.AddListener(() =>
            {
                // Flips the setting, re-sorts the crafting list, then updates the caption and
                // glow.
                SortAndSearchPlugin.CraftableFirst.Value = !SortAndSearchPlugin.CraftableFirst.Value;
                RecipeSorter.RefreshCraftingList();
                UpdateRecipeBarLabels();
            });

            _recipeFilterInput = CreateValheimInputField(_recipeBarRoot.transform, "RecipeFilterInput", "Filter…", out _recipeInputGlow, out _recipeClearBtn);
            _recipeFilterInput.onValueChanged.AddListener(val =>
            {
                // Every keystroke updates the shared filter, shows the clear button only when text
                // is present, and refreshes the crafting list.
                RecipeSorter.RecipeFilterText = val ?? "";
                if (_recipeClearBtn != null) _recipeClearBtn.SetActive(!string.IsNullOrEmpty(val));
                RecipeSorter.RefreshCraftingList();
            });
            if (_recipeClearBtn != null)
            {
                _recipeClearBtn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    _recipeFilterInput.text = "";
                    RecipeSorter.RecipeFilterText = "";
                    RecipeSorter.RefreshCraftingList();
                });
                _recipeClearBtn.SetActive(false);
            }

            // Space is reserved when either recipe feature is enabled; ApplyTabVisibilityAndLayout
            // later re-applies this as settings change.
            SetRecipeBarSpace(SortAndSearchPlugin.RecipeSortEnabled.Value || SortAndSearchPlugin.RecipeSearchEnabled.Value);
            UpdateRecipeBarLabels();
        }

        /// <summary>
        /// Moves the list and its sibling scrollbar down by 32 (bar plus gap) or back up, and
        /// lowers the stored minimum list height by the same amount, never below zero. Returns true
        /// only when the state changed, so callers refresh the list only then. Example: original
        /// minimum 400 becomes 368, and releasing writes back 400 exactly.
        /// </summary>
        private static bool SetRecipeBarSpace(bool reserve)
        {
            // Repeated calls with the same value are no-ops, so the shift is never applied twice.
            if (_recipeBarReserved == reserve) return false;
            _recipeBarReserved = reserve;
            const float heightOffset = RecipeBarHeight + RecipeBarGap;
            Vector2 delta = new Vector2(0f, reserve ? -heightOffset : heightOffset);
            if (_recipeScrollRect != null) _recipeScrollRect.offsetMax += delta;
            if (_recipeScrollbarRect != null) _recipeScrollbarRect.offsetMax += delta;
            if (_gui != null && _recipeListBaseSize != null)
                _recipeListBaseSize.SetValue(reserve ? Mathf.Max(0f, _originalRecipeListBaseSize - heightOffset) : _originalRecipeListBaseSize);
            return true;
        }

        /// <summary>
        /// Builds the search panel over the crafting area: search field, category row, meta row
        /// with Keep and Theme buttons and counters, scrolling results with an empty notice,
        /// footer, and the Theme Studio body beside them.
        /// </summary>
        private static void BuildSearchTabPanel(InventoryGui gui)
        {
            Transform scrollHolder = _recipeScrollRect != null ? _recipeScrollRect.parent : null;
            Transform detailsHolder = gui.m_recipeName != null ? gui.m_recipeName.transform.parent : null;
            // CanvasGroups are added only to holders that are direct children of the crafting
            // root, so hiding the recipe view never hides a larger ancestor.
            if (scrollHolder != null && scrollHolder.parent == gui.m_crafting) _vanillaRecipeList = scrollHolder.gameObject.AddComponent<CanvasGroup>();
            if (detailsHolder != null && detailsHolder.parent == gui.m_crafting) _vanillaRecipeDetails = detailsHolder.gameObject.AddComponent<CanvasGroup>();

            _searchPanelRoot = new GameObject("SortAndSearch_SearchTabPanel", typeof(RectTransform));
            _searchPanelRoot.transform.SetParent(gui.m_crafting, false);
            // Last sibling so the panel draws above the vanilla recipe list and details.
            _searchPanelRoot.transform.SetAsLastSibling();
            RectTransform panel = _searchPanelRoot.GetComponent<RectTransform>();
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.pivot = new Vector2(0.5f, 0.5f);
            // 12 units of inset on three sides and 82 at the top; ApplyTabVisibilityAndLayout
            // later sets the top edge just under the tabs.
            panel.offsetMin = new Vector2(12f, 12f);
            panel.offsetMax = new Vector2(-12f, -82f);

            Image bg = _searchPanelRoot.AddComponent<Image>();
            // Falls back from the inset sprite to the panel sprite to the generated rounded
            // sprite.
            bg.sprite = _valheimInsetSprite ?? _valheimPanelSprite ?? _roundedRectSprite;
            bg.type = Image.Type.Sliced;
            bg.color = DarkPanelBg;
            // The opaque background catches clicks across the whole panel area.
            bg.raycastTarget = true;
            _searchPanelGlow = CreateGlowOverlay(_searchPanelRoot.transform, "PanelCyberGlow", 5f, 0f);

            GameObject inner = new GameObject("InnerLayout", typeof(RectTransform));
            inner.transform.SetParent(_searchPanelRoot.transform, false);
            // The search body is the object SetThemeViewVisible switches off when the Theme Studio
            // is shown.
            _searchBodyRoot = inner;
            RectTransform innerRect = inner.GetComponent<RectTransform>();
            innerRect.anchorMin = Vector2.zero;
            innerRect.anchorMax = Vector2.one;
            innerRect.offsetMin = new Vector2(10f, 10f);
            innerRect.offsetMax = new Vector2(-10f, -10f);
            VerticalLayoutGroup vl = inner.AddComponent<VerticalLayoutGroup>();
            vl.spacing = 6f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            GameObject searchRow = CreateRow(inner.transform, "SearchInputRow", 32f, 6f);
            _baseSearchInput = CreateValheimInputField(searchRow.transform, "BaseSearchInput", "Search iron, pie, food, health, wood...", out _baseSearchInputGlow, out _baseClearBtn);
            // Typing only stores the query and flags a rescan to the top; the scan itself runs on
            // the next Tick.
            _baseSearchInput.onValueChanged.AddListener(val =>
            {
                _baseQuery = val ?? "";
                if (_baseClearBtn != null) _baseClearBtn.SetActive(!string.IsNullOrEmpty(_baseQuery));
                _resultsDirty = true;
                _scrollResultsToTop = true;
            });
            if (_baseClearBtn != null)
            {
                // Setting empty text raises onValueChanged, which clears the query, hides the
                // button and flags a rescan.
                _baseClearBtn.GetComponent<Button>().onClick.AddListener(() => _baseSearchInput.text = "");
                _baseClearBtn.SetActive(false);
            }

            GameObject catRow = CreateRow(inner.transform, "CategoryTabsRow", 26f, 4f);
            AddCategoryButton(catRow.transform, "All", SearchCategoryTab.All);
            AddCategoryButton(catRow.transform, "Food", SearchCategoryTab.Food);
            AddCategoryButton(catRow.transform, "Gear", SearchCategoryTab.Gear);
            AddCategoryButton(catRow.transform, "Mats", SearchCategoryTab.Materials);
            AddCategoryButton(catRow.transform, "Ammo", SearchCategoryTab.Ammo);
            // Highlights the All category, the initial _activeTab.
            UpdateCategoryTabVisuals();

            GameObject metaRow = CreateRow(inner.transform, "MetaRow", 24f, 5f);
            // The initial caption is replaced by UpdateKeepOneVisual with the configured keep
            // count.
            _keepOneButton = CreateValheimButton(metaRow.transform, "KeepOneToggle", "[✓] Keep 1", 112f, CyberCyan, out _keepOneLabel, out _keepOneGlow);
            _keepOneButton.onClick.AddListener(() =>
            {
                // Flips whether scans and pulls leave items in chests, repaints the toggle and
                // flags a rescan.
                _keepOneEnabled = !_keepOneEnabled;
                UpdateKeepOneVisual();
                _resultsDirty = true;
            });

            _colorButton = CreateValheimButton(metaRow.transform, "ColorToggle", "Theme", 86f, CyberCyan, out _colorLabel, out _colorGlow);
            _colorButton.onClick.AddListener(() => SetThemeViewVisible(true));
            UpdateColorButtonVisual();

            // Flexible spacer pushes the chest stats and item count to the right end of the row.
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(metaRow.transform, false);
            spacer.GetComponent<LayoutElement>().flexibleWidth = 1f;

            _chestStatsText = CreateText(metaRow.transform, "ChestStats", "", 12f, ValheimMuted, TextAlignmentOptions.MidlineRight);
            LayoutElement chestLE = _chestStatsText.gameObject.AddComponent<LayoutElement>();
            chestLE.minWidth = 98f;
            chestLE.preferredWidth = 128f;
            _itemCountText = CreateText(metaRow.transform, "ItemCount", "", 12f, ValheimGold, TextAlignmentOptions.MidlineRight);
            LayoutElement countLE = _itemCountText.gameObject.AddComponent<LayoutElement>();
            countLE.minWidth = 52f;
            countLE.preferredWidth = 60f;

            // The results area takes the remaining height of the panel but never less than 120
            // units.
            GameObject resultsArea = new GameObject("ResultsScrollArea", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            resultsArea.transform.SetParent(inner.transform, false);
            LayoutElement areaLE = resultsArea.GetComponent<LayoutElement>();
            areaLE.flexibleHeight = 1f;
            areaLE.minHeight = 120f;
            Image areaBg = resultsArea.GetComponent<Image>();
            areaBg.sprite = _valheimInsetSprite ?? _roundedRectSprite;
            areaBg.type = Image.Type.Sliced;
            areaBg.color = new Color(0.04f, 0.05f, 0.07f, 0.72f);
            _resultsScrollRect = resultsArea.AddComponent<ScrollRect>();
            _resultsScrollRect.horizontal = false;
            _resultsScrollRect.vertical = true;
            _resultsScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _resultsScrollRect.scrollSensitivity = 32f;

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(resultsArea.transform, false);
            RectTransform viewportRT = viewport.GetComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = new Vector2(4f, 4f);
            // 18 units kept free on the right for the cloned scrollbar placed between -14 and -2.
            viewportRT.offsetMax = new Vector2(-18f, -4f);
            _resultsScrollRect.viewport = viewportRT;

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            _resultsContent = content.GetComponent<RectTransform>();
            // Content is pinned to the top and stretched across; ContentSizeFitter sets its
            // height, so anchoredPosition zero is the scrolled-to-top state.
            _resultsContent.anchorMin = new Vector2(0f, 1f);
            _resultsContent.anchorMax = new Vector2(1f, 1f);
            _resultsContent.pivot = new Vector2(0.5f, 1f);
            _resultsContent.anchoredPosition = Vector2.zero;
            _resultsContent.sizeDelta = Vector2.zero;
            VerticalLayoutGroup contentLayout = content.GetComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 3f;
            contentLayout.padding = new RectOffset(2, 2, 2, 2);
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _resultsScrollRect.content = _resultsContent;

            // The empty notice lives inside the content; result rows are moved to sibling indices
            // 0..n-1, so when rows exist the notice sits after them.
            _emptyResults = new GameObject("EmptyNotice", typeof(RectTransform), typeof(LayoutElement));
            _emptyResults.transform.SetParent(_resultsContent, false);
            _emptyResults.GetComponent<LayoutElement>().minHeight = 46f;
            TMP_Text emptyText = CreateText(_emptyResults.transform, "Text", "No matching items in nearby accessible chests.", 15f, ValheimMuted, TextAlignmentOptions.Center);
            StretchFill(emptyText.rectTransform);
            _emptyResults.SetActive(false);

            if (gui.m_recipeListScroll != null)
            {
                // Clones the vanilla recipe scrollbar so the results scrollbar matches it, pinned
                // 12 units wide to the right edge.
                GameObject scrollClone = UnityEngine.Object.Instantiate(gui.m_recipeListScroll.gameObject, resultsArea.transform, false);
                scrollClone.name = "SearchScrollbar";
                scrollClone.SetActive(true);
                RectTransform cloneRT = scrollClone.GetComponent<RectTransform>();
                cloneRT.anchorMin = new Vector2(1f, 0f);
                cloneRT.anchorMax = new Vector2(1f, 1f);
                cloneRT.pivot = new Vector2(1f, 0.5f);
                cloneRT.offsetMin = new Vector2(-14f, 4f);
                cloneRT.offsetMax = new Vector2(-2f, -4f);
                Scrollbar clonedBar = scrollClone.GetComponent<Scrollbar>();
                // A new event drops any handlers copied from the vanilla scrollbar, so it only
                // drives the results list.
                clonedBar.onValueChanged = new Scrollbar.ScrollEvent();
                _resultsScrollRect.verticalScrollbar = clonedBar;
                _resultsScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }

            GameObject statusRow = CreateRow(inner.transform, "FooterRow", 20f, 4f);
            // Initial help text; UpdateStatusFooter rewrites it while the search tab is open.
            _statusFooterText = CreateText(statusRow.transform, "StatusFooter", "Click = stack  ·  Shift = 1  ·  Ctrl = all", 11.5f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
            _statusFooterText.textWrappingMode = TextWrappingModes.NoWrap;
            _statusFooterText.overflowMode = TextOverflowModes.Ellipsis;
            _statusFooterText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // The Theme Studio body is a sibling of the search body inside the same panel, so
            // switching views keeps the panel and its size.
            BuildThemeStudioPanel(_searchPanelRoot.transform);

            _searchPanelRoot.SetActive(false);
            // Paints the Keep toggle with its real caption before the panel is ever shown.
            UpdateKeepOneVisual();
        }

        // ---------------------------------------------------------------
        //  Theme Studio (in-panel body swap — no popup)
        // ---------------------------------------------------------------
        private static void SetThemeViewVisible(bool visible)
        {
            // Switches between the search body and the Theme Studio in place; Tick and
            // AnimateCyberGlow read _inThemeView.
            _inThemeView = visible;
            // Focus leaves the search inputs before they are hidden.
            if (visible) BlurSearchInputs();
            if (_searchBodyRoot != null) _searchBodyRoot.SetActive(!visible);
            if (_themeBodyRoot != null) _themeBodyRoot.SetActive(visible);
            if (visible) RefreshThemeStudioVisuals();
        }

        /// <summary>
        /// Builds the Theme Studio: header with Sync All and Back, target row, colour swatches,
        /// effects, speeds, optional crate and torch options, and a summary. Crate and torch
        /// controls depend on ThemeBridge presence at build time.
        /// </summary>
        private static void BuildThemeStudioPanel(Transform panelParent)
        {
            GameObject body = new GameObject("ThemeStudioBody", typeof(RectTransform));
            body.transform.SetParent(panelParent, false);
            _themeBodyRoot = body;
            RectTransform root = body.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = new Vector2(10f, 10f);
            root.offsetMax = new Vector2(-10f, -10f);

            VerticalLayoutGroup vl = body.AddComponent<VerticalLayoutGroup>();
            vl.spacing = 8f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            GameObject headerRow = CreateRow(body.transform, "ThemeHeaderRow", RecipeBarHeight, 6f);
            TMP_Text title = CreateText(headerRow.transform, "ThemeTitle", "BASE THEME STUDIO", 15f, ValheimGold, TextAlignmentOptions.MidlineLeft);
            title.fontStyle = FontStyles.Bold;
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Button syncBtn = CreateValheimButton(headerRow.transform, "SyncAllBtn", "Sync All", 78f, CyberCyan, out _, out _);
            syncBtn.onClick.AddListener(() =>
            {
                // Takes the current target's colour, effect and speed and applies them to every
                // themed part.
                GetActiveTargetValues(out string ac, out string ae, out float asp);
                ThemeBridge.SyncAll(ac, ae, asp);
                RefreshThemeStudioVisuals();
            });
            Button backBtn = CreateValheimButton(headerRow.transform, "BackToSearchBtn", "Back", 62f, ValheimText, out _, out _);
            backBtn.onClick.AddListener(() => SetThemeViewVisible(false));

            GameObject targetRow = CreateRow(body.transform, "ThemeTargetRow", 26f, 4f);
            AddThemeTargetButton(targetRow.transform, 0, "All 3");
            // Crate and Torches targets exist only when those integrations are present; their ids
            // stay 1 and 2 either way.
            if (ThemeBridge.HasCrate) AddThemeTargetButton(targetRow.transform, 1, "Crate");
            if (ThemeBridge.HasTorches) AddThemeTargetButton(targetRow.transform, 2, "Torches");
            AddThemeTargetButton(targetRow.transform, 3, "Search UI");

            TMP_Text colorHdr = CreateText(body.transform, "ColorHdr", "Color", 12.5f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
            colorHdr.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            GameObject swatchRow1 = CreateRow(body.transform, "SwatchRow1", RecipeBarHeight, 4f);
            // Each swatch label is tinted with its own colour, and its name is the key used to
            // highlight and apply it.
            foreach (string c in new[] { "Cyan", "Gold", "Green", "Purple", "Red" }) AddThemeColorButton(swatchRow1.transform, c);
            GameObject swatchRow2 = CreateRow(body.transform, "SwatchRow2", RecipeBarHeight, 4f);
            foreach (string c in new[] { "Blue", "Orange", "Pink", "White", "Vanilla" }) AddThemeColorButton(swatchRow2.transform, c);

            TMP_Text effectHdr = CreateText(body.transform, "EffectHdr", "RGB / Glow Effect", 12.5f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
            effectHdr.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            GameObject effectRow = CreateRow(body.transform, "EffectRow", RecipeBarHeight, 4f);
            foreach (string e in new[] { "Solid", "Pulse", "Rainbow", "Aurora" }) AddThemeEffectButton(effectRow.transform, e);

            TMP_Text speedHdr = CreateText(body.transform, "SpeedHdr", "Effect Speed", 12.5f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
            speedHdr.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            GameObject speedRow = CreateRow(body.transform, "SpeedRow", 26f, 4f);
            AddThemeSpeedButton(speedRow.transform, "Slow", 0.5f);
            AddThemeSpeedButton(speedRow.transform, "Med", 1f);
            AddThemeSpeedButton(speedRow.transform, "Fast", 2f);

            if (ThemeBridge.HasCrate || ThemeBridge.HasTorches)
            {
                TMP_Text optHdr = CreateText(body.transform, "OptHdr", "Options", 12.5f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
                optHdr.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
                GameObject optRow = CreateRow(body.transform, "OptRow", RecipeBarHeight, 5f);

                if (ThemeBridge.HasCrate)
                {
                    // Minus and plus buttons are built without glow overlays.
                    Button minus = CreateValheimButton(optRow.transform, "CrateGlowMinus", "-", 32f, ValheimText, out _, out _, false);
                    minus.onClick.AddListener(() => AdjustCrateGlow(-1f));
                    // The starting text is replaced with the real intensity by
                    // RefreshThemeStudioVisuals.
                    _themeCrateGlowText = CreateText(optRow.transform, "CrateGlowVal", "Crate Glow: 3", 12.5f, ValheimText, TextAlignmentOptions.Center);
                    LayoutElement gle = _themeCrateGlowText.gameObject.AddComponent<LayoutElement>();
                    gle.minWidth = 92f;
                    gle.preferredWidth = 104f;
                    Button plus = CreateValheimButton(optRow.transform, "CrateGlowPlus", "+", 32f, ValheimText, out _, out _, false);
                    plus.onClick.AddListener(() => AdjustCrateGlow(1f));
                }

                GameObject optSpacer = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
                optSpacer.transform.SetParent(optRow.transform, false);
                optSpacer.GetComponent<LayoutElement>().flexibleWidth = 1f;

                if (ThemeBridge.HasTorches)
                {
                    Button woodFires = CreateValheimButton(optRow.transform, "WoodFiresToggle", "[ ] Color Hearths", 136f, ValheimText, out _themeWoodFiresLabel, out _themeWoodFiresGlow);
                    woodFires.onClick.AddListener(() =>
                    {
                        // Toggles only the hearth option, passing the torches' current colour,
                        // effect and speed back unchanged.
                        bool next = !ThemeBridge.GetTorchWoodFires();
                        ThemeBridge.SetTorches(ThemeBridge.GetTorchColor(), ThemeBridge.GetTorchEffect(), ThemeBridge.GetTorchSpeed(), next);
                        RefreshThemeStudioVisuals();
                    });
                }
            }

            // Flexible spacer pushes the summary text to the bottom of the Theme Studio.
            GameObject flexSpacer = new GameObject("ThemeFlexSpacer", typeof(RectTransform), typeof(LayoutElement));
            flexSpacer.transform.SetParent(body.transform, false);
            flexSpacer.GetComponent<LayoutElement>().flexibleHeight = 1f;

            _themeSummaryText = CreateText(body.transform, "ThemeSummary", "", 12f, ValheimMuted, TextAlignmentOptions.MidlineLeft);
            _themeSummaryText.textWrappingMode = TextWrappingModes.Normal;
            _themeSummaryText.gameObject.AddComponent<LayoutElement>().minHeight = 32f;

            body.SetActive(false);
        }

        /// <summary>
        /// Width 0 leaves CreateValheimButton's size unset, so these buttons share the row by
        /// flexible width with a 54-unit minimum.
        /// </summary>
        private static void AddThemeTargetButton(Transform parent, int id, string label)
        {
            Button b = CreateValheimButton(parent, "Target_" + id, label, 0f, ValheimText, out TMP_Text lbl, out Image gl);
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 54f;
            b.onClick.AddListener(() => { _themeTarget = id; RefreshThemeStudioVisuals(); });
            _themeTargetUi[id] = (lbl, gl);
        }

        private static void AddThemeColorButton(Transform parent, string name)
        {
            // The swatch colour comes from ParseStaticColor, the same parser used again when the
            // buttons are highlighted.
            Color col = SortAndSearchPlugin.ParseStaticColor(name);
            Button b = CreateValheimButton(parent, "Color_" + name, name, 0f, col, out TMP_Text lbl, out Image gl);
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 48f;
            b.onClick.AddListener(() => ApplyThemeColor(name));
            _themeColorUi[name] = (lbl, gl);
        }

        private static void AddThemeEffectButton(Transform parent, string eff)
        {
            Button b = CreateValheimButton(parent, "Effect_" + eff, eff, 0f, ValheimText, out TMP_Text lbl, out Image gl);
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 60f;
            b.onClick.AddListener(() => ApplyThemeEffect(eff));
            _themeEffectUi[eff] = (lbl, gl);
        }

        private static void AddThemeSpeedButton(Transform parent, string label, float speed)
        {
            Button b = CreateValheimButton(parent, "Speed_" + label, label, 0f, ValheimText, out TMP_Text lbl, out Image gl);
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 56f;
            b.onClick.AddListener(() => ApplyThemeSpeed(speed));
            // The speed itself is kept with the widgets so highlighting can compare it to the
            // active speed.
            _themeSpeedUi[label] = (lbl, gl, speed);
        }

        /// <summary>
        /// Reads the values the Theme Studio treats as current. Crate (1) and Torches (2) read
        /// their own settings only when that integration exists; All (0), Search UI (3) and a
        /// missing integration read the search UI settings.
        /// </summary>
        private static void GetActiveTargetValues(out string color, out string effect, out float speed)
        {
            if (_themeTarget == 1 && ThemeBridge.HasCrate)
            {
                color = ThemeBridge.GetCrateColor();
                effect = ThemeBridge.GetCrateEffect();
                speed = ThemeBridge.GetCrateSpeed();
            }
            else if (_themeTarget == 2 && ThemeBridge.HasTorches)
            {
                color = ThemeBridge.GetTorchColor();
                effect = ThemeBridge.GetTorchEffect();
                speed = ThemeBridge.GetTorchSpeed();
            }
            else
            {
                color = ThemeBridge.GetUiColor();
                effect = ThemeBridge.GetUiEffect();
                speed = ThemeBridge.GetUiSpeed();
            }
        }

        /// <summary>
        /// Picking a colour switches Rainbow or Aurora to Solid, and Vanilla always to Solid. Crate
        /// and UI targets receive Cyan for Vanilla, and the UI effect becomes Pulse. Example: UI on
        /// Pulse, pick Red: SetUi("Red", "Pulse", speed); pick Vanilla: SetUi("Cyan", "Pulse",
        /// speed).
        /// </summary>
        private static void ApplyThemeColor(string color)
        {
            GetActiveTargetValues(out _, out string effect, out float speed);
            bool vanilla = color.Equals("Vanilla", StringComparison.OrdinalIgnoreCase);
            string safeEffect = (effect == "Rainbow" || effect == "Aurora" || vanilla) ? "Solid" : effect;
            if (_themeTarget == 0) ThemeBridge.SyncAll(color, safeEffect, speed);
            else if (_themeTarget == 1 && ThemeBridge.HasCrate) ThemeBridge.SetCrate(vanilla ? "Cyan" : color, safeEffect, speed, ThemeBridge.GetCrateIntensity());
            else if (_themeTarget == 2 && ThemeBridge.HasTorches) ThemeBridge.SetTorches(color, safeEffect, speed, ThemeBridge.GetTorchWoodFires());
            else ThemeBridge.SetUi(vanilla ? "Cyan" : color, vanilla ? "Pulse" : safeEffect, speed);
            RefreshThemeStudioVisuals();
        }

        private static void ApplyThemeEffect(string effect)
        {
            GetActiveTargetValues(out string color, out _, out float speed);
            // For All, a Vanilla colour paired with Rainbow or Aurora is sent as Cyan; every other
            // combination passes through unchanged.
            if (_themeTarget == 0) ThemeBridge.SyncAll(color.Equals("Vanilla", StringComparison.OrdinalIgnoreCase) && (effect == "Rainbow" || effect == "Aurora") ? "Cyan" : color, effect, speed);
            else if (_themeTarget == 1 && ThemeBridge.HasCrate) ThemeBridge.SetCrate(color, effect, speed, ThemeBridge.GetCrateIntensity());
            else if (_themeTarget == 2 && ThemeBridge.HasTorches) ThemeBridge.SetTorches(color, effect, speed, ThemeBridge.GetTorchWoodFires());
            else ThemeBridge.SetUi(color, effect, speed);
            RefreshThemeStudioVisuals();
        }

        /// <summary>
        /// Changes only speed. For All, each part keeps its own colour and effect, whereas Sync All
        /// copies them from the current target.
        /// </summary>
        private static void ApplyThemeSpeed(float speed)
        {
            if (_themeTarget == 0)
            {
                ThemeBridge.SetUi(ThemeBridge.GetUiColor(), ThemeBridge.GetUiEffect(), speed);
                if (ThemeBridge.HasCrate) ThemeBridge.SetCrate(ThemeBridge.GetCrateColor(), ThemeBridge.GetCrateEffect(), speed, ThemeBridge.GetCrateIntensity());
                if (ThemeBridge.HasTorches) ThemeBridge.SetTorches(ThemeBridge.GetTorchColor(), ThemeBridge.GetTorchEffect(), speed, ThemeBridge.GetTorchWoodFires());
            }
            else if (_themeTarget == 1 && ThemeBridge.HasCrate) ThemeBridge.SetCrate(ThemeBridge.GetCrateColor(), ThemeBridge.GetCrateEffect(), speed, ThemeBridge.GetCrateIntensity());
            else if (_themeTarget == 2 && ThemeBridge.HasTorches) ThemeBridge.SetTorches(ThemeBridge.GetTorchColor(), ThemeBridge.GetTorchEffect(), speed, ThemeBridge.GetTorchWoodFires());
            else ThemeBridge.SetUi(ThemeBridge.GetUiColor(), ThemeBridge.GetUiEffect(), speed);
            RefreshThemeStudioVisuals();
        }

        /// <summary>
        /// Steps crate glow by a whole unit, rounding and clamping to 0..10. Example: 9.6 + 1 =
        /// 10.6 rounds to 11 and clamps to 10; 2.4 - 1 = 1.4 rounds to 1.
        /// </summary>
        private static void AdjustCrateGlow(float delta)
        {
            if (!ThemeBridge.HasCrate) return;
            float v = Mathf.Clamp(Mathf.Round(ThemeBridge.GetCrateIntensity() + delta), 0f, 10f);
            ThemeBridge.SetCrate(ThemeBridge.GetCrateColor(), ThemeBridge.GetCrateEffect(), ThemeBridge.GetCrateSpeed(), v);
            RefreshThemeStudioVisuals();
        }

        /// <summary>
        /// Repaints every Theme Studio widget from current settings; it returns at once when the
        /// Theme Studio was never built.
        /// </summary>
        private static void RefreshThemeStudioVisuals()
        {
            if (_themeBodyRoot == null) return;
            GetActiveTargetValues(out string selColor, out string selEffect, out float selSpeed);
            // Glow alphas scale with the 0..2 glow strength and are clamped to 1 by CyanGlow.
            float g = GlowStrength;

            foreach (KeyValuePair<int, (TMP_Text text, Image glow)> kv in _themeTargetUi)
            {
                bool on = kv.Key == _themeTarget;
                if (kv.Value.text != null) kv.Value.text.color = on ? CyberCyan : ValheimText;
                if (kv.Value.glow != null) kv.Value.glow.color = on ? CyanGlow(0.28f * g) : Color.clear;
            }

            foreach (KeyValuePair<string, (TMP_Text text, Image glow)> kv in _themeColorUi)
            {
                Color sc = SortAndSearchPlugin.ParseStaticColor(kv.Key);
                // While Rainbow or Aurora is active no swatch is highlighted, since no single
                // colour is in use.
                bool on = selEffect != "Rainbow" && selEffect != "Aurora" && kv.Key.Equals(selColor, StringComparison.OrdinalIgnoreCase);
                if (kv.Value.text != null) kv.Value.text.color = sc;
                // The selected swatch glows in its own colour rather than the accent.
                if (kv.Value.glow != null) kv.Value.glow.color = on ? new Color(sc.r, sc.g, sc.b, Mathf.Clamp01(0.36f * g)) : Color.clear;
            }

            foreach (KeyValuePair<string, (TMP_Text text, Image glow)> kv in _themeEffectUi)
            {
                bool on = kv.Key.Equals(selEffect, StringComparison.OrdinalIgnoreCase);
                if (kv.Value.text != null) kv.Value.text.color = on ? CyberCyan : ValheimText;
                if (kv.Value.glow != null) kv.Value.glow.color = on ? CyanGlow(0.28f * g) : Color.clear;
            }

            foreach (KeyValuePair<string, (TMP_Text text, Image glow, float val)> kv in _themeSpeedUi)
            {
                // A speed button is lit when within 0.2 of the active speed, e.g. 0.6 lights Slow
                // (0.5) and 1.3 lights none.
                bool on = Mathf.Abs(kv.Value.val - selSpeed) < 0.2f;
                if (kv.Value.text != null) kv.Value.text.color = on ? CyberCyan : ValheimText;
                if (kv.Value.glow != null) kv.Value.glow.color = on ? CyanGlow(0.26f * g) : Color.clear;
            }

            if (_themeCrateGlowText != null && ThemeBridge.HasCrate)
                _themeCrateGlowText.text = $"Crate Glow: {ThemeBridge.GetCrateIntensity():0.#}";

            if (_themeWoodFiresLabel != null && ThemeBridge.HasTorches)
            {
                bool wf = ThemeBridge.GetTorchWoodFires();
                _themeWoodFiresLabel.text = wf ? "[✓] Color Hearths" : "[ ] Color Hearths";
                _themeWoodFiresLabel.color = wf ? CyberCyan : ValheimMuted;
                if (_themeWoodFiresGlow != null) _themeWoodFiresGlow.color = wf ? CyanGlow(0.24f * g) : Color.clear;
            }

            if (_themeSummaryText != null)
            {
                List<string> parts = new List<string>();
                if (ThemeBridge.HasCrate) parts.Add("Crate: " + ThemeBridge.FormatShortState(ThemeBridge.GetCrateColor(), ThemeBridge.GetCrateEffect()));
                if (ThemeBridge.HasTorches) parts.Add("Torches: " + ThemeBridge.FormatShortState(ThemeBridge.GetTorchColor(), ThemeBridge.GetTorchEffect()));
                parts.Add("UI: " + ThemeBridge.FormatShortState(ThemeBridge.GetUiColor(), ThemeBridge.GetUiEffect()));
                // Summary wrapped in a TMP colour tag built from the accent's six-digit RGB hex.
                string summaryHex = ColorUtility.ToHtmlStringRGB(CyberCyan);
                _themeSummaryText.text = "<color=#" + summaryHex + ">" + string.Join("   ·   ", parts) + "</color>\nKeys: F7 Crate · F8 Torches · F6 Search";
            }
        }

        /// <summary>
        /// Hides the vanilla recipe view through its CanvasGroups (alpha, interaction, raycasts),
        /// so those objects stay active while covered by the search panel.
        /// </summary>
        private static void SetRecipeLayerVisible(bool visible)
        {
            void SetVisibility(CanvasGroup group, bool show)
            {
                if (group == null) return;
                group.alpha = show ? 1f : 0f;
                group.interactable = show;
                group.blocksRaycasts = show;
            }
            SetVisibility(_vanillaRecipeList, visible);
            SetVisibility(_vanillaRecipeDetails, visible);
        }

        /// <summary>
        /// Initialize is a no-op when already built for this GUI; the Keep toggle is reset from the
        /// config on every open.
        /// </summary>
        internal static void OnInventoryShow(InventoryGui gui, Container container)
        {
            Initialize(gui);
            _keepOneEnabled = SortAndSearchPlugin.KeepInChest.Value > 0;
            UpdateKeepOneVisual();
            _lastContainerRef = container;
            _resultsDirty = true;

            // Opens search at once only when search is allowed, a container is open, and either it
            // is a cybercrate with that option on or the any-chest option is on.
            bool autoOpen = IsBaseSearchAllowed(container) && container != null &&
                            ((BaseSearchEngine.IsCybercrate(container) && SortAndSearchPlugin.AutoOpenOnCybercrate.Value) ||
                             SortAndSearchPlugin.AutoOpenOnAnyChest.Value);
            // Forced layout because the canvas may have changed size while the inventory was
            // closed.
            ApplyTabVisibilityAndLayout(gui, container, true);
            SetSearchTabActive(gui, autoOpen);
        }

        internal static void OnInventoryHide()
        {
            // Returns to the search body so the next open does not start in the Theme Studio.
            if (_inThemeView) SetThemeViewVisible(false);
            // Closes search without refreshing recipes, since the inventory is closing.
            SetSearchTabActive(_gui, false, false);
            BlurSearchInputs();
            SortAndSearchPlugin.FocusGraceFrames = 0;
            _lastContainerRef = null;
            // Clears a leftover recipe filter without raising onValueChanged, so no crafting list
            // refresh runs while the inventory closes.
            if (_recipeFilterInput != null && !string.IsNullOrEmpty(_recipeFilterInput.text))
            {
                _recipeFilterInput.SetTextWithoutNotify("");
                RecipeSorter.RecipeFilterText = "";
                if (_recipeClearBtn != null) _recipeClearBtn.SetActive(false);
            }
            if (_searchPanelRoot != null) _searchPanelRoot.SetActive(false);
        }

        /// <summary>
        /// Builds on demand if needed, then re-applies tab visibility and layout and the recipe bar
        /// captions.
        /// </summary>
        internal static void OnUpdateCraftingPanel(InventoryGui gui)
        {
            if (!_initialized) Initialize(gui);
            ApplyTabVisibilityAndLayout(gui, BaseSearchEngine.GetCurrentOpenContainer());
            UpdateRecipeBarLabels();
        }

        /// <summary>
        /// While the search tab is open, shows a search title in the station name and hides the
        /// station icon and level.
        /// </summary>
        internal static void OnUpdateRecipe(InventoryGui gui)
        {
            if (!InSearchTab || gui == null) return;
            if (gui.m_craftingStationName != null)
            {
                Container current = BaseSearchEngine.GetCurrentOpenContainer();
                gui.m_craftingStationName.text = BaseSearchEngine.IsCybercrate(current) ? "<color=#6ef6ff>Cybercrate Search</color>" : "<color=#6ef6ff>Base Search</color>";
            }
            if (gui.m_craftingStationIcon != null) gui.m_craftingStationIcon.gameObject.SetActive(false);
            if (gui.m_craftingStationLevelRoot != null) gui.m_craftingStationLevelRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Switches between search and recipe views. Opening is refused when search is not allowed
        /// for the open container, and a call matching the current state changes nothing.
        /// </summary>
        internal static void SetSearchTabActive(InventoryGui gui, bool active, bool refreshRecipes = true)
        {
            if (!_initialized || gui == null || _gui != gui) return;
            if (active && !IsBaseSearchAllowed(BaseSearchEngine.GetCurrentOpenContainer())) active = false;
            if (InSearchTab == active) return;
            InSearchTab = active;
            // Focus leaves the inputs first so no text field keeps focus across the switch.
            BlurSearchInputs();
            SetRecipeLayerVisible(!active);
            _searchPanelRoot.SetActive(active);
            // The search tab turns non-interactable while open so it looks selected, matching how
            // the tabs are set when restoring a vanilla tab.
            _searchTabButton.interactable = !active;
            if (_recipeBarRoot != null)
                _recipeBarRoot.SetActive(!active && (SortAndSearchPlugin.RecipeSortEnabled.Value || SortAndSearchPlugin.RecipeSearchEnabled.Value));

            if (active)
            {
                // Remembers which vanilla tab was current; InUpradeTab is the game's own method
                // name.
                _vanillaTabBeforeSearch = gui.InCraftTab() ? gui.m_tabCraft : (gui.InUpradeTab() ? gui.m_tabUpgrade : null);
                RefreshSearchResults();
            }
            else
            {
                Button previous = _vanillaTabBeforeSearch;
                _vanillaTabBeforeSearch = null;
                // When the remembered tab is still active and interactable, it is made
                // non-interactable and the other vanilla tab interactable, then the recipe list is
                // optionally refreshed.
                if (previous != null && previous.gameObject.activeSelf && previous.interactable)
                {
                    gui.m_tabCraft.interactable = previous != gui.m_tabCraft;
                    gui.m_tabUpgrade.interactable = previous != gui.m_tabUpgrade;
                    if (refreshRecipes) RecipeSorter.RefreshCraftingList();
                }
            }
            // Overlays follow the new interactable flags, so this runs after they are set.
            UpdateReturnTargets(gui);
        }

        /// <summary>
        /// Shows each vanilla tab's click overlay only while search is open and that tab is
        /// non-interactable, so such a tab still responds to a click.
        /// </summary>
        private static void UpdateReturnTargets(InventoryGui gui)
        {
            _craftTabReturn.SetActive(InSearchTab && !gui.m_tabCraft.interactable);
            _upgradeTabReturn.SetActive(InSearchTab && !gui.m_tabUpgrade.interactable);
        }

        /// <summary>
        /// A field counts as focused only when active and enabled, so a hidden field never blocks
        /// hotkeys.
        /// </summary>
        private static bool IsFocused(TMP_InputField input) => input != null && input.isActiveAndEnabled && input.isFocused;

        /// <summary>
        /// Lets other code hold back its own key handling while the user types into either field.
        /// </summary>
        internal static bool IsTextInputFocused => IsFocused(_recipeFilterInput) || IsFocused(_baseSearchInput);

        /// <summary>
        /// Ends editing in both fields and clears the EventSystem selection when it still points at
        /// one of them, so key presses stop reaching that field.
        /// </summary>
        private static void BlurSearchInputs()
        {
            if (IsFocused(_recipeFilterInput)) _recipeFilterInput.DeactivateInputField();
            if (IsFocused(_baseSearchInput)) _baseSearchInput.DeactivateInputField();
            EventSystem current = EventSystem.current;
            if (current == null) return;
            GameObject selected = current.currentSelectedGameObject;
            if ((_recipeFilterInput != null && _recipeFilterInput.gameObject == selected) ||
                (_baseSearchInput != null && _baseSearchInput.gameObject == selected))
                current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Runs each frame while the inventory is visible: handles Escape and the toggle key,
        /// follows container changes, re-checks layout, animates glows and rescans in the search
        /// tab.
        /// </summary>
        internal static void Tick()
        {
            if (!InventoryGui.IsVisible() || !_initialized || _gui == null) return;
            bool recipeFocused = IsFocused(_recipeFilterInput);
            bool baseFocused = IsFocused(_baseSearchInput);
            // Escape while typing, or during the grace frames after an edit ends, only removes
            // focus and skips the rest of this frame.
            if ((recipeFocused || baseFocused || SortAndSearchPlugin.FocusGraceFrames > 0) && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                BlurSearchInputs();
                return;
            }
            Container current = BaseSearchEngine.GetCurrentOpenContainer();
            ApplyTabVisibilityAndLayout(_gui, current);
            // A different container (or none) changes what can be pulled where, so results are
            // flagged for a rescan.
            if (current != _lastContainerRef)
            {
                _lastContainerRef = current;
                _resultsDirty = true;
            }
            // The toggle key is ignored while typing so typing that key does not flip the view;
            // after opening, the search field gets focus.
            if (!recipeFocused && !baseFocused && IsBaseSearchAllowed(current) && SortAndSearchPlugin.ToggleSearchKey.Value.IsDown())
            {
                SetSearchTabActive(_gui, !InSearchTab);
                if (InSearchTab && _baseSearchInput != null) _baseSearchInput.ActivateInputField();
            }
            AnimateCyberGlow(recipeFocused, baseFocused);
            if (InSearchTab)
            {
                UpdateStatusFooter();
                // Rescans when flagged, and otherwise at most every 0.9 s of unscaled time so
                // chest contents stay current.
                if (_resultsDirty || Time.unscaledTime >= _nextAutoRefresh) RefreshSearchResults();
            }
        }

        /// <summary>
        /// Pushes a new accent into every stored colour: ping style, captions, carets, selection
        /// highlight, clear buttons and row Bag labels.
        /// </summary>
        internal static void RefreshAccentColor()
        {
            // -1 forces AnimateCyberGlow to repaint static colours on its next call.
            _lastGlowStrength = -1f;

            Color accent = CyberCyan;

            if (_pingLabelStyle != null)
                _pingLabelStyle.normal.textColor = accent;

            if (_sortModeLabel != null)
                _sortModeLabel.color = accent;

            if (_recipeFilterInput != null)
            {
                _recipeFilterInput.caretColor = accent;
                _recipeFilterInput.selectionColor = new Color(accent.r, accent.g, accent.b, 0.38f);
            }

            if (_baseSearchInput != null)
            {
                _baseSearchInput.caretColor = accent;
                _baseSearchInput.selectionColor = new Color(accent.r, accent.g, accent.b, 0.38f);
            }

            if (_recipeClearBtn != null)
            {
                TMP_Text clearText = _recipeClearBtn.GetComponentInChildren<TMP_Text>(true);
                if (clearText != null)
                    clearText.color = accent;
            }

            if (_baseClearBtn != null)
            {
                TMP_Text clearText = _baseClearBtn.GetComponentInChildren<TMP_Text>(true);
                if (clearText != null)
                    clearText.color = accent;
            }

            foreach (ResultRow row in ResultRows.Values)
            {
                if (row?.BagLabel != null)
                    row.BagLabel.color = accent;
            }

            UpdateRecipeBarLabels();
            UpdateCategoryTabVisuals();
            UpdateKeepOneVisual();
            UpdateColorButtonVisual();
            UpdateStatusFooter();
        }

        private static void UpdateColorButtonVisual()
        {
            if (_colorLabel != null) { _colorLabel.text = "Theme"; _colorLabel.color = CyberCyan; }
            if (_colorGlow != null) _colorGlow.color = CyanGlow(0.24f * GlowStrength);
        }

        /// <summary>
        /// Glow strength from settings, clamped so e.g. 3 becomes 2 and negatives become 0.
        /// </summary>
        private static float GlowStrength => Mathf.Clamp(SortAndSearchPlugin.CyberGlowIntensity.Value, 0f, 2f);

        /// <summary>
        /// Accent colour with clamped alpha; with strength 2, a 0.52 base yields 1.04 and clamps to
        /// 1.
        /// </summary>
        private static Color CyanGlow(float alpha) => new Color(CyberCyan.r, CyberCyan.g, CyberCyan.b, Mathf.Clamp01(alpha));

        // Base UI is driven only by the shared pulse factor + glow slider.
        private static void AnimateCyberGlow(bool recipeFocused, bool baseFocused)
        {
            float g = GlowStrength;
            float pf = SortAndSearchPlugin.GetPulseFactor();
            bool animatedColor = SortAndSearchPlugin.IsAnimatedColorMode();

            // Static colours are repainted only when glow strength changed or the accent animates;
            // the pulsing glows below are set every frame regardless.
            if (g != _lastGlowStrength || animatedColor)
            {
                _lastGlowStrength = g;
                if (_searchTabLabel != null)
                    _searchTabLabel.color = Color.Lerp(_nativeTabTextColor, CyberCyan, 0.72f * g);
                if (_sortModeLabel != null)
                    _sortModeLabel.color = CyberCyan;
                UpdateRecipeBarLabels();
                UpdateCategoryTabVisuals();
                UpdateKeepOneVisual();
                UpdateColorButtonVisual();
                if (_inThemeView) RefreshThemeStudioVisuals();
            }

            if (_searchTabGlowMaterial != null)
                _searchTabGlowMaterial.SetColor(ShaderUtilities.ID_GlowColor, CyanGlow(0.30f * pf * g));
            // The tab halo is brighter while search is open (0.42 vs 0.24), scaled by pulse factor
            // and strength.
            if (_searchTabGlow != null)
                _searchTabGlow.color = CyanGlow((InSearchTab ? 0.42f : 0.24f) * pf * g);
            if (_searchPanelGlow != null)
                _searchPanelGlow.color = CyanGlow(0.22f * pf * g);
            // Input glows ignore the pulse and brighten when their field has focus.
            if (_baseSearchInputGlow != null)
                _baseSearchInputGlow.color = CyanGlow((baseFocused ? 0.52f : 0.17f) * g);
            if (_recipeInputGlow != null)
                _recipeInputGlow.color = CyanGlow((recipeFocused ? 0.48f : 0.14f) * g);
        }

        /// <summary>
        /// Master switch first, then the availability mode: CrateOnly needs a cybercrate,
        /// AllChestsOnly any open container, InventoryOnly no container, any other mode always
        /// true.
        /// </summary>
        private static bool IsBaseSearchAllowed(Container current)
        {
            if (!SortAndSearchPlugin.BaseSearchEnabled.Value) return false;
            switch (SortAndSearchPlugin.SearchAvailability.Value)
            {
                case SearchAvailabilityMode.CrateOnly: return BaseSearchEngine.IsCybercrate(current);
                case SearchAvailabilityMode.AllChestsOnly: return current != null;
                case SearchAvailabilityMode.InventoryOnly: return current == null;
                default: return true;
            }
        }

        /// <summary>
        /// Shows or hides the search tab, syncs the recipe bar, and when visibility or rect sizes
        /// changed lays the tabs out in one row and moves the search panel's top just below them.
        /// </summary>
        private static void ApplyTabVisibilityAndLayout(InventoryGui gui, Container current, bool forceLayout = false)
        {
            if (!_initialized || _gui != gui || _searchTabButton == null) return;
            bool showSearchTab = IsBaseSearchAllowed(current);
            _searchTabButton.gameObject.SetActive(showSearchTab);
            // Leaves search when the open container no longer allows it.
            if (!showSearchTab && InSearchTab) SetSearchTabActive(gui, false);
            UpdateReturnTargets(gui);

            if (_recipeBarRoot != null)
            {
                bool sortVisible = SortAndSearchPlugin.RecipeSortEnabled.Value;
                bool recipeVisible = SortAndSearchPlugin.RecipeSearchEnabled.Value;
                _sortModeButton.gameObject.SetActive(sortVisible);
                _craftableButton.gameObject.SetActive(sortVisible);
                _recipeFilterInput.gameObject.SetActive(recipeVisible);
                _recipeBarRoot.SetActive(!InSearchTab && (sortVisible || recipeVisible));
                // The crafting list is refreshed only when the reserved space actually changed.
                if (SetRecipeBarSpace(sortVisible || recipeVisible)) RecipeSorter.RefreshCraftingList();
            }

            RectTransform craft = (RectTransform)gui.m_tabCraft.transform;
            RectTransform upgrade = (RectTransform)gui.m_tabUpgrade.transform;
            RectTransform search = (RectTransform)_searchTabButton.transform;
            RectTransform parent = search.parent as RectTransform;
            if (parent == null) return;
            // Updates canvases so the rect values read next are current.
            if (forceLayout)
                Canvas.ForceUpdateCanvases();

            bool craftVisible = craft.gameObject.activeSelf;
            bool upgradeVisible = upgrade.gameObject.activeSelf;
            // Example: craft and upgrade visible with search allowed give 1 | 2 | 4 = 7.
            int layoutSignature = (craftVisible ? 1 : 0) | (upgradeVisible ? 2 : 0) | (showSearchTab ? 4 : 0);
            Rect parentRect = parent.rect;
            Rect craftingRect = gui.m_crafting.rect;
            // Skipped when visibility and both rect sizes match the last pass.
            if (!forceLayout && layoutSignature == _laidOutTabs && parentRect == _laidOutTabParentRect && craftingRect == _laidOutCraftingRect) return;

            // Vanilla geometry is restored before measuring, so measurements are never taken from
            // an earlier custom placement.
            if (_tabRectsModified)
            {
                RestoreTabGeometry(craft, upgrade);
                _tabRectsModified = false;
            }

            // A layout group on the tab parent positions the new sibling itself and only needs an
            // immediate rebuild; otherwise the tabs are placed manually when search is shown and
            // the craft tab shares that parent.
            if (parent.TryGetComponent<LayoutGroup>(out _)) LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            else if (showSearchTab && craft.parent == parent)
            {
                Rect craftRect = GetLocalRect(craft, parent);
                Rect upgradeRect = GetLocalRect(upgrade, parent);
                // Example: craft 0..100, upgrade 104..204, crafting right edge 400: right =
                // max(204, 390) = 390, gap = clamp(104 - 100, 2, 12) = 4, three tabs, width =
                // min(100, (390 - 8) / 3) = 100, so tabs span 0..100, 104..204 and 208..308.
                float left = Mathf.Min(craftRect.xMin, upgradeRect.xMin);
                float right = Mathf.Max(Mathf.Max(craftRect.xMax, upgradeRect.xMax), GetLocalRect(gui.m_crafting, parent).xMax - 10f);
                float rowGap = Mathf.Clamp(Mathf.Max(craftRect.xMin, upgradeRect.xMin) - Mathf.Min(craftRect.xMax, upgradeRect.xMax), 2f, 12f);
                int visibleTabs = (craftVisible ? 1 : 0) + (upgradeVisible ? 1 : 0) + 1;
                float width = Mathf.Min(Mathf.Max(craftRect.width, upgradeRect.width), (right - left - rowGap * (visibleTabs - 1)) / visibleTabs);
                // All tabs take the bottom and height of the craft tab, or the upgrade tab when
                // craft is hidden.
                Rect source = craftVisible ? craftRect : upgradeRect;
                // Degenerate sizes abort before the signature is stored, so the next call tries
                // again.
                if (width <= 0f || source.height <= 0f) return;

                if (craftVisible) { PlaceTab(craft, parentRect, left, source.yMin, width, source.height); left += width + rowGap; }
                if (upgradeVisible) { PlaceTab(upgrade, parentRect, left, source.yMin, width, source.height); left += width + rowGap; }
                PlaceTab(search, parentRect, left, source.yMin, width, source.height);
                _tabRectsModified = true;
            }

            // Records what this layout was computed for, so unchanged frames skip the work.
            _laidOutTabs = layoutSignature;
            _laidOutTabParentRect = parentRect;
            _laidOutCraftingRect = craftingRect;

            if (!showSearchTab)
                return;

            // Lowest bottom edge of the visible tabs, in the crafting panel's local space.
            float tabBottom = GetLocalRect(search, gui.m_crafting).yMin;
            if (craftVisible) tabBottom = Mathf.Min(tabBottom, GetLocalRect(craft, gui.m_crafting).yMin);
            if (upgradeVisible) tabBottom = Mathf.Min(tabBottom, GetLocalRect(upgrade, gui.m_crafting).yMin);

            RectTransform panelRT = (RectTransform)_searchPanelRoot.transform;
            // Panel top sits 6 units below the tabs. Example: crafting top 300, tab bottom 230
            // gives offsetMax.y = -(300 - 230 + 6) = -76; Max keeps the panel from rising above
            // the crafting top.
            panelRT.offsetMax = new Vector2(panelRT.offsetMax.x, -Mathf.Max(0f, craftingRect.yMax - tabBottom + 6f));
        }

        /// <summary>
        /// Rescans chests and reconciles rows; the dirty flag is cleared and the next auto refresh
        /// scheduled even when there is no content to fill.
        /// </summary>
        private static void RefreshSearchResults()
        {
            _resultsDirty = false;
            _nextAutoRefresh = Time.unscaledTime + 0.9f;
            if (_resultsContent == null) return;
            _resultsDestination = BaseSearchEngine.GetCurrentOpenContainer();
            // The scan gets the query, active category, keep count and open container that pulls
            // would go to.
            List<BaseSearchEntry> entries = BaseSearchEngine.ScanBase(_baseQuery, _activeTab, KeepCount, _resultsDestination);
            _chestStatsText.text = $"{BaseSearchEngine.LastScannedChestCount} chests · {Mathf.RoundToInt(SortAndSearchPlugin.SearchRadius.Value)}m";
            _itemCountText.text = $"{entries.Count} {(entries.Count == 1 ? "item" : "items")}";

            // Every existing row starts out stale; each key seen in this scan is removed, and the
            // rows left over are destroyed below.
            StaleResultKeys.UnionWith(ResultRows.Keys);
            bool hasDestination = _resultsDestination != null;
            string destinationLabel = BaseSearchEngine.IsCybercrate(_resultsDestination) ? "Crate" : "Chest";
            bool showPing = SortAndSearchPlugin.ShowPingBeams.Value;
            for (int i = 0; i < entries.Count; ++i)
            {
                BaseSearchEntry entry = entries[i];
                if (!ResultRows.TryGetValue(entry.SharedName, out ResultRow row))
                {
                    row = BuildResultRow(entry.SharedName);
                    ResultRows.Add(entry.SharedName, row);
                }
                StaleResultKeys.Remove(entry.SharedName);
                // Rows are filled and moved to the entry's index, so display order follows scan
                // order.
                UpdateResultRow(row, entry, i, hasDestination, destinationLabel, showPing);
            }

            foreach (string key in StaleResultKeys)
            {
                GameObject staleRow = ResultRows[key].Root;
                // Deactivated before Destroy because Destroy completes at end of frame; this takes
                // the row out of the layout immediately.
                staleRow.SetActive(false);
                UnityEngine.Object.Destroy(staleRow);
                ResultRows.Remove(key);
            }
            StaleResultKeys.Clear();

            _emptyResults.SetActive(entries.Count == 0);
            if (_scrollResultsToTop)
            {
                _scrollResultsToTop = false;
                // StopMovement cancels scroll inertia so resetting to the top sticks.
                _resultsScrollRect.StopMovement();
                _resultsContent.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Builds one row: a 30-unit icon, a flexible name and stats column, and Bag, Chest and
        /// Ping buttons; contents are filled by UpdateResultRow.
        /// </summary>
        private static ResultRow BuildResultRow(string key)
        {
            GameObject row = new GameObject("SearchRow_" + key, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(_resultsContent, false);
            LayoutElement rowLE = row.GetComponent<LayoutElement>();
            rowLE.minHeight = 42f;
            rowLE.preferredHeight = 42f;
            Image bg = row.GetComponent<Image>();
            bg.sprite = _valheimRowSprite ?? _valheimInsetSprite ?? _roundedRectSprite;
            bg.type = Image.Type.Sliced;
            // Background ignores raycasts so only the buttons react to clicks.
            bg.raycastTarget = false;
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(6, 6, 4, 4);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            GameObject iconGO = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            iconGO.transform.SetParent(row.transform, false);
            LayoutElement iconLE = iconGO.GetComponent<LayoutElement>();
            iconLE.minWidth = 30f; iconLE.preferredWidth = 30f; iconLE.minHeight = 30f; iconLE.preferredHeight = 30f;
            Image icon = iconGO.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            GameObject textCol = new GameObject("TextCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            textCol.transform.SetParent(row.transform, false);
            LayoutElement textColLE = textCol.GetComponent<LayoutElement>();
            textColLE.flexibleWidth = 1f;
            textColLE.minHeight = 34f;
            VerticalLayoutGroup textLayout = textCol.GetComponent<VerticalLayoutGroup>();
            textLayout.spacing = 0f;
            textLayout.childControlWidth = true;
            textLayout.childControlHeight = true;
            textLayout.childForceExpandWidth = true;
            textLayout.childForceExpandHeight = false;

            TMP_Text name = CreateText(textCol.transform, "Name", "", 16f, ValheimText, TextAlignmentOptions.BottomLeft);
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
            TMP_Text stats = CreateText(textCol.transform, "Sub", "", 12f, ValheimMuted, TextAlignmentOptions.TopLeft);
            stats.overflowMode = TextOverflowModes.Ellipsis;
            stats.textWrappingMode = TextWrappingModes.NoWrap;
            stats.gameObject.AddComponent<LayoutElement>().preferredHeight = 14f;

            // Three buttons: Bag / Chest / Ping.
            Button bagBtn = CreateValheimButton(row.transform, "BagBtn", "Bag", 50f, CyberCyan, out TMP_Text bagLabel, out _, false);
            Button chestBtn = CreateValheimButton(row.transform, "DestinationBtn", "Chest", 58f, ValheimGold, out TMP_Text destinationLabel, out _, false);
            Button pingBtn = CreateValheimButton(row.transform, "PingBtn", "Ping", 44f, ValheimText, out _, out _, false);
            bagBtn.GetComponent<LayoutElement>().minHeight = RecipeBarHeight;
            chestBtn.GetComponent<LayoutElement>().minHeight = RecipeBarHeight;
            pingBtn.GetComponent<LayoutElement>().minHeight = RecipeBarHeight;

            // The lambdas capture the row object and read its Entry when clicked, so they act on
            // whichever entry the latest refresh assigned.
            ResultRow result = new ResultRow { Root = row, Background = bg, Icon = icon, Name = name, Stats = stats, BagLabel = bagLabel, DestinationButton = chestBtn, DestinationLabel = destinationLabel, PingButton = pingBtn };
            bagBtn.onClick.AddListener(() => PullFromRow(result, false));
            chestBtn.onClick.AddListener(() => PullFromRow(result, true));
            pingBtn.onClick.AddListener(() => { BaseSearchEngine.PingChests(result.Entry); UpdateStatusFooter(); });
            return result;
        }

        /// <summary>
        /// Fills a row from a scan entry: striped tint by index, icon hidden when absent, optional
        /// food badge after the name, and a stats line such as "12 total · 1 chest · 8m".
        /// </summary>
        private static void UpdateResultRow(ResultRow row, BaseSearchEntry entry, int index, bool hasDestination, string destinationLabel, bool showPing)
        {
            row.Entry = entry;
            row.Background.color = index % 2 == 0 ? RowTintEven : RowTintOdd;
            row.Icon.sprite = entry.Icon;
            row.Icon.enabled = entry.Icon != null;
            string badge = SortAndSearchPlugin.ShowFoodBadges.Value && entry.SampleItem?.m_shared != null ? RecipeSorter.GetFoodBadgeText(entry.SampleItem.m_shared, true) : "";
            row.Name.text = entry.LocalizedName + badge;
            row.Stats.text = $"{entry.TotalCount} total · {entry.Chests.Count} {(entry.Chests.Count == 1 ? "chest" : "chests")} · {Mathf.RoundToInt(entry.NearestDistance)}m";
            // The Chest button appears only while a container is open, and Ping only when ping
            // beams are enabled.
            row.DestinationButton.gameObject.SetActive(hasDestination);
            row.DestinationLabel.text = destinationLabel;
            row.PingButton.gameObject.SetActive(showPing);
            // Moves the row only when out of place, avoiding needless sibling reorders.
            if (row.Root.transform.GetSiblingIndex() != index) row.Root.transform.SetSiblingIndex(index);
        }

        /// <summary>
        /// With Keep on, at least 1 stays in each chest even if the setting is 0 or negative (0
        /// gives 1, 3 gives 3); with Keep off, nothing is held back.
        /// </summary>
        private static int KeepCount => _keepOneEnabled ? Math.Max(1, SortAndSearchPlugin.KeepInChest.Value) : 0;

        /// <summary>
        /// Pulls an entry into the bag (null destination) or the open container. The rescan flag is
        /// set even when the pull is refused because the open container changed since the scan, or
        /// Chest was clicked with nothing open.
        /// </summary>
        private static void PullFromRow(ResultRow row, bool toOpenContainer)
        {
            Container current = BaseSearchEngine.GetCurrentOpenContainer();
            _resultsDirty = true;
            if (current != _resultsDestination || (toOpenContainer && current == null)) return;
            BaseSearchEngine.PullItem(row.Entry, toOpenContainer ? current : null, ReadPullModifier(), KeepCount);
            UpdateStatusFooter();
        }

        /// <summary>
        /// Ctrl wins over Shift: Ctrl pulls all available, Shift a single item, otherwise one
        /// stack.
        /// </summary>
        private static PullAmountMode ReadPullModifier()
        {
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return PullAmountMode.AllAvailable;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return PullAmountMode.SingleItem;
            return PullAmountMode.OneStack;
        }

        private static void UpdateRecipeBarLabels()
        {
            // The sort caption is the active sort mode's enum name.
            if (_sortModeLabel != null) _sortModeLabel.text = SortAndSearchPlugin.ActiveRecipeSortMode.Value.ToString();
            if (_craftableLabel != null)
            {
                bool on = SortAndSearchPlugin.CraftableFirst.Value;
                _craftableLabel.text = on ? "Craft+" : "All";
                _craftableLabel.color = on ? CyberCyan : ValheimMuted;
                if (_craftableGlow != null) _craftableGlow.color = on ? CyanGlow(0.24f * GlowStrength) : Color.clear;
            }
        }

        /// <summary>
        /// Lights the active category with accent text and glow; the others get plain text and no
        /// glow.
        /// </summary>
        private static void UpdateCategoryTabVisuals()
        {
            float g = GlowStrength;
            foreach (KeyValuePair<SearchCategoryTab, Button> kv in _catButtons)
            {
                bool on = kv.Key == _activeTab;
                if (_catLabels.TryGetValue(kv.Key, out TMP_Text lbl) && lbl != null) lbl.color = on ? CyberCyan : ValheimText;
                if (_catGlows.TryGetValue(kv.Key, out Image glow) && glow != null) glow.color = on ? CyanGlow(0.24f * g) : Color.clear;
            }
        }

        internal static void UpdateKeepOneVisual()
        {
            if (_keepOneLabel == null) return;
            // Shows the count clamped to at least 1, matching KeepCount while Keep is on.
            int count = Math.Max(1, SortAndSearchPlugin.KeepInChest.Value);
            _keepOneLabel.text = _keepOneEnabled ? $"[✓] Keep {count}" : "[ ] Take Last";
            _keepOneLabel.color = _keepOneEnabled ? CyberCyan : ValheimGold;
            if (_keepOneGlow != null) _keepOneGlow.color = _keepOneEnabled ? CyanGlow(0.24f * GlowStrength) : Color.clear;
        }

        private static void UpdateStatusFooter()
        {
            if (_statusFooterText == null) return;
            // A status message from BaseSearchEngine stays in the footer for 8 s of unscaled time,
            // tinted with the accent; after that the help text returns.
            if (!string.IsNullOrEmpty(BaseSearchEngine.LastStatusMessage) && Time.unscaledTime - BaseSearchEngine.LastStatusTime < 8f)
            {
                string hex = ColorUtility.ToHtmlStringRGB(CyberCyan);
                _statusFooterText.text = "<color=#" + hex + ">" + BaseSearchEngine.LastStatusMessage + "</color>";
            }
            else
            {
                _statusFooterText.text = "Click = stack   ·   Shift+Click = 1   ·   Ctrl+Click = all";
            }
        }

        /// <summary>
        /// Row helper: fixed height via LayoutElement and a left-aligned horizontal group whose
        /// children fill the row height but keep their own widths.
        /// </summary>
        private static GameObject CreateRow(Transform parent, string name, float height, float spacing)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            LayoutElement le = row.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            return row;
        }

        /// <summary>
        /// Category buttons share the row by flexible width; clicking selects the tab, repaints,
        /// and flags a rescan scrolled to the top.
        /// </summary>
        private static void AddCategoryButton(Transform parent, string label, SearchCategoryTab tab)
        {
            Button button = CreateValheimButton(parent, "Cat_" + label, label, 0f, ValheimText, out TMP_Text lbl, out Image gl);
            LayoutElement le = button.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 36f;
            button.onClick.AddListener(() => { _activeTab = tab; UpdateCategoryTabVisuals(); _resultsDirty = true; _scrollResultsToTop = true; });
            _catButtons[tab] = button;
            _catLabels[tab] = lbl;
            _catGlows[tab] = gl;
        }

        /// <summary>
        /// Builds a styled button: width 0 leaves sizing to the caller; sprite swap is copied only
        /// when the native button uses it and its sprite was found, otherwise a colour-tint block
        /// is used.
        /// </summary>
        private static Button CreateValheimButton(Transform parent, string name, string text, float width, Color textColor, out TMP_Text labelOut, out Image glowOut, bool withGlow = true)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (width > 0f) { layout.minWidth = width; layout.preferredWidth = width; }
            Image image = go.GetComponent<Image>();
            image.sprite = _valheimButtonSprite ?? _roundedRectSprite;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            if (_valheimButtonTransition == Selectable.Transition.SpriteSwap && _valheimButtonSprite != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = _valheimButtonSpriteState;
            }
            else
            {
                ColorBlock colors = button.colors;
                colors.normalColor = new Color(0.84f, 0.86f, 0.9f, 1f);
                colors.highlightedColor = Color.white;
                colors.pressedColor = new Color(0.65f, 0.78f, 0.82f, 1f);
                colors.selectedColor = colors.normalColor;
                button.colors = colors;
            }

            // The glow is added before the label, so the label is the later sibling and draws over
            // it.
            glowOut = withGlow ? CreateGlowOverlay(go.transform, "Glow", 3f, 0f) : null;
            labelOut = CreateText(go.transform, "Label", text, 12f, textColor, TextAlignmentOptions.Center);
            labelOut.fontStyle = FontStyles.Bold;
            // Auto-sizing between 9.5 and 14 on a single line lets long captions shrink to fit
            // narrow buttons.
            labelOut.enableAutoSizing = true;
            labelOut.fontSizeMin = 9.5f;
            labelOut.textWrappingMode = TextWrappingModes.NoWrap;
            labelOut.fontSizeMax = 14f;
            // Label inset 3 units from the button edges.
            StretchFill(labelOut.rectTransform, 3f);
            return button;
        }

        // Custom Valheim-styled input (InvisibleInput has no background and blocks layout).
        private static TMP_InputField CreateValheimInputField(Transform parent, string name, string placeholder, out Image glowOut, out GameObject clearBtnOut)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.SetActive(false); // Keep inactive while configuring to avoid premature Awake errors
            go.transform.SetParent(parent, false);
            // The field is added while its object is inactive, so its setup first runs on
            // reactivation, after viewport, text and placeholder are wired below.
            TMP_InputField field = go.AddComponent<TMP_InputField>();
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minWidth = 80f;

            Image bg = go.GetComponent<Image>();
            bg.sprite = _valheimInsetSprite ?? _roundedRectSprite;
            bg.type = Image.Type.Sliced;
            bg.color = DarkInputBg;
            glowOut = CreateGlowOverlay(go.transform, "InputCyberGlow", 3f, 0f);

            GameObject viewportGO = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            viewportGO.transform.SetParent(go.transform, false);
            RectTransform viewport = viewportGO.GetComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            // The text area leaves 24 units on the right for the 20-unit clear button placed 3
            // units from the edge.
            viewport.offsetMin = new Vector2(8f, 2f); viewport.offsetMax = new Vector2(-24f, -2f);

            TMP_Text placeholderText = CreateText(viewportGO.transform, "Placeholder", placeholder, 12f, new Color(0.56f, 0.65f, 0.7f, 0.85f), TextAlignmentOptions.MidlineLeft);
            placeholderText.fontStyle = FontStyles.Italic;
            placeholderText.textWrappingMode = TextWrappingModes.NoWrap;
            StretchFill(placeholderText.rectTransform);

            TMP_Text inputText = CreateText(viewportGO.transform, "Text", "", 12.5f, ValheimText, TextAlignmentOptions.MidlineLeft);
            inputText.textWrappingMode = TextWrappingModes.NoWrap;
            StretchFill(inputText.rectTransform);

            GameObject clearObj = new GameObject("ClearBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            clearObj.transform.SetParent(go.transform, false);
            RectTransform clearRT = clearObj.GetComponent<RectTransform>();
            clearRT.anchorMin = new Vector2(1f, 0.5f); clearRT.anchorMax = new Vector2(1f, 0.5f);
            clearRT.pivot = new Vector2(1f, 0.5f);
            clearRT.sizeDelta = new Vector2(20f, 20f);
            clearRT.anchoredPosition = new Vector2(-3f, 0f);
            // Clear background; the visible part is the "×" label, and the button starts hidden by
            // the caller.
            clearObj.GetComponent<Image>().color = Color.clear;
            TMP_Text xText = CreateText(clearObj.transform, "X", "×", 14f, CyberCyan, TextAlignmentOptions.Center);
            xText.fontStyle = FontStyles.Bold;
            StretchFill(xText.rectTransform);
            clearBtnOut = clearObj;

            field.textViewport = viewport;
            field.textComponent = inputText;
            field.placeholder = placeholderText;
            field.targetGraphic = bg;
            field.transition = Selectable.Transition.None;
            field.caretColor = CyberCyan;
            field.customCaretColor = true;
            field.caretWidth = 2;
            field.selectionColor = new Color(CyberCyan.r, CyberCyan.g, CyberCyan.b, 0.38f);
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Rich text off so typed angle brackets stay literal and do not turn into tags.
            field.richText = false;
            // Escape keeps the typed text; Tick treats Escape only as removing focus.
            field.restoreOriginalTextOnEscape = false;
            // When editing ends, a two-frame grace count is set that Tick's Escape check reads.
            field.onEndEdit.AddListener(_ => SortAndSearchPlugin.FocusGraceFrames = 2);
            
            // Reactivate after setup is complete
            go.SetActive(true);
            return field;
        }

        /// <summary>
        /// Creates a TMP label with the borrowed native font and material when available; labels
        /// never catch raycasts, so they do not block the buttons under them.
        /// </summary>
        private static TMP_Text CreateText(Transform parent, string name, string value, float size, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            if (_valheimFont != null) text.font = _valheimFont;
            if (_valheimFontMat != null) text.fontSharedMaterial = _valheimFontMat;
            text.text = value;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Glow image stretched past its parent by expand on every side, tinted with the accent at
        /// the given alpha, last sibling when created, and never a raycast target.
        /// </summary>
        private static Image CreateGlowOverlay(Transform parent, string name, float expand, float alpha)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-expand, -expand); rt.offsetMax = new Vector2(expand, expand);
            Image image = go.GetComponent<Image>();
            image.sprite = _softGlowSprite; image.type = Image.Type.Sliced; image.color = new Color(CyberCyan.r, CyberCyan.g, CyberCyan.b, alpha); image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Stretches rt over its parent with an equal inset pad on all sides.
        /// </summary>
        private static void StretchFill(RectTransform rt, float pad = 0f)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
        }

        // Soft glow frame: a halo that fades outward from a rounded inner boundary over `feather`
        // pixels, with a short faint fade just inside it. Sliced so the edges stretch at any size.
        private static Sprite CreateSoftGlowFrameSprite(int size, int cornerRadius, int feather)
        {
            // Texture is hidden and not saved, stays alive for the session and is reused across
            // rebuilds.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;

            float half = size / 2f;
            // With size 64 and feather 10 the rounded boundary sits 22 units from centre, its
            // straight edges ending 8 units out before the 14-unit corner arc.
            float innerHalf = half - feather;
            float c = Mathf.Max(2f, cornerRadius);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float dx = Mathf.Abs(px - half) - (innerHalf - c);
                    float dy = Mathf.Abs(py - half) - (innerHalf - c);
                    float outsideArc = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f));
                    float insideStraight = Mathf.Min(Mathf.Max(dx, dy), 0f);
                    // Signed distance to the rounded boundary: positive outside, negative inside,
                    // combining the corner arc term and the straight-edge term.
                    float dist = outsideArc + insideStraight - c;
                    float alpha;
                    if (dist >= 0f)
                    {
                        // Outside the inner boundary: full-strength halo fading out at `feather`.
                        float t = Mathf.Clamp01(1f - dist / feather);
                        // Example: pixel at x 60.5 on the middle row: dx = 28.5 - 8 = 20.5, dist =
                        // 20.5 - 14 = 6.5, t = 0.35, alpha ≈ 0.039.
                        alpha = t * t * t * 0.92f; // slightly sharper fall-off
                    }
                    else
                    {
                        // Inside: short fade just within the boundary, clean further in.
                        float depth = Mathf.Clamp01(1f - (-dist) / 3.2f);
                        // Only the 3.2 units just inside the boundary glow faintly (0.85 at the
                        // edge down to 0); deeper pixels are transparent.
                        alpha = depth * depth * 0.85f;
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();

            // Border of feather plus radius (24) keeps the corners and halo unscaled while the
            // middle stretches.
            float border = feather + c;
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        // Clean rounded panel: a flat white fill with an antialiased edge, so the panel
        // color comes entirely from the image tint.
        private static Sprite CreateRoundedPanelSprite(int size, int cornerRadius)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;

            float half = size / 2f;
            // A 1.5-unit margin from the texture edge leaves room for the antialiased falloff.
            float innerHalf = half - 1.5f;
            float c = Mathf.Max(2f, cornerRadius);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float dx = Mathf.Abs(px - half) - (innerHalf - c);
                    float dy = Mathf.Abs(py - half) - (innerHalf - c);
                    float outsideArc = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f));
                    float insideStraight = Mathf.Min(Mathf.Max(dx, dy), 0f);
                    float dist = outsideArc + insideStraight - c;
                    // Antialias the outer edge with a ~1px falloff; everything inside
                    // stays a flat fully-white fill (color comes from the image tint).
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();

            // 9-slice border: must be >= rounded corner footprint so the corners and the
            // vertical/horizontal edges stretch cleanly at any panel size.
            float border = c + 2f;
            // With radius 10 the border is 12 per side, leaving a 24-unit stretchable centre on
            // the 48-unit texture.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }
    }
}
