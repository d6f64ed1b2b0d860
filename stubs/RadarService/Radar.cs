// Stand-in for the Radar plug-in's service, which draws blips on the game's radar. It keeps
// the blip types and the objects on the radar with their type. Nothing is drawn.
using System.Collections.Generic;
using System.Drawing;

using Decal.Adapter.Wrappers;

namespace RadarService {
    public class Radar {
        public static Radar Instance { get; } = new Radar();

        public List<RadarObjType> Types { get; } = new List<RadarObjType>();
        public List<RadarObject> Objects { get; } = new List<RadarObject>();

        public RadarObjType CreateBlip(string name, int icon, Color color) {
            RadarObjType type = new RadarObjType(name, icon) { BlipColor = color };
            Types.Add(type);
            return type;
        }

        public RadarObject AddObject(RadarObjType type, WorldObject obj) {
            RadarObject blip = new RadarObject(type, obj);
            Objects.Add(blip);
            return blip;
        }

        public void RemoveObject(RadarObject blip) { Objects.Remove(blip); }
    }

    public class RadarObjType {
        public RadarObjType(string name, int icon) { Name = name; Icon = icon; }
        public string Name { get; }
        public int Icon { get; }
        public bool Enabled { get; set; }
        public Color BlipColor { get; set; }
    }

    public class RadarObject {
        public RadarObject(RadarObjType type, WorldObject obj) { Type = type; Object = obj; }
        public RadarObjType Type { get; }
        public WorldObject Object { get; }
    }
}
