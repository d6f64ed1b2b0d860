// One test a job of ../shared/jobs.md, then the rules those jobs rest on, each driving the
// plug-in as the Decal stand-in loads it.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using Microsoft.Win32;

using RadarService;

using Xunit;

namespace Tests {
    public class JobTests : IDisposable {
        /// <summary>
        /// The plug-in's settings are kept under this key in HKEY_CURRENT_USER; the first test
        /// reads MineOnly back as the string "True" and ArrowGreen as the number 64.
        /// </summary>
        private const string SettingsKey = @"Software\Wellalor\CorpseTracker";
        /// <summary>
        /// The default arrow and blip colour as ARGB: alpha 0xFF, red 0xFF, green 0x40 (64, the
        /// ArrowGreen default) and blue 0x00.
        /// </summary>
        private const int DefaultColour = unchecked((int)0xFFFF4000);

        private PluginHost host;
        private CoreManager core;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with no saved settings
        /// and a freshly loaded plug-in.
        /// </summary>
        public JobTests() {
            // A setting left by an earlier run must not change a result.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            Load();
        }

        /// <summary>
        /// xUnit calls this after every test. Unload lets the plug-in save to the key, and deleting
        /// the key afterwards keeps that save out of the next test.
        /// </summary>
        public void Dispose() {
            host.Unload();
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        }

        /// <summary>
        /// Load replaces CoreManager.Current, so core is read again after every load. The player is
        /// object 1 at 0,0 and is named "Me", which is the killer that Corpse writes by default;
        /// WorldFilter.Distance needs the player to be in WorldFilter.
        /// </summary>
        private void Load() {
            host = PluginHost.Load(typeof(CorpseTracker.CorpseTracker));
            core = CoreManager.Current;
            core.CharacterFilter.Name = "Me";
            core.CharacterFilter.Id = 1;
            core.WorldFilter.Add(new WorldObject(1, "Me", ObjectClass.Player, 0.0, 0.0, ""));
        }

        private T Control<T>(string name) {
            return (T)host.Controls[name];
        }

        private ListWrapper List {
            get { return Control<ListWrapper>("lstCorpses"); }
        }

        /// <summary>
        /// Reads sub 0 of one column for every row, in the list's current order; an empty list
        /// gives an empty array.
        /// </summary>
        private object[] Column(int column) {
            return Enumerable.Range(0, List.RowCount).Select(row => List[row][column][0]).ToArray();
        }

        /// <summary>
        /// Id 101 becomes "Corpse of Mob101", which is listed as "Mob101". The description is
        /// "Killed by Me." followed by rest, so a corpse counts as the player's own kill unless
        /// another killer is given.
        /// </summary>
        private void Corpse(int id, double northSouth, double eastWest, string killer = "Me", string rest = "") {
            core.WorldFilter.Add(new WorldObject(id, "Corpse of Mob" + id, ObjectClass.Corpse, northSouth, eastWest, "Killed by " + killer + "." + rest));
        }

        /// <summary>
        /// Radar.Instance is static and lasts the whole test process, so blip types from earlier
        /// tests remain; the newest type is taken to be the one this test's Login made.
        /// </summary>
        private RadarObjType Blip {
            get { return Radar.Instance.Types.Last(); }
        }

        /// <summary>
        /// Lists only the ids under that newest type, in the order they were added, which leaves
        /// out blips left by earlier tests.
        /// </summary>
        private int[] BlipIds {
            get { return Radar.Instance.Objects.Where(o => o.Type == Blip).Select(o => o.Object.Id).ToArray(); }
        }

        /// <summary>
        /// Reaches the plug-in's private corpses dictionary, keyed by object id, and moves that
        /// entry's Created field the given number of minutes into the past.
        /// </summary>
        private void Age(int id, double minutes) {
            IDictionary corpses = (IDictionary)typeof(CorpseTracker.CorpseTracker).GetField("corpses", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Plugin);
            corpses[id].GetType().GetField("Created").SetValue(corpses[id], DateTime.Now.AddMinutes(-minutes));
        }

