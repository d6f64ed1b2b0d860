// The start: plays the host's part (Decal and the game, through the stand-ins in stubs/)
// for one short session of the plug-in, and prints what the plug-in did.
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using RadarService;

namespace Example {
    static class Program {
        static void Main() {
            PluginHost host = PluginHost.Load(typeof(CorpseTracker.CorpseTracker));
            // PluginHost.Load puts a new CoreManager into CoreManager.Current, so the game is read
            // only after the plug-in is loaded.
            CoreManager core = CoreManager.Current;
            ListWrapper list = (ListWrapper)host.Controls["lstCorpses"];
            Console.WriteLine("Loaded " + host.Name + ", " + ((StaticWrapper)host.Controls["lblVersion"]).Text);
            // WorldFilter's indexer reads a dictionary and throws for an id never added, so this
            // line can only name objects that are still in the world.
            core.ContainerOpened += (sender, e) => Console.WriteLine("Opened " + core.WorldFilter[e.ItemGuid].Name);

            // The character's name and id are set, and the player added as object 1, before Login:
            // WorldFilter.Distance looks up both ids, and the corpses' "Killed by" text is matched
            // against this name.
            core.InitComplete();
            core.CharacterFilter.Name = "Wellalor";
            core.CharacterFilter.Id = 1;
            core.WorldFilter.Add(new WorldObject(1, "Wellalor", ObjectClass.Player, 10.0, 20.0, ""));
            core.CharacterFilter.Login();
            Console.WriteLine("Hotkeys: " + string.Join(", ", core.HotkeySystem.Titles));

            // Distances from the player at 10,20 are about 0.316 for 101, 0.112 for 102 and 0.071
            // for 103; 102 was killed by someone else, and 103 carries the rare-item line.
            core.WorldFilter.Add(new WorldObject(101, "Corpse of Drudge Skulker", ObjectClass.Corpse, 10.3, 20.1, "Killed by Wellalor."));
            core.WorldFilter.Add(new WorldObject(102, "Corpse of Mosswart", ObjectClass.Corpse, 10.1, 19.95, "Killed by Someone Else."));
            core.WorldFilter.Add(new WorldObject(103, "Corpse of Olthoi", ObjectClass.Corpse, 10.05, 20.05, "Killed by Wellalor. A rare item was generated."));

            // Application.DoEvents is run for 1.5 seconds so that a Windows Forms timer on this
            // thread can fire; the tests pump this long before they expect a refresh.
            Stopwatch pumped = Stopwatch.StartNew();
            while (pumped.ElapsedMilliseconds < 1500) {
                Application.DoEvents();
            }
            PrintRows(list);

            // Press returns true only when a handler set Eat on the event.
            Console.WriteLine("Press CorpseTracker:LootNearest: " + (core.HotkeySystem.Press("CorpseTracker:LootNearest") ? "eaten" : "passed on"));
            PrintRows(list);
            Console.WriteLine("Click row 0, column 3");
            // In the tests, a click on column 3 dismisses that corpse for good and hides its
            // arrow.
            list.Click(0, 3);
            PrintRows(list);
            core.WorldFilter.Add(new WorldObject(104, "Corpse of Banderling", ObjectClass.Corpse, 10.2, 20.2, "Killed by Wellalor."));
            Console.WriteLine("Click row 0, column 1");
            // A click on any other column selects the corpse. CurrentSelection starts at 0, so the
            // lookup below depends on this click having selected something.
            list.Click(0, 1);
            Console.WriteLine("Selected " + core.WorldFilter[host.Actions.CurrentSelection].Name);
            foreach (RadarObject blip in Radar.Instance.Objects) {
                Console.WriteLine("Blip on " + blip.Object.Name + ", " + blip.Type.Name + (blip.Type.Enabled ? " enabled" : " disabled") + ", colour " + blip.Type.BlipColor.ToArgb().ToString("X8"));
            }

            // Unload only calls Shutdown; the tests expect the settings to be written to the
            // registry there.
            host.Unload();
            Console.WriteLine("Unloaded; settings saved");
        }

        static void PrintRows(ListWrapper list) {
            Console.WriteLine(list.RowCount + " rows:");
            for (int i = 0; i < list.RowCount; i++) {
                // For each row, sub 0 of all six columns is printed, then the colour of the name
                // cell.
                Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, 6).Select(c => list[i][c][0])) + " (" + list[i][1].Color.Name + ")");
            }
        }
    }
}
