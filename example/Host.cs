/*
 * Runs a scripted session against the sort-and-search plug-in. Run strips comments from each
 * command line and splits it into words, then Execute sends it to world building, input or
 * printing; most commands that change state end by stepping one FrameDriver frame. Item prefabs
 * and chests are kept by case-insensitive name, and later commands (recipe, player, chest
 * contents, open, show chest) look them up there, so items must be declared before they are used.
 * Printing reads the live UI tree: it finds objects by the end of their name path, strips
 * rich-text tags and judges visibility from activeInHierarchy and the nearest CanvasGroup. Parse
 * and lookup errors become one "error:" line instead of ending the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using RenlaBex.SortAndSearch;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortAndSearchExample
{
    /// <summary>
    /// Does the host's part: loads the plug-ins as the chainloader does, builds a small world from
    /// commands, plays frames, performs what a player does and prints what the screen would show.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Wait times are rounded up to whole frames of this length, so a second of waiting is
        /// about twenty frames.
        /// </summary>
        private const float FrameSeconds = 0.05f;
        private readonly Dictionary<string, ItemDrop> _items = new Dictionary<string, ItemDrop>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Container> _chests = new Dictionary<string, Container>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-pixel sprite shared by every item prefab, so each item has an icon to show.
        /// </summary>
        private readonly Sprite _blankIcon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        private readonly Player _player;
        private readonly Camera _camera;

        /// <summary>
        /// The optional theme plug-ins are created before the sort-and-search assembly's plug-ins.
        /// The GUI, player and camera only exist after all plug-ins have woken.
        /// </summary>
        public Host(bool crate = false, bool torches = false)
        {
            if (crate) Chainloader.LoadPlugin(typeof(ThemeStandIns.CrateThemePlugin));
            if (torches) Chainloader.LoadPlugin(typeof(ThemeStandIns.TorchThemePlugin));
            Chainloader.LoadPlugins(typeof(SortAndSearchPlugin).Assembly);
            new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
            _player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
            _camera = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
            MovePlayer(0f, 0f);
        }

        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>Runs one command line and returns what it printed.</summary>
        public List<string> Run(string line)
        {
            List<string> output = new List<string>();
            // Everything after the first '#' is dropped, and spaces and tabs both separate words,
            // so a blank or comment-only line prints nothing.
            string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return output;
            // Only these exception kinds are turned into an error line; any other exception leaves
            // Run and reaches the caller.
            try
            {
                Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), output);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                output.Add($"error: {line.Trim()}: {e.Message}");
            }
            return output;
        }

        private void Execute(string command, string[] args, List<string> output)
        {
            switch (command)
            {
                case "item": AddItemPrefab(args); break;
                case "recipe":
                    // recipe RESULT PREFAB:COUNT… builds the whole recipe before adding it, so an
                    // unknown prefab throws first and no partial recipe is learned; a pair without
                    // a count needs one item.
                    _player.m_knownRecipes.Add(new Recipe
                    {
                        m_item = _items[args[0]],
                        m_resources = args.Skip(1).Select(Pair).Select(p => new Piece.Requirement { m_resItem = _items[p.prefab], m_amount = p.count }).ToArray(),
                    });
                    break;
                case "player":
                    // player X Z [PREFAB:COUNT]… moves the player and camera, then adds the stacks
                    // to what is already in the bag.
                    MovePlayer(Number(args[0]), Number(args[1]));
                    foreach (string a in args.Skip(2)) _player.GetInventory().AddItem(Stack(a));
                    break;
                case "chest": AddChest(args); break;
                case "set":
                    // set SECTION.KEY VALUE…: only the first two dot parts are used, and a key
                    // without a dot fails with an index error. The first loaded plug-in whose
                    // config has that key owns it. For example, "set BaseSearch.SearchRadius 45"
                    // stores 45 and raises that entry's change event.
                    string[] key = args[0].Split('.');
                    PluginInfo owner = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance.Config.ContainsKey(key[0], key[1]))
                        ?? throw new KeyNotFoundException($"no setting {args[0]}");
                    owner.Instance.Config[key[0], key[1]].SetSerializedValue(string.Join(" ", args.Skip(1)));
                    break;
                case "open":
                    // With no chest named, the inventory opens on its own. Otherwise the chest's
                    // own Interact decides, and a refusal is printed rather than thrown.
                    if (args.Length == 0) Gui.Show(null);
                    else if (!_chests[args[0]].Interact(_player, false, false)) output.Add($"{args[0]} cannot be opened (locked or in use).");
                    break;
                case "close": Gui.Hide(); break;
                case "click":
                    Button button = Visible<Button>(args[0]);
                    // A shown overlay stretched over the button takes the click, as it would on screen.
                    Button overlay = button.transform.Children().Select(c => c.GetComponent<Button>())
                        .LastOrDefault(b => b != null && b.gameObject.activeSelf && ((RectTransform)b.transform).anchorMax == Vector2.one);
                    button = overlay ?? button;
                    // A disabled button is only reported and its listeners are not invoked.
                    if (!button.interactable) output.Add($"{args[0]} is not clickable now.");
                    else button.onClick.Invoke();
                    break;
                case "type":
                    TMP_InputField field = Visible<TMP_InputField>(args[0]);
                    // The field is focused before its text is set. The words after the field name
                    // are rejoined with single spaces, so runs of spaces collapse.
                    field.ActivateInputField();
                    field.text = string.Join(" ", args.Skip(1));
                    break;
                // key presses once; hold adds keys that stay down until release clears them all.
                // Key names are matched case-insensitively.
                case "key": FrameDriver.Press(Key(args[0])); break;
                case "hold": foreach (string a in args) FrameDriver.Hold(Key(a)); break;
                case "release": FrameDriver.ReleaseAll(); break;
                // wait, frame and show return here so they skip the extra frame below. Every other
                // command ends with one frame, so the UI can react before the next command.
                case "wait": Frames((int)Math.Ceiling(Number(args[0]) / FrameSeconds)); return;
                case "frame": Frames(args.Length > 0 ? int.Parse(args[0]) : 1); return;
                case "show": Show(args[0].ToLowerInvariant(), args.Skip(1).ToArray(), output); return;
                default: throw new ArgumentException("unknown command");
            }
            Frames(1);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) FrameDriver.Step(FrameSeconds);
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>
        /// "Wood:5" gives ("Wood", 5) and "Wood" gives ("Wood", 1); a count that is not an integer
        /// throws FormatException.
        /// </summary>
        private static (string prefab, int count) Pair(string s)
        {
            string[] p = s.Split(':');
            return (p[0], p.Length > 1 ? int.Parse(p[1]) : 1);
        }

        private ItemDrop.ItemData Stack(string pair)
        {
            (string prefab, int count) = Pair(pair);
            // The prefab's item data is cloned so each stack's count is its own and the prefab
            // keeps its own data.
            ItemDrop.ItemData data = _items[prefab].m_itemData.Clone();
            data.m_stack = count;
            return data;
        }

        private void MovePlayer(float x, float z)
        {
            _player.transform.position = new Vector3(x, 0f, z);
            // The camera follows 8 up and 20 back in z: a player at (10, 5) puts it at (10, 8,
            // -15).
            _camera.transform.position = new Vector3(x, 8f, z - 20f);
        }

        // item PREFAB TYPE [max=N] [food=HP,ST,EITR] [skill=N] Display Name
        private void AddItemPrefab(string[] args)
        {
            GameObject prefab = new GameObject(args[0]);
            // The prefab object stays inactive, so it only serves as a template for stacks and
            // recipes.
            prefab.SetActive(false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The name is a localisation token: "item Wood Material Fine Wood" gives "$item_wood",
            // and the word added below makes it read "Fine Wood". With no name words it reads
            // "Wood".
            shared.m_name = "$item_" + args[0].ToLowerInvariant();
            shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), args[1], true);
            shared.m_icons = new[] { _blankIcon };
            drop.m_itemData.m_dropPrefab = prefab;
            List<string> name = new List<string>();
            foreach (string a in args.Skip(2))
            {
                if (a.StartsWith("max=")) shared.m_maxStackSize = int.Parse(a.Substring(4));
                else if (a.StartsWith("skill=")) shared.m_skillType = (Skills.SkillType)int.Parse(a.Substring(6));
                else if (a.StartsWith("food="))
                {
                    // Missing parts default to 0: "food=30,10" sets health 30, stamina 10 and eitr
                    // 0.
                    float[] f = a.Substring(5).Split(',').Select(Number).ToArray();
                    shared.m_food = f[0];
                    shared.m_foodStamina = f.Length > 1 ? f[1] : 0f;
                    shared.m_foodEitr = f.Length > 2 ? f[2] : 0f;
                }
                else name.Add(a);
            }
            Localization.instance.AddWord("item_" + args[0].ToLowerInvariant(), name.Count > 0 ? string.Join(" ", name) : args[0]);
            // Declaring a prefab again replaces it for later lookups; recipes and stacks made
            // earlier keep the old one.
            _items[args[0]] = drop;
        }

        // chest ID PREFAB X Z [locked|inuse|remote|guarded|tomb|syncing]… [PREFAB:COUNT]…
        private void AddChest(string[] args)
        {
            // The object is named like an instantiated prefab, and its ZNetView is there from
            // creation.
            GameObject go = new GameObject(args[1] + "(Clone)", typeof(ZNetView));
            go.transform.position = new Vector3(Number(args[2]), 0f, Number(args[3]));
            // Words containing ':' are contents; all other words are flags.
            string[] flags = args.Skip(4).Where(a => !a.Contains(':')).ToArray();
            if (flags.Contains("tomb")) go.AddComponent<TombStone>();
            Container chest = go.AddComponent<Container>();
            chest.m_name = args[0];
            // Contents are added before any flag is applied.
            foreach (string a in args.Skip(4).Where(a => a.Contains(':'))) chest.GetInventory().AddItem(Stack(a));
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            foreach (string flag in flags)
            {
                switch (flag)
                {
                    case "locked": chest.m_privacy = Container.PrivacySetting.Private; chest.m_creator = 2; break;
                    case "inuse": zdo.Set(ZDOVars.s_inUse, 1); break;
                    case "remote": zdo.Owner = 2; break;
                    case "guarded":
                        GameObject ward = new GameObject("guard_stone");
                        ward.transform.position = go.transform.position;
                        ward.AddComponent<PrivateArea>().m_ownerID = 2;
                        break;
                    case "syncing": zdo.DataRevision++; break;
                    // tomb was handled above; this case only keeps it from the unknown-flag error.
                    case "tomb": break;
                    // This throws after the chest object and its contents already exist but before
                    // it is stored by id, so the chest stays in the scene but no command can name
                    // it.
                    default: throw new ArgumentException($"unknown chest flag {flag}");
                }
            }
            _chests[args[0]] = chest;
        }

        /// <summary>
        /// Builds the full name path from the root, such as "InventoryGui/Panel/Button".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Shown: active, and under no hidden layer (a CanvasGroup that takes no clicks).</summary>
        private static bool Shown(Component c)
        {
            // Only the nearest CanvasGroup, including one on the object itself, is checked; groups
            // further up do not count.
            CanvasGroup group = c.GetComponentInParent<CanvasGroup>();
            return c.gameObject.activeInHierarchy && (group == null || group.blocksRaycasts);
        }

        /// <summary>The visible component of that object name; "Parent/Child" narrows by path.</summary>
        private static T Visible<T>(string name) where T : Component =>
            Named<T>(name, shownOnly: true) ?? throw new KeyNotFoundException($"no visible {name}");

        /// <summary>
        /// A leading "/" is added before matching, so "Content" matches ".../Viewport/Content" but
        /// not "MyContent". Inactive objects are searched only when shownOnly is off. If several
        /// objects match, the first one Unity lists wins.
        /// </summary>
        private static T Named<T>(string name, bool shownOnly = false) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>(!shownOnly)
                .FirstOrDefault(c => (!shownOnly || Shown(c)) && ("/" + PathOf(c.transform)).EndsWith("/" + name));

        /// <summary>
        /// Removes anything in angle brackets: "&lt;color=red&gt;Wood&lt;/color&gt;" becomes
        /// "Wood". Null becomes "".
        /// </summary>
        private static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]*>", "");
        /// <summary>
        /// A label that cannot be found prints as "".
        /// </summary>
        private static string Label(string path) => Plain(Named<TMP_Text>(path)?.text);

        private void Show(string what, string[] args, List<string> output)
        {
            switch (what)
            {
                case "recipes":
                    // Rows are printed top to bottom by their anchored y, not in sibling order.
                    List<RectTransform> rows = Gui.m_recipeListRoot.Children().Where(r => r.gameObject.activeSelf)
                        .OrderByDescending(r => r.anchoredPosition.y).ToList();
                    output.Add($"recipes ({rows.Count}){(Shown(Gui.m_recipeListRoot) ? "" : ", hidden behind search")}:");
                    foreach (RectTransform row in rows)
                    {
                        TMP_Text name = row.transform.Find("name").GetComponent<TMP_Text>();
                        // A name colour whose red is below 1 is taken as the missing-ingredients
                        // mark.
                        output.Add($"  {Plain(name.text)}{(name.color.r < 1f ? "  (missing ingredients)" : "")}");
                    }
                    break;
                case "results":
                    Image panel = Named<Image>("SortAndSearch_SearchTabPanel");
                    if (panel == null || !Shown(panel))
                    {
                        output.Add("search is closed");
                        break;
                    }
                    output.Add($"{Label("ChestStats")} | {Label("ItemCount")}");
                    Transform content = Named<RectTransform>("Viewport/Content");
                    foreach (Transform row in content.Children().Where(r => r.gameObject.activeSelf))
                    {
                        // The empty notice replaces the result rows and prints its text alone.
                        if (row.name == "EmptyNotice") { output.Add("  " + Label("EmptyNotice/Text")); continue; }
                        // Only the buttons shown on a row are listed, each as its label in
                        // brackets.
                        string buttons = string.Join(" ", new[] { "BagBtn", "DestinationBtn", "PingBtn" }
                            .Select(b => row.Find(b)).Where(b => b.gameObject.activeSelf).Select(b => "[" + b.Find("Label").GetComponent<TMP_Text>().text + "]"));
                        output.Add($"  {Plain(row.Find("TextCol/Name").GetComponent<TMP_Text>().text)} | {row.Find("TextCol/Sub").GetComponent<TMP_Text>().text} | {buttons}");
                    }
                    break;
                case "status": output.Add(Label("StatusFooter")); break;
                case "theme":
                    RectTransform body = Named<RectTransform>("ThemeStudioBody");
                    if (body == null || !body.gameObject.activeInHierarchy)
                    {
                        output.Add("theme studio is closed");
                        break;
                    }
                    foreach (string row in new[] { "ThemeTargetRow", "SwatchRow1", "SwatchRow2", "EffectRow", "SpeedRow", "OptRow" })
                    {
                        Transform r = body.Find(row);
                        // Rows the current layout lacks are skipped.
                        if (r == null) continue;
                        output.Add($"{row}: " + string.Join(" ", r.Children().Where(b => b.Find("Label") != null).Select(b =>
                            Plain(b.Find("Label").GetComponent<TMP_Text>().text) + (b.Find("Glow")?.GetComponent<Image>().color.a > 0f ? "*" : ""))));
                    }
                    if (Named<TMP_Text>("CrateGlowVal") != null) output.Add(Label("CrateGlowVal"));
                    output.Add(Label("ThemeSummary").Replace("\n", " | "));
                    break;
                case "bag": Stock(_player.GetInventory(), output); break;
                case "chest": Stock(_chests[args[0]].GetInventory(), output); break;
                case "pings":
                    foreach (Renderer beam in UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.name == "SortAndSearch_PingBeam"))
                        output.Add($"beam at {beam.transform.position} {(beam.material != null ? beam.material.color.ToString() : "")}");
                    foreach ((Rect rect, string text, Color color) in FrameDriver.Labels)
                        output.Add($"label \"{text}\" at ({rect.x:0}, {rect.y:0}) {color}");
                    // The list comes empty from Run, so this line prints only when there are no
                    // beams and no labels.
                    if (output.Count == 0) output.Add("no pings");
                    break;
                case "ui": ShowUi(output); break;
                default: throw new ArgumentException($"nothing to show as {what}");
            }
        }

        private static void Stock(Inventory inventory, List<string> output)
        {
            // Stacks are grouped by their localised name: Wood x3 and Wood x2 print as "Wood x5",
            // and different prefabs with the same name merge.
            string stock = string.Join(", ", inventory.GetAllItems().GroupBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .Select(g => $"{g.Key} x{g.Sum(i => i.m_stack)}"));
            output.Add(stock.Length > 0 ? stock : "(empty)");
        }

        private static void ShowUi(List<string> output)
        {
            if (!InventoryGui.IsVisible())
            {
                output.Add("inventory closed");
                return;
            }
            // Each tab is printed as its label plus a space, or plus "* " when it is not
            // interactable; a hidden or missing tab prints nothing. For example: "tabs: Craft*
            // Upgrade Search | header: Workbench".
            string Tab(Button b) => b == null || !b.gameObject.activeSelf ? "" : Plain(b.transform.Find("Text").GetComponent<TMP_Text>().text) + (b.interactable ? " " : "* ");
            output.Add("tabs: " + Tab(Gui.m_tabCraft) + Tab(Gui.m_tabUpgrade) + Tab(Named<Button>("Tab_SortAndSearch")) + "| header: " + Plain(Gui.m_craftingStationName.text));
            RectTransform bar = Named<RectTransform>("SortAndSearch_RecipeBar");
            if (bar != null && Shown(bar))
                output.Add("recipe bar: " + string.Join(" ", bar.Children().Where(c => c.gameObject.activeSelf).Select(c =>
                    c.GetComponent<TMP_InputField>() is TMP_InputField f ? $"[{f.text}{(f.isFocused ? "|" : "")}]" : Plain(c.Find("Label").GetComponent<TMP_Text>().text))));
            Image panel = Named<Image>("SortAndSearch_SearchTabPanel");
            if (panel != null && Shown(panel))
            {
                TMP_InputField field = Named<TMP_InputField>("BaseSearchInput");
                output.Add($"search: [{field.text}{(field.isFocused ? "|" : "")}] " + string.Join(" ", new[] { "KeepOneToggle", "ColorToggle" }.Select(n => Label(n + "/Label")))
                    + (Named<RectTransform>("ThemeStudioBody").gameObject.activeSelf ? " | theme studio open" : ""));
            }
            TMP_Text accent = Named<TMP_Text>("SortModeBtn/Label");
            // The accent is read from the sort button's label colour as RGB hex.
            if (accent != null) output.Add("accent: #" + ColorUtility.ToHtmlStringRGB(accent.color));
        }
    }

    internal static class TransformExtensions
    {
        /// <summary>
        /// Yields only RectTransform children, in sibling order; plain Transforms are skipped.
        /// </summary>
        public static IEnumerable<RectTransform> Children(this Transform t) =>
            Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i)).OfType<RectTransform>();
    }
}