        /// <summary>
        /// Time advances only while this loop runs; DoEvents lets Windows Forms timers on this
        /// thread fire.
        /// </summary>
        private static void Pump(int milliseconds) {
            Stopwatch pumped = Stopwatch.StartNew();
            while (pumped.ElapsedMilliseconds < milliseconds) {
                Application.DoEvents();
            }
        }

        [Fact]
        public void Load_writes_the_defaults_and_shows_them() {
            // Load alone writes the defaults to the registry, before any Unload has run.
            RegistryKey settings = Registry.CurrentUser.OpenSubKey(SettingsKey);
            Assert.Equal("True", settings.GetValue("MineOnly"));
            Assert.Equal(64, settings.GetValue("ArrowGreen"));
            Assert.True(Control<CheckBoxWrapper>("chkArrow").Checked);
            Assert.True(Control<CheckBoxWrapper>("chkMine").Checked);
            Assert.Equal(64, Control<SliderWrapper>("sldArrowGreen").SliderPostition);
            // The default height of 255 shows up as an arrow anchor height of 2.55 in the ident
            // test.
            Assert.Equal(255, Control<SliderWrapper>("sldArrowHeight").SliderPostition);
            Assert.Equal(0, Control<ChoiceWrapper>("choSort").Selected);
            Assert.Equal("Version " + typeof(CorpseTracker.CorpseTracker).Assembly.GetName().Version, Control<StaticWrapper>("lblVersion").Text);
        }

        [Fact]
        public void Unload_unhooks_and_saves_what_the_next_Load_shows() {
            core.CharacterFilter.Login();
            Control<CheckBoxWrapper>("chkMine").Click();
            Control<SliderWrapper>("sldArrowRed").Slide(10);
            // Setting Selected raises no event, so the 1 seen after the reload must be read off
            // the control when the plug-in unloads.
            Control<ChoiceWrapper>("choSort").Selected = 1;
            host.Unload();
            // After Unload a new corpse must add no row, which shows that the plug-in's handlers
            // were removed.
            Corpse(101, 0.1, 0.1);
            Assert.Equal(0, List.RowCount);

            // Loading a second time gives a new CoreManager and new controls, which show the saved
            // settings.
            Load();
            Assert.False(Control<CheckBoxWrapper>("chkMine").Checked);
            Assert.Equal(10, Control<SliderWrapper>("sldArrowRed").SliderPostition);
            Assert.Equal(1, Control<ChoiceWrapper>("choSort").Selected);
        }

        [Fact]
        public void PluginInitComplete_adds_each_hotkey_once() {
            // A title that exists before InitComplete must still appear only once, and the other
            // titles must follow in this order.
            core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:Loot", "");
            core.InitComplete();
            Assert.Equal(new[] { "CorpseTracker:Loot", "CorpseTracker:LootOldest", "CorpseTracker:LootNearest", "CorpseTracker:Select", "CorpseTracker:SelectOldest", "CorpseTracker:SelectNearest" }, core.HotkeySystem.Titles);
        }

        [Fact]
        public void Login_makes_the_blip_type_blips_earlier_rows_and_starts_the_ticker() {
            int types = Radar.Instance.Types.Count;
            // A corpse that arrives before Login gets its blip when Login runs.
            Corpse(101, 0.1, 0.1);
            core.CharacterFilter.Login();
            Assert.Equal(types + 1, Radar.Instance.Types.Count);
            Assert.Equal("Corpse", Blip.Name);
            Assert.Equal(DefaultColour, Blip.BlipColor.ToArgb());
            Assert.True(Blip.Enabled);
            Assert.Equal(new[] { 101 }, BlipIds);

            // Only a refresh writes the new sort key, time left in milliseconds.
            Control<ChoiceWrapper>("choSort").Selected = 1;
            Pump(1500);
            // Five minutes is 300000 ms; the range leaves up to ten seconds for the test itself to
            // run.
            Assert.InRange((double)List[0][5][0], 290000.0, 300000.0);
        }

