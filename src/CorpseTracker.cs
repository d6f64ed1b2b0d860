/*
 * Tracks corpses in the game world as a Decal plugin: each corpse object that appears is recorded
 * and identified. Once its description arrives and passes the filters, it gets a list row, a 3D
 * arrow and, after login, a radar blip. A row leaves the list when its corpse is opened, released
 * from the world or dismissed from the list, but the record stays in the dictionary so the corpse
 * is not listed again. A one-second timer started at login refreshes each row's distance and
 * countdown and re-sorts the list. Hotkeys use or select the nearest or oldest listed corpse.
 * Arrow, radar, filter, colour, size, height and sort settings are read from the current user's
 * registry at Startup and written back at Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using RadarService;

using Microsoft.Win32;

namespace CorpseTracker {
    [FriendlyName("Corpse Tracker")]
    [View("CorpseTracker.View.xml")]
    public class CorpseTracker : PluginBase {
        #region Controls

        /// <summary>
        /// List columns by the indexes used below: 0 distance or "Far", 1 corpse name with a
        /// leading * when rare, 2 countdown, 3 the column whose click dismisses the row, 4 the
        /// corpse's object id, which ties a row to the corpses dictionary, and 5 the numeric sort
        /// key.
        /// </summary>
        [ControlReference("lstCorpses")]
        private ListWrapper corpseList;

        [ControlReference("chkArrow")]
        private CheckBoxWrapper chkArrow;

        [ControlReference("chkMine")]
        private CheckBoxWrapper chkMine;

        [ControlReference("chkRadar")]
        private CheckBoxWrapper chkRadar;

        [ControlReference("choSort")]
        private ChoiceWrapper choSort;

        [ControlReference("sldArrowAlpha")]
        private SliderWrapper sldArrowAlpha;

        [ControlReference("sldArrowRed")]
        private SliderWrapper sldArrowRed;

        [ControlReference("sldArrowGreen")]
        private SliderWrapper sldArrowGreen;

        [ControlReference("sldArrowBlue")]
        private SliderWrapper sldArrowBlue;

        [ControlReference("sldArrowSize")]
        private SliderWrapper sldArrowSize;

        [ControlReference("sldArrowHeight")]
        private SliderWrapper sldArrowHeight;

        [ControlReference("lblVersion")]
        private StaticWrapper lblVersion;

        #endregion Controls

        /// <summary>
        /// Per-corpse state kept for as long as the plugin runs, keyed by object id in the corpses
        /// dictionary.
        /// </summary>
        private class CorpseInfo {
            public DateTime OpenedDate;
            public bool Opened;
            public DateTime Created;
            /// <summary>
            /// Null while the corpse is not listed; AddToList sets it, and opening or dismissing
            /// the corpse clears it.
            /// </summary>
            public D3DObj Arrow;
            public WorldObject obj;
            public bool Exists;
            public bool Deleted;
            public string Killer;
            public bool Rare;

            /// <summary>
            /// Created is stamped at first sight and drives both the five-minute countdown and the
            /// oldest choice. With ID data present, Killer is the description up to its first
            /// period with the first ten characters dropped, so "Killed by Foo." gives "Foo". A
            /// description with no period, or one shorter than ten characters before it, makes
            /// Remove throw, and OnCreateObject catches that.
            /// </summary>
            public CorpseInfo(WorldObject obj) {
                this.obj = obj;
                Exists = true;
                Deleted = false;
                Opened = false;
                Created = DateTime.Now;
                if (obj.HasIdData) {
                    string title = obj.Values(StringValueKey.FullDescription);
                    Rare = title.Contains("generated");
                    Killer = title.Remove(title.IndexOf(".")).Remove(0, 10);
                }
                else {
                    Killer = "";
                    Rare = false;
                }
            }

            public int ID {
                get { return obj.Id; }
            }

            /// <summary>
            /// Exact, case-sensitive match of the parsed killer against the logged-in character's
            /// name.
            /// </summary>
            public bool MyKill {
                get { return (Killer == CoreManager.Current.CharacterFilter.Name); }
            }
        }

        /// <summary>
        /// Holds every corpse seen, including opened, dismissed and released ones, so their
        /// Created, Opened and Deleted state survives when the object reappears.
        /// </summary>
        Dictionary<int, CorpseInfo> corpses = new Dictionary<int, CorpseInfo>();
        /// <summary>
        /// Windows Forms timer whose interval and Tick handler are set in OnLoginComplete; Shutdown
        /// stops and disposes it.
        /// </summary>
        Timer ticker = new Timer();

        #region Radar

        /// <summary>
        /// Radar, blip and corpseBlips stay null until OnLoginComplete, and AddToList and
        /// RemoveFromList skip radar work while radar is null.
        /// </summary>
        private Radar radar;
        private RadarObjType blip;
        private Dictionary<int, RadarObject> corpseBlips;

        #endregion Radar

        protected override void Startup() {
            base.Core.PluginInitComplete += new EventHandler<EventArgs>(OnPluginInitComplete);
            base.Core.CharacterFilter.LoginComplete += new EventHandler(OnLoginComplete);

            base.Core.ContainerOpened += new EventHandler<ContainerOpenedEventArgs>(OnContainerOpened);

            base.Core.WorldFilter.CreateObject += new EventHandler<CreateObjectEventArgs>(OnCreateObject);
            base.Core.WorldFilter.ChangeObject += new EventHandler<ChangeObjectEventArgs>(OnChangeObject);
            base.Core.WorldFilter.ReleaseObject += new EventHandler<ReleaseObjectEventArgs>(OnReleaseObject);

            // A missing key is created and seeded with defaults so the reads below find values.
            // SetValue stores the bools as their string form, which is why they are read back
            // through bool.Parse.
            RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\Wellalor\CorpseTracker");
            if (settings == null) {
                settings = Registry.CurrentUser.CreateSubKey(@"Software\Wellalor\CorpseTracker");
                settings.SetValue("Arrows", true);
                settings.SetValue("Radar", true);
                settings.SetValue("MineOnly", true);
                settings.SetValue("ArrowAlpha", 255);
                settings.SetValue("ArrowRed", 255);
                settings.SetValue("ArrowGreen", 64);
                settings.SetValue("ArrowBlue", 0);
                settings.SetValue("ArrowSize", 50);
                settings.SetValue("ArrowHeight", 255);
            }

            chkArrow.Checked = bool.Parse((string)settings.GetValue("Arrows", "True"));
            chkRadar.Checked = bool.Parse((string)settings.GetValue("Radar", "True"));
            chkMine.Checked = bool.Parse((string)settings.GetValue("MineOnly", "True"));
            // Integer settings come back as boxed ints; each second argument is used only when
            // that name is missing.
            sldArrowAlpha.SliderPostition = (int)settings.GetValue("ArrowAlpha", 255);
            sldArrowRed.SliderPostition = (int)settings.GetValue("ArrowRed", 255);
            sldArrowGreen.SliderPostition = (int)settings.GetValue("ArrowGreen", 64);
            sldArrowBlue.SliderPostition = (int)settings.GetValue("ArrowBlue", 0);
            sldArrowSize.SliderPostition = (int)settings.GetValue("ArrowSize", 50);
            sldArrowHeight.SliderPostition = (int)settings.GetValue("ArrowHeight", 100);            
            // Selects the choice whose text equals the saved Sort text; with no saved value or no
            // match, entry 0, which RefreshList treats as sort by distance, stays selected.
            choSort.Selected = 0;
            for (int i = 0; i < choSort.Count; i++) {
                if (choSort.Text[i] == (string)settings.GetValue("Sort")) {
                    choSort.Selected = i;
                }
            }

            settings.Close();

            // Shows all four parts of the assembly version.
            lblVersion.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        /// <summary>
        /// Undoes Startup and OnPluginInitComplete. The timer is stopped before disposal, and each
        /// handler is removed with a new delegate to the same method, which matches and detaches
        /// the existing subscription.
        /// </summary>
        protected override void Shutdown() {
            if (ticker != null) {
                ticker.Stop();
                ticker.Tick -= new EventHandler(OnTimer);
                ticker.Dispose();
                ticker = null;
            }
            if (base.Core.HotkeySystem != null) {
                base.Core.HotkeySystem.Hotkey -= new EventHandler<HotkeyEventArgs>(OnHotkey);
            }

            base.Core.WorldFilter.ReleaseObject -= new EventHandler<ReleaseObjectEventArgs>(OnReleaseObject);
            base.Core.WorldFilter.ChangeObject -= new EventHandler<ChangeObjectEventArgs>(OnChangeObject);
            base.Core.WorldFilter.CreateObject -= new EventHandler<CreateObjectEventArgs>(OnCreateObject);
            base.Core.ContainerOpened -= new EventHandler<ContainerOpenedEventArgs>(OnContainerOpened);
            base.Core.PluginInitComplete -= new EventHandler<EventArgs>(OnPluginInitComplete);
            base.Core.CharacterFilter.LoginComplete -= new EventHandler(OnLoginComplete);


            // Settings are saved only when the key already exists. OpenSubKey without a writable
            // flag gives a read-only handle, so that handle is closed and the key reopened through
            // CreateSubKey, which returns a writable one.
            RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\Wellalor\CorpseTracker");
            if (settings != null) {
                settings.Close();
                settings = Registry.CurrentUser.CreateSubKey(@"Software\Wellalor\CorpseTracker");
                settings.SetValue("Arrows", chkArrow.Checked);
                settings.SetValue("Radar", chkRadar.Checked);
                settings.SetValue("MineOnly", chkMine.Checked);
                settings.SetValue("ArrowAlpha", sldArrowAlpha.SliderPostition);
                settings.SetValue("ArrowRed", sldArrowRed.SliderPostition);
                settings.SetValue("ArrowGreen", sldArrowGreen.SliderPostition);
                settings.SetValue("ArrowBlue", sldArrowBlue.SliderPostition);
                settings.SetValue("ArrowSize", sldArrowSize.SliderPostition);
                settings.SetValue("ArrowHeight", sldArrowHeight.SliderPostition);
                // Stores the selected choice's text rather than its index, matching how Startup
                // restores it.
                settings.SetValue("Sort", choSort.Text[choSort.Selected]);
                settings.Close();
            }
        }

        #region Event Handlers

        /// <summary>
        /// Runs once the character is in the world: it starts the one-second refresh and registers
        /// the corpse blip type in the current arrow colour.
        /// </summary>
        private void OnLoginComplete(object sender, EventArgs e) {
            ticker.Interval = 1000;
            ticker.Tick += new EventHandler(OnTimer);
            ticker.Enabled = true;

            radar = Radar.Instance;
            blip = radar.CreateBlip("Corpse", 0x051140, Color.FromArgb(ArrowColour));
            blip.Enabled = chkRadar.Checked;
            corpseBlips = new Dictionary<int, RadarObject>();
            // Rows listed before login got no blip because radar was still null, so each is given
            // one here, keyed by the id in column 4.
            if (corpseList.RowCount > 0) {
                for (int i = 0; i < corpseList.RowCount; i++) {
                    corpseBlips.Add((int)corpseList[i][4][0], radar.AddObject(blip, base.Core.WorldFilter[(int)corpseList[i][4][0]]));
                }
            }
        }

        /// <summary>
        /// Registers the six hotkeys only if they are missing, so a reload does not duplicate them,
        /// then listens for them. Without a hotkey system the plugin runs with no hotkeys.
        /// </summary>
        private void OnPluginInitComplete(object sender, EventArgs e) {
            if (base.Core.HotkeySystem == null)
                return;
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:Loot")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:Loot", "Open nearest corpse, or oldest if > 4 minutes old");
            }
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:LootOldest")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:LootOldest", "Open oldest corpse");
            }
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:LootNearest")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:LootNearest", "Open nearest corpse");
            }
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:Select")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:Select", "Select nearest corpse, or oldest if > 4 minutes old");
            }
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:SelectOldest")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:SelectOldest", "Select oldest corpse");
            }
            if (!base.Core.HotkeySystem.Exists("CorpseTracker:SelectNearest")) {
                base.Core.HotkeySystem.AddHotkey("CorpseTracker", "CorpseTracker:SelectNearest", "Select nearest corpse");
            }

            base.Core.HotkeySystem.Hotkey += new EventHandler<HotkeyEventArgs>(OnHotkey);
        }

        /// <summary>
        /// Marks an opened tracked corpse Opened, which keeps AddToList from listing it again, then
        /// hides and drops its arrow and removes its row and blip.
        /// </summary>
        private void OnContainerOpened(object sender, ContainerOpenedEventArgs e) {
            try {
                if (corpses.ContainsKey(e.ItemGuid)) {
                    corpses[e.ItemGuid].OpenedDate = DateTime.Now;
                    corpses[e.ItemGuid].Opened = true;
                    if (corpses[e.ItemGuid].Arrow != null) {
                        corpses[e.ItemGuid].Arrow.Visible = false;
                        corpses[e.ItemGuid].Arrow = null;
                    }
                    RemoveFromList(e.ItemGuid);
                }
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }
        }

        private void OnCreateObject(object sender, CreateObjectEventArgs e) {
            try {
                if (e.New.ObjectClass != ObjectClass.Corpse)
                    return;

                // A corpse seen again keeps its Created, Opened and Deleted state. Its timer is
                // not reset, and an opened or dismissed corpse does not come back. Any other is
                // identified again to list it again.
                if (corpses.ContainsKey(e.New.Id)) {
                    corpses[e.New.Id].obj = e.New;
                    corpses[e.New.Id].Exists = true;
                    Host.Actions.RequestId(e.New.Id);
                }
                else {
                    // A first sighting creates the record and stamps Created. Listing waits for
                    // the identification result, which OnChangeObject handles.
                    corpses.Add(e.New.Id, new CorpseInfo(e.New));
                    Host.Actions.RequestId(e.New.Id);
                }
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }
        }

        /// <summary>
        /// Only identification results matter, and the change kind is compared by its enum name.
        /// The description is parsed as in the CorpseInfo constructor, then AddToList applies the
        /// opened, dismissed and mine-only filters and ignores a corpse already listed.
        /// </summary>
        private void OnChangeObject(object sender, ChangeObjectEventArgs e) {
            if (!e.Change.ToString().Equals("IdentReceived"))
                return;
            if (corpses.ContainsKey(e.Changed.Id)) {
                string title = e.Changed.Values(StringValueKey.FullDescription);
                corpses[e.Changed.Id].Rare = title.Contains("generated");
                corpses[e.Changed.Id].Killer = title.Remove(title.IndexOf(".")).Remove(0, 10);
                AddToList(e.Changed);
            }
        }

        /// <summary>
        /// Leaving the world removes only the row and blip; the record stays in corpses with Exists
        /// false, so a reappearing corpse keeps its timer.
        /// </summary>
        private void OnReleaseObject(object sender, ReleaseObjectEventArgs e) {
            RemoveFromList(e.Released.Id);
        }

        /// <summary>
        /// Both candidates are computed from the listed rows. With an empty list both are null and
        /// the key is passed on uneaten. Eat is set before the switch so any matched title consumes
        /// the key, and the default case hands unknown titles back.
        /// </summary>
        private void OnHotkey(object sender, HotkeyEventArgs e) {
            try {
                CorpseInfo nearest = Nearest;
                CorpseInfo oldest = Oldest;
                if (oldest == null || nearest == null) {
                    e.Eat = false;
                    return;
                }
                e.Eat = true;
                switch (e.Title) {
                    case "CorpseTracker:Loot":
                        // The combined hotkeys favour the nearest corpse until the oldest listed
                        // one is four minutes old. At 3.5 minutes after the oldest was created,
                        // CompareTo is negative and nearest is used; at 4 minutes or later, oldest
                        // is used.
                        Host.Actions.UseItem((DateTime.Now.CompareTo(oldest.Created.AddMinutes(4.0)) < 0) ? nearest.ID : oldest.ID, 0);
                        break;
                    case "CorpseTracker:LootOldest":
                        Host.Actions.UseItem(oldest.ID, 0);
                        break;
                    case "CorpseTracker:LootNearest":
                        Host.Actions.UseItem(nearest.ID, 0);
                        break;
                    case "CorpseTracker:Select":
                        Host.Actions.SelectItem((DateTime.Now.CompareTo(oldest.Created.AddMinutes(4.0)) < 0) ? nearest.ID : oldest.ID);
                        break;
                    case "CorpseTracker:SelectOldest":
                        Host.Actions.SelectItem(oldest.ID);
                        break;
                    case "CorpseTracker:SelectNearest":
                        Host.Actions.SelectItem(nearest.ID);
                        break;
                    default:
                        e.Eat = false;
                        break;
                }
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }

        }

        private void OnTimer(object sender, EventArgs e) {
            RefreshList();
        }

        #endregion Event Handlers

        #region UI Event Handlers

        /// <summary>
        /// A click on column 3 dismisses the row, and Deleted keeps AddToList from relisting the
        /// corpse. A click on any other column selects the corpse in the game by the id in column
        /// 4.
        /// </summary>
        [ControlEvent("lstCorpses", "Selected")]
        void OnListSelected(object sender, ListSelectEventArgs e) {
            try {
                if (e.Column == 3) {
                    corpses[(int)corpseList[e.Row][4][0]].Deleted = true;
                    corpses[(int)corpseList[e.Row][4][0]].Arrow.Visible = false;
                    corpses[(int)corpseList[e.Row][4][0]].Arrow = null;
                    RemoveFromList((int)corpseList[e.Row][4][0]);
                }
                else {
                    Host.Actions.SelectItem((int)corpseList[e.Row][4][0]);
                }
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }
        }

        /// <summary>
        /// Applies the checkbox to every arrow that still exists; arrows of unlisted corpses are
        /// null and skipped.
        /// </summary>
        [ControlEvent("chkArrow", "Change")]
        private void OnChkArrowSelected(object sender, CheckBoxChangeEventArgs e) {
            foreach (int id in corpses.Keys) {
                if (corpses[id].Arrow != null) {
                    corpses[id].Arrow.Visible = (chkArrow.Checked);
                }
            }
        }

        /// <summary>
        /// Toggles the whole corpse blip type rather than individual blips.
        /// </summary>
        [ControlEvent("chkRadar", "Change")]
        private void OnChkRadarSelected(object sender, CheckBoxChangeEventArgs e) {
            blip.Enabled = (chkRadar.Checked);
        }

        /// <summary>
        /// One handler serves all four colour sliders: it recomputes ArrowColour from the current
        /// positions and pushes it to every live arrow and to the blip type.
        /// </summary>
        [ControlEvent("sldArrowAlpha", "Change")]
        [ControlEvent("sldArrowGreen", "Change")]
        [ControlEvent("sldArrowRed", "Change")]
        [ControlEvent("sldArrowBlue", "Change")]
        private void OnSliderChanged(object sender, IndexChangeEventArgs e) {
            foreach (int id in corpses.Keys) {
                if (corpses[id].Arrow != null)
                    corpses[id].Arrow.Color = ArrowColour;
            }
            blip.BlipColor = Color.FromArgb(ArrowColour);
        }

        /// <summary>
        /// The slider position is a percentage, so 50 scales arrows to 0.5.
        /// </summary>
        [ControlEvent("sldArrowSize", "Change")]
        void OnSizeSliderChanged(object sender, IndexChangeEventArgs e) {
            foreach (int id in corpses.Keys) {
                if (corpses[id].Arrow != null)
                    corpses[id].Arrow.Scale(sldArrowSize.SliderPostition / 100.0f);
            }
        }

        /// <summary>
        /// Re-anchors each arrow to its corpse at a height of position/100, so 255 gives 2.55.
        /// </summary>
        [ControlEvent("sldArrowHeight", "Change")]
        void OnHeightSliderChanged(object sender, IndexChangeEventArgs e) {
            foreach (int id in corpses.Keys) {
                if (corpses[id].Arrow != null)
                    corpses[id].Arrow.Anchor(id, sldArrowHeight.SliderPostition / 100.0f, 0.0f, 0.0f, 0.0f);
            }
        }
        #endregion UI Event Handlers

        #region Private Functions

        /// <summary>
        /// Recomputes each row's display from its record, then bubble-sorts the rows by column 5.
        /// It runs every second from the timer and after each AddToList.
        /// </summary>
        private void RefreshList() {
            try {
                if (corpseList.RowCount == 0)
                    return;
                for (int i = 0; i < corpseList.RowCount; i++) {
                    // The countdown runs five minutes from Created. A negative value or one above
                    // 300 seconds shows "-", and 125 seconds left shows "2:05".
                    TimeSpan timeLeft = corpses[(int)corpseList[i][4][0]].Created.AddMinutes(5.0) - DateTime.Now;
                    // The reported distance is scaled by 120. Above 100 after scaling the row
                    // shows "Far"; otherwise the value is rounded to one decimal.
                    double distance = Core.WorldFilter.Distance(Core.CharacterFilter.Id, (int)corpseList[i][4][0]) * 120.0;
                    if (distance > 100.0) {
                        corpseList[i][0][0] = "Far";
                    }
                    else {
                        corpseList[i][0][0] = System.Math.Round(distance, 1);
                    }
                    if (timeLeft.TotalSeconds > 300.0 || timeLeft.TotalSeconds < 0.0) {
                        corpseList[i][2][0] = "-";
                    }
                    else {
                        corpseList[i][2][0] = timeLeft.Minutes.ToString() + ":" + (timeLeft.Seconds < 10 ? "0" : "") + timeLeft.Seconds.ToString();
                    }
                    // Names of corpses this character did not kill are shown in yellow.
                    if (!corpses[(int)corpseList[i][4][0]].MyKill) {
                        corpseList[i][1].Color = Color.Yellow;
                    }
                    else {
                        corpseList[i][1].Color = Color.White;
                    }
                    // The StartsWith check keeps the * from stacking on each refresh.
                    if (corpses[(int)corpseList[i][4][0]].Rare && !((string)corpseList[i][1][0]).StartsWith("*")) {
                        corpseList[i][1][0] = "*" + corpseList[i][1][0];
                    }
                    // Column 5 holds a double either way, since the sort casts it. Choice 0 stores
                    // the unrounded scaled distance, putting nearest first; any other choice
                    // stores the milliseconds left, putting the soonest to expire first.
                    corpseList[i][5][0] = (choSort.Selected == 0) ? distance : timeLeft.TotalMilliseconds;
                }

                // Sort the list
                object val;
                int sortCount, n;
                // Passes swap adjacent rows until a pass makes no swap, giving ascending order by
                // column 5. Rows are not moved whole, so each varying cell is swapped: columns 0,
                // 1 with its colour, 2, 4 and 5. Column 3 holds the same value in every row and
                // stays in place.
                if (corpseList.RowCount > 1) {
                    do {
                        sortCount = 0;
                        for (n = 0; n < corpseList.RowCount - 1; n++) {
                            if ((double)corpseList[n][5][0] > (double)corpseList[n + 1][5][0]) {
                                val = corpseList[n][0][0];
                                corpseList[n][0][0] = corpseList[n + 1][0][0];
                                corpseList[n + 1][0][0] = val;
                                val = corpseList[n][1][0];
                                corpseList[n][1][0] = corpseList[n + 1][1][0];
                                corpseList[n + 1][1][0] = val;
                                val = corpseList[n][1].Color;
                                corpseList[n][1].Color = corpseList[n + 1][1].Color;
                                corpseList[n + 1][1].Color = (Color)val;
                                val = corpseList[n][2][0];
                                corpseList[n][2][0] = corpseList[n + 1][2][0];
                                corpseList[n + 1][2][0] = val;
                                val = corpseList[n][4][0];
                                corpseList[n][4][0] = corpseList[n + 1][4][0];
                                corpseList[n + 1][4][0] = val;
                                val = corpseList[n][5][0];
                                corpseList[n][5][0] = corpseList[n + 1][5][0];
                                corpseList[n + 1][5][0] = val;

                                sortCount++;
                            }
                        }
                    } while (sortCount > 0);
                }
                
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }

        }

        /// <summary>
        /// Lists a corpse only if it was neither opened nor dismissed, and only if the mine-only
        /// box is clear or this character made the kill. An id already in column 4 is not added
        /// twice.
        /// </summary>
        private void AddToList(WorldObject toAdd) {
            if (!corpses[toAdd.Id].Opened && !corpses[toAdd.Id].Deleted && (!chkMine.Checked || corpses[toAdd.Id].MyKill)) {
                for (int n = 0; n < corpseList.RowCount; n++) {
                    if ((int)corpseList[n][4][0] == toAdd.Id)
                        return;
                }
                ListRow corpse = corpseList.Add();
                corpse[1][0] = toAdd.Name.Remove(0, 10);
                // Every row gets the same fixed value in column 3's second field.
                corpse[3][1] = 0x060011F8;
                corpse[4][0] = toAdd.Id;
                // The arrow takes the current colour, size and height settings, so it matches
                // arrows the sliders adjusted earlier.
                corpses[toAdd.Id].Arrow = Core.D3DService.MarkObjectWithShape(toAdd.Id, D3DShape.VerticalArrow, ArrowColour);
                corpses[toAdd.Id].Arrow.Visible = chkArrow.Checked && (!chkMine.Checked || corpses[toAdd.Id].MyKill);
                corpses[toAdd.Id].Arrow.Scale(sldArrowSize.SliderPostition / 100.0f);
                corpses[toAdd.Id].Arrow.Anchor(toAdd.Id, sldArrowHeight.SliderPostition / 100.0f, 0.0f, 0.0f, 0.0f);
                corpses[toAdd.Id].Arrow.PSpin = 0.75f;

                // Before login radar is null and no blip is added; OnLoginComplete adds one for
                // each row listed by then.
                if (radar != null) {
                    corpseBlips.Add(toAdd.Id, radar.AddObject(blip, toAdd));
                }
                // Fills the new row's distance, countdown and sort key and puts it in order at
                // once instead of waiting for the next tick.
                RefreshList();
            }
        }

        /// <summary>
        /// Marks the record gone, drops its object reference, deletes the matching row, then
        /// removes the blip. If rows exist but none has the id, the method returns before the radar
        /// step. An id missing from corpses still gets its blip removed.
        /// </summary>
        private void RemoveFromList(int id) {
            try {
                if (this.corpses.ContainsKey(id)) {
                    this.corpses[id].Exists = false;
                    this.corpses[id].obj = null;
                    if (corpseList.RowCount > 0) {
                        int n = 0;
                        while ((int)corpseList[n][4][0] != id) {
                            n++;
                            if (n >= corpseList.RowCount) {
                                return;
                            }
                        }
                        corpseList.Delete(n);
                    }
                }
                if (radar != null && corpseBlips.ContainsKey(id)) {
                        radar.RemoveObject(corpseBlips[id]);
                        corpseBlips.Remove(id);
                }
            }
            catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); }

        }

        #endregion Private Functions

        #region Properties

        /// <summary>
        /// Returns the listed corpse with the earliest Created; on a tie the first row wins because
        /// the comparison is strict. It returns null for an empty list or on an error.
        /// </summary>
        private CorpseInfo Oldest {
            get {
                try {
                    if (corpseList.RowCount == 0)
                        return null;
                    DateTime time = DateTime.MaxValue;
                    CorpseInfo returnValue = null;
                    for (int n = 0; n < corpseList.RowCount; n++) {
                        if (corpses[(int)corpseList[n][4][0]].Created < time) {
                            returnValue = corpses[(int)corpseList[n][4][0]];
                            time = returnValue.Created;
                        }
                    }
                    return returnValue;
                }
                catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); return null; }
            }
        }

        /// <summary>
        /// Returns the listed corpse with the lowest score. The score is the distance reported by
        /// WorldFilter, floored at 0, plus a penalty for how far the corpse's bearing lies from the
        /// character's heading.
        /// </summary>
        private CorpseInfo Nearest {
            get {
                try {
                    if (corpseList.RowCount == 0)
                        return null;
                    double distance = double.MaxValue;
                    double newD, dx, dy, arc;
                    CorpseInfo returnValue = null;
                    for (int n = 0; n < corpseList.RowCount; n++) {
                        newD = Core.WorldFilter.Distance(Core.CharacterFilter.Id, (int)corpseList[n][4][0]);
                        newD = (newD < 0) ? 0 : newD;
                        // dx and dy are the corpse's east and north offsets from the character.
                        dx = Core.WorldFilter[(int)corpseList[n][4][0]].Coordinates().EastWest - Core.WorldFilter[Core.CharacterFilter.Id].Coordinates().EastWest;
                        dy = Core.WorldFilter[(int)corpseList[n][4][0]].Coordinates().NorthSouth - Core.WorldFilter[Core.CharacterFilter.Id].Coordinates().NorthSouth;
                        // The bearing is measured clockwise from north: due east or west gives
                        // ±π/2, and the two corrections move atan's result into the right
                        // quadrant. For dx = -1 and dy = 1, atan gives -π/4, adding π for the
                        // negative result and π for dx < 0 gives 7π/4, which is north-west.
                        if (dy == 0) {
                            arc = (Math.PI / 2) * ((dx < 0) ? -1 : 1);
                        }
                        else {
                            arc = Math.Atan(dx / dy);
                            arc += ((arc < 0) ? Math.PI : 0);
                            arc += ((dx < 0) ? Math.PI : 0);
                        }
                        // Subtracting the heading and wrapping once into -π..π gives how far off
                        // the heading the corpse lies, in either direction.
                        arc -= Host.Actions.HeadingRadians;
                        arc += (arc < -Math.PI) ? 2 * Math.PI : 0;
                        arc -= (arc > Math.PI) ? 2 * Math.PI : 0;
                        // The penalty grows linearly to 1/60 for a corpse directly behind, so it
                        // only decides between corpses whose distances differ by less than that.
                        newD += (Math.Abs(arc) / Math.PI) / 60.0; // small penalty for corpses away from the current heading
                        if (newD < distance) {
                            returnValue = corpses[(int)corpseList[n][4][0]];
                            distance = newD;
                        }
                    }
                    return returnValue;
                }
                catch (Exception ex) { Host.Actions.AddChatText("<CorpseTracker> Error: " + ex.Message + "(" + ex.StackTrace + ")", 0); return null; }
            }
        }

        /// <summary>
        /// Packs the four sliders into ARGB, so 255, 255, 64, 0 gives 0xFFFF4000. Each channel must
        /// stay within 0–255 or its bits spill into the next. With alpha above 127 the sum passes
        /// int.MaxValue and, in the default unchecked context, wraps to a negative int whose bits
        /// are still that ARGB value.
        /// </summary>
        private int ArrowColour { get { return sldArrowAlpha.SliderPostition * 0x1000000 + sldArrowRed.SliderPostition * 0x10000 + sldArrowGreen.SliderPostition * 0x100 + sldArrowBlue.SliderPostition; } }

        #endregion Properties

    }
}
