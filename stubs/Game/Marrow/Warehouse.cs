// Stand-in for the game's asset warehouse: crates with barcodes and titles whose assets load on a
// later frame. The installed avatars come from the host's avatars data file.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
        public override string ToString() => ID;
    }

    public class BoneTagReference
    {
        public BoneTagReference(string id) { Barcode = new Barcode(id); }
        public Barcode Barcode { get; }
    }

    public class Crate : Il2CppSystem.Object
    {
        public Barcode Barcode { get; internal set; }
        public string Title { get; internal set; }
        public bool Redacted { get; internal set; }
        internal Func<GameObject> Asset;

        /// <summary>The asset arrives on a later frame, as the game's loads do.</summary>
        public void LoadAsset(Action<GameObject> loaded)
            => StandIn.World.NextFrame.Add(() => loaded?.Invoke(Asset?.Invoke()));
    }

    public class SpawnableCrate : Crate { }
    public class AvatarCrate : Crate { }

    public class SpawnableCrateReference
    {
        public SpawnableCrate Crate { get; internal set; }
    }

    public class AvatarCrateReference
    {
        public AvatarCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public AvatarCrateReference(Barcode barcode) { Barcode = barcode; }
        public Barcode Barcode { get; }
        /// <summary>Null when no installed avatar has this barcode.</summary>
        public AvatarCrate Crate => AssetWarehouse.Instance?.Find<AvatarCrate>(Barcode?.ID);
    }

    public class AssetWarehouse
    {
        public static bool ready { get; internal set; }
        public static AssetWarehouse Instance { get; internal set; }
        internal readonly List<Crate> Crates = new();

        public List<T> GetCrates<T>() where T : Crate => Crates.OfType<T>().ToList();
        internal T Find<T>(string barcode) where T : Crate => Crates.OfType<T>().FirstOrDefault(c => c.Barcode.ID == barcode);
    }
}