        [Fact]
        public void Identified_corpse_is_listed_marked_and_blipped() {
            core.CharacterFilter.Login();
            Corpse(101, 0.1, 0.1);
            Assert.Equal("Mob101", List[0][1][0]);
            // Sub 1 of column 3 holds the cell's icon; column 4 holds the object id, which
            // Column(4) reads in other tests.
            Assert.Equal(0x060011F8, List[0][3][1]);
            Assert.Equal(101, List[0][4][0]);
            D3DObj arrow = core.D3DService.Marks[101];
            Assert.True(arrow.Visible);
            Assert.Equal(DefaultColour, arrow.Color);
            Assert.Equal(0.5f, arrow.ScaleFactor);
            // The default size gives a scale of 0.5, and a height of 255 gives 2.55, just as a
            // height of 50 gives 0.5 later.
            Assert.Equal(2.55f, arrow.AnchorHeight);
            Assert.Equal(new[] { 101 }, BlipIds);
        }

        [Fact]
        public void Another_kill_waits_for_mine_only_off_and_a_repeated_ident_adds_no_row() {
            // With mine-only on by default, a corpse killed by someone else gets no row, while a
            // corpse killed by Me does.
            Corpse(101, 0.1, 0.1, "Other");
            Corpse(102, 0.2, 0.2);
            // 102 was already identified when it was added, so this second ident must not add a
            // second row.
            host.Actions.RequestId(102);
            Assert.Equal(new object[] { 102 }, Column(4));

            // Once mine-only is off, identifying 101 lists it; the default sort puts 101 (0.141
            // away) ahead of 102 (0.283 away).
            Control<CheckBoxWrapper>("chkMine").Click();
            host.Actions.RequestId(101);
            Assert.Equal(new object[] { 101, 102 }, Column(4));
            Assert.True(core.D3DService.Marks[101].Visible);
        }

        [Fact]
        public void Refresh_shows_distance_time_left_colour_and_rare_mark_in_sort_order() {
            Control<CheckBoxWrapper>("chkMine").Click();
            core.CharacterFilter.Login();
            Corpse(101, 1.0, 0.1);
            Corpse(102, 0.3, 0.4, "Other", " A rare item was generated.");
            // 102 at 0.3,0.4 is 0.5 from the player and shows 60.0; 101 at 1.0,0.1 is about 1.005
            // away and shows "Far". The nearer row comes first.
            Assert.Equal(new object[] { 60.0, "Far" }, Column(0));
            // The rare-item line puts * in front of the name and colours the name yellow.
            Assert.Equal(new object[] { "*Mob102", "Mob101" }, Column(1));
            Assert.Equal(new[] { "Yellow", "White" }, Enumerable.Range(0, 2).Select(row => List[row][1].Color.Name));
            // Time left reads minutes:seconds and is just under five minutes for a fresh corpse.
            Assert.All(Column(2), left => Assert.Matches(@"^4:5\d$", (string)left));

            // Aged six minutes, 101 has no time left and shows "-". After the ticker's refresh,
            // sort choice 1 puts it first.
            Age(101, 6.0);
            Control<ChoiceWrapper>("choSort").Selected = 1;
            Pump(1500);
            Assert.Equal(new object[] { 101, 102 }, Column(4));
            Assert.Equal("-", List[0][2][0]);
            Assert.Equal(new[] { "White", "Yellow" }, Enumerable.Range(0, 2).Select(row => List[row][1].Color.Name));
        }

