// Stand-in for the game client as Decal shows it to a plug-in: the character, the objects
// around it, the player's actions, hotkeys and 3D markers. The caller plays the game's part
// (Login, Add, Remove, Press); the actions answer as the game would.
using System;
using System.Collections.Generic;

using Decal.Adapter.Wrappers;

namespace Decal.Adapter {
    public class CoreManager {
        public static CoreManager Current { get; internal set; }

        public event EventHandler<EventArgs> PluginInitComplete;
        public event EventHandler<ContainerOpenedEventArgs> ContainerOpened;

        public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
        public WorldFilter WorldFilter { get; } = new WorldFilter();
        public HotkeySystem HotkeySystem { get; } = new HotkeySystem();
        public D3DService D3DService { get; } = new D3DService();

        public void InitComplete() { PluginInitComplete?.Invoke(this, EventArgs.Empty); }

        internal void OpenContainer(int id) { ContainerOpened?.Invoke(this, new ContainerOpenedEventArgs(id)); }
    }
}

namespace Decal.Adapter.Wrappers {
    public enum ObjectClass { Player, Corpse }

    public enum StringValueKey { FullDescription }

    public enum WorldChangeType { IdentReceived }

    public enum D3DShape { VerticalArrow }

    public class CharacterFilter {
        public event EventHandler LoginComplete;

        public string Name { get; set; }
        public int Id { get; set; }

        public void Login() { LoginComplete?.Invoke(this, EventArgs.Empty); }
    }

    public class WorldObject {
        private readonly string description;
        private readonly CoordsObject coordinates;

        public WorldObject(int id, string name, ObjectClass objectClass, double northSouth, double eastWest, string description) {
            Id = id;
            Name = name;
            ObjectClass = objectClass;
            coordinates = new CoordsObject(northSouth, eastWest);
            this.description = description;
        }

        public int Id { get; }
        public string Name { get; }
        public ObjectClass ObjectClass { get; }
        public bool HasIdData { get; internal set; }

        /// <summary>
        /// The description is known only once the ident has arrived.
        /// </summary>
        public string Values(StringValueKey key) { return HasIdData ? description : ""; }

        public CoordsObject Coordinates() { return coordinates; }
    }

    public class CoordsObject {
        public CoordsObject(double northSouth, double eastWest) { NorthSouth = northSouth; EastWest = eastWest; }
        public double NorthSouth { get; }
        public double EastWest { get; }
    }

    public class CreateObjectEventArgs : EventArgs {
        public CreateObjectEventArgs(WorldObject created) { New = created; }
        public WorldObject New { get; }
    }

    public class ChangeObjectEventArgs : EventArgs {
        public ChangeObjectEventArgs(WorldObject changed, WorldChangeType change) { Changed = changed; Change = change; }
        public WorldObject Changed { get; }
        public WorldChangeType Change { get; }
    }

    public class ReleaseObjectEventArgs : EventArgs {
        public ReleaseObjectEventArgs(WorldObject released) { Released = released; }
        public WorldObject Released { get; }
    }

    public class WorldFilter {
        private readonly Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();

        public event EventHandler<CreateObjectEventArgs> CreateObject;
        public event EventHandler<ChangeObjectEventArgs> ChangeObject;
        public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;

        public WorldObject this[int id] { get { return objects[id]; } }

        public double Distance(int a, int b) {
            CoordsObject from = objects[a].Coordinates(), to = objects[b].Coordinates();
            return Math.Sqrt(Math.Pow(to.NorthSouth - from.NorthSouth, 2) + Math.Pow(to.EastWest - from.EastWest, 2));
        }

        public void Add(WorldObject obj) {
            objects[obj.Id] = obj;
            CreateObject?.Invoke(this, new CreateObjectEventArgs(obj));
        }

        public void Remove(int id) {
            WorldObject obj = objects[id];
            objects.Remove(id);
            ReleaseObject?.Invoke(this, new ReleaseObjectEventArgs(obj));
        }

        internal void Identify(int id) {
            objects[id].HasIdData = true;
            ChangeObject?.Invoke(this, new ChangeObjectEventArgs(objects[id], WorldChangeType.IdentReceived));
        }
    }

    /// <summary>
    /// What the player's character does in the game.
    /// </summary>
    public class HostActions {
        public double HeadingRadians { get; set; }

        public int CurrentSelection { get; private set; }

        /// <summary>
        /// Writes the text to the console and ignores the colour; in Decal the text goes to the
        /// game's chat window in that colour.
        /// </summary>
        public void AddChatText(string text, int color) { Console.WriteLine(text); }

        /// <summary>
        /// Identifies the object at once and raises ChangeObject inside this call; in the game the
        /// ident arrives later from the server.
        /// </summary>
        public void RequestId(int id) { CoreManager.Current.WorldFilter.Identify(id); }

        /// <summary>
        /// Opens any id as a container at once and ignores useState; in the game the server answers
        /// a use later, and only for something that can be opened.
        /// </summary>
        public void UseItem(int id, int useState) { CoreManager.Current.OpenContainer(id); }

        public void SelectItem(int id) { CurrentSelection = id; }
    }

    public class HotkeySystem {
        public event EventHandler<HotkeyEventArgs> Hotkey;

        public List<string> Titles { get; } = new List<string>();

        public bool Exists(string title) { return Titles.Contains(title); }

        public void AddHotkey(string plugin, string title, string description) { Titles.Add(title); }

        /// <summary>
        /// The user presses a hotkey; true when a handler ate it.
        /// </summary>
        public bool Press(string title) {
            HotkeyEventArgs e = new HotkeyEventArgs(title);
            Hotkey?.Invoke(this, e);
            return e.Eat;
        }
    }

    public class D3DService {
        /// <summary>
        /// The newest marker on each object id.
        /// </summary>
        public Dictionary<int, D3DObj> Marks { get; } = new Dictionary<int, D3DObj>();

        public D3DObj MarkObjectWithShape(int id, D3DShape shape, int color) {
            D3DObj mark = new D3DObj { Color = color };
            Marks[id] = mark;
            return mark;
        }
    }

    public class D3DObj {
        public bool Visible { get; set; } = true;
        public int Color { get; set; }
        public float PSpin { get; set; }
        public float ScaleFactor { get; private set; }
        public float AnchorHeight { get; private set; }

        public void Scale(float factor) { ScaleFactor = factor; }

        /// <summary>
        /// Keeps only the height and ignores the object id and the offsets, unlike Decal, where
        /// they place the marker over that object.
        /// </summary>
        public void Anchor(int id, float height, float dx, float dy, float dz) { AnchorHeight = height; }
    }
}