        [Fact]
        public void Opened_corpse_leaves_the_list_for_good() {
            Corpse(101, 0.1, 0.1);
            // UseItem raises ContainerOpened at once. The opened corpse loses its row, its arrow
            // is hidden, and a later ident does not bring it back.
            host.Actions.UseItem(101, 0);
            Assert.Equal(0, List.RowCount);
            Assert.False(core.D3DService.Marks[101].Visible);
            host.Actions.RequestId(101);
            Assert.Equal(0, List.RowCount);
        }

        [Fact]
        public void Released_corpse_loses_its_row_and_blip_until_it_comes_back() {
            core.CharacterFilter.Login();
            Corpse(101, 0.1, 0.1);
            Corpse(102, 0.2, 0.2);
            // Remove raises ReleaseObject. When 101 is added again, its row returns first because
            // it is nearer, but its blip joins the radar list after 102's.
            core.WorldFilter.Remove(101);
            Assert.Equal(new object[] { 102 }, Column(4));
            Assert.Equal(new[] { 102 }, BlipIds);
            Corpse(101, 0.1, 0.1);
            Assert.Equal(new object[] { 101, 102 }, Column(4));
            Assert.Equal(new[] { 102, 101 }, BlipIds);
        }

        [Fact]
        public void Hotkeys_select_or_use_the_nearest_by_heading_or_the_oldest() {
            // The player is at 0,0 with HeadingRadians 0. 101 is about 0.5001 away, 102 about
            // 0.100005 and 103 about 0.100105. 101 is the oldest because it is added first.
            int opened = 0;
            core.ContainerOpened += (sender, e) => opened = e.ItemGuid;
            core.InitComplete();
            Corpse(101, 0.5, 0.01);
            Corpse(102, -0.1, 0.001);
            Corpse(103, 0.1001, 0.001);

            // At heading 0, SelectNearest picks 103 even though 102 is nearer by about 0.0001.
            // After turning to pi, Select picks 102. Press returns true because the handler eats
            // the key.
            Assert.True(core.HotkeySystem.Press("CorpseTracker:SelectNearest"));
            Assert.Equal(103, host.Actions.CurrentSelection);
            host.Actions.HeadingRadians = Math.PI;
            core.HotkeySystem.Press("CorpseTracker:Select");
            Assert.Equal(102, host.Actions.CurrentSelection);
            core.HotkeySystem.Press("CorpseTracker:SelectOldest");
            Assert.Equal(101, host.Actions.CurrentSelection);

            // Still at pi, Loot opens 102, LootNearest opens 103 and LootOldest opens 101.
            core.HotkeySystem.Press("CorpseTracker:Loot");
            Assert.Equal(102, opened);
            core.HotkeySystem.Press("CorpseTracker:LootNearest");
            Assert.Equal(103, opened);
            Assert.True(core.HotkeySystem.Press("CorpseTracker:LootOldest"));
            Assert.Equal(101, opened);
        }

        [Fact]
        public void Loot_and_Select_take_the_oldest_once_it_is_over_four_minutes_old() {
            core.InitComplete();
            // 101 is about 0.51 away and 102 about 0.141. Once 101 is 4.5 minutes old, Select and
            // Loot both take it over the nearer 102.
            Corpse(101, 0.5, 0.1);
            Corpse(102, 0.1, 0.1);
            Age(101, 4.5);
            core.HotkeySystem.Press("CorpseTracker:Select");
            Assert.Equal(101, host.Actions.CurrentSelection);
            int opened = 0;
            core.ContainerOpened += (sender, e) => opened = e.ItemGuid;
            core.HotkeySystem.Press("CorpseTracker:Loot");
            Assert.Equal(101, opened);
        }

        [Fact]
        public void Hotkey_passes_on_with_an_empty_list_or_another_title() {
            core.InitComplete();
            // With no corpse listed the key is passed on, and a title that is not the plug-in's is
            // passed on even when a corpse is listed.
            Assert.False(core.HotkeySystem.Press("CorpseTracker:Loot"));
            Corpse(101, 0.1, 0.1);
            Assert.False(core.HotkeySystem.Press("Other:Loot"));
        }

        [Fact]
        public void Click_on_column_3_dismisses_for_good_and_elsewhere_selects() {
            Corpse(101, 0.1, 0.1);
            Corpse(102, 0.2, 0.2);
            // Rows are sorted by distance, 101 at 0.141 and then 102 at 0.283, so row 1 is 102; a
            // click on column 1 selects it.
            List.Click(1, 1);
            Assert.Equal(102, host.Actions.CurrentSelection);

            // Column 3 dismisses 101: its row goes, its arrow is hidden, and a later ident leaves
            // it out.
            List.Click(0, 3);
            Assert.Equal(new object[] { 102 }, Column(4));
            Assert.False(core.D3DService.Marks[101].Visible);
            host.Actions.RequestId(101);
            Assert.Equal(new object[] { 102 }, Column(4));
        }

        [Fact]
        public void Checkboxes_show_or_hide_the_arrows_and_the_blips() {
            core.CharacterFilter.Login();
            Corpse(101, 0.1, 0.1);
            Corpse(102, 0.2, 0.2);
            // chkArrow starts checked, so the first click hides every arrow and the second shows
            // them again; a click on chkRadar disables the blip type.
            Control<CheckBoxWrapper>("chkArrow").Click();
            Assert.All(core.D3DService.Marks.Values, arrow => Assert.False(arrow.Visible));
            Control<CheckBoxWrapper>("chkArrow").Click();
            Assert.All(core.D3DService.Marks.Values, arrow => Assert.True(arrow.Visible));
            Control<CheckBoxWrapper>("chkRadar").Click();
            Assert.False(Blip.Enabled);
        }

        [Fact]
        public void Sliders_recolour_rescale_and_reanchor_the_arrows() {
            core.CharacterFilter.Login();
            Corpse(101, 0.1, 0.1);
            D3DObj arrow = core.D3DService.Marks[101];
            string[] sliders = { "sldArrowAlpha", "sldArrowRed", "sldArrowGreen", "sldArrowBlue" };
            // Each slide to 0x80 changes one channel of the current colour, starting from
            // 0xFFFF4000, in the order alpha, red, green, blue; the arrow and the blip must match
            // after every step.
            int[] colours = { unchecked((int)0x80FF4000), unchecked((int)0x80804000), unchecked((int)0x80808000), unchecked((int)0x80808080) };
            for (int i = 0; i < sliders.Length; i++) {
                Control<SliderWrapper>(sliders[i]).Slide(0x80);
                Assert.Equal(colours[i], arrow.Color);
                Assert.Equal(colours[i], Blip.BlipColor.ToArgb());
            }
            // A size of 100 gives scale 1.0 and a height of 50 gives 0.5, the same hundredth as
            // the default height of 255 giving 2.55.
            Control<SliderWrapper>("sldArrowSize").Slide(100);
            Control<SliderWrapper>("sldArrowHeight").Slide(50);
            Assert.Equal(1.0f, arrow.ScaleFactor);
            Assert.Equal(0.5f, arrow.AnchorHeight);
        }

        [Fact]
        public void Handler_error_is_reported_in_chat() {
            // AddChatText writes to the console, so swapping Console.Out captures the chat line;
            // the finally block restores it even if Add throws.
            TextWriter console = Console.Out;
            StringWriter chat = new StringWriter();
            Console.SetOut(chat);
            try {
                // This description lacks the "Killed by" sentence, so the plug-in's handler fails.
                // The test expects the error in chat rather than an exception from Add.
                core.WorldFilter.Add(new WorldObject(101, "Corpse of Mob101", ObjectClass.Corpse, 0.1, 0.1, "No full stop"));
            }
            finally {
                Console.SetOut(console);
            }
            Assert.StartsWith("<CorpseTracker> Error: ", chat.ToString());
        }
    }
}
