using System;
using System.Text.Json.Serialization;
using Godot;
using I76.Formats.Vfs;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Shell;

/// <summary>Set in the character's camp, read by the garage screen (router.cpp:2992-3063);
/// the stock reads ARCADE only, and the trip never does, so a fresh Full Quantum car is the driver's.</summary>
public sealed class TripState
{
const string Path="user://saves/trip.cfg";
const string InventoryPath="user://saves/trip_car.json";
TripInventory _inventory;
bool _inventoryRead;
public bool FromBookmark{get;set;}
public bool SalvageVisited{get;set;}
public bool GarageVisited{get;set;}

/// <summary>The trip's car, read once and kept until the camp changes it (router.cpp:2993,
/// the menu's arcade car withheld — the quantum one is the driver's).</summary>
public TripInventory Inventory(Shell s)
{
// The file is read at most once, so a missing or unreadable file gives null until SetInventory or
// StockCar sets a car.
if(_inventoryRead)return _inventory;
_inventoryRead=true;
using var f=FileAccess.Open(InventoryPath,FileAccess.ModeFlags.Read);
if(f!=null)_inventory=TripInventory.Load(f.GetAsText(),s.Parts,s.Vfs);
return _inventory;
}
public void SetInventory(TripInventory inv){_inventory=inv;_inventoryRead=true;}

/// <summary>A fresh trip's car: the stock .vcf with its ballast off the mounted parts, every part
/// the car carried still in the spare crate (Full Quantum, vehicleinventory.cpp:19325 — NewCar
/// sets the inventory bits, not the installed flags).</summary>
public TripInventory StockCar(Shell s,string vcf)
{
var vfs=s.Vfs;
var car=TripCar.FromVcf(vfs.Read(vcf),n=>VehicleFactory.EngineCompId(vfs,n));
_inventory=TripInventory.FromCar(car,s.Parts,vfs);
_inventoryRead=true;
return _inventory;
}
public static TripState Load()
{
    var s=new TripState();
    var c=new ConfigFile();
    // A missing or unreadable config gives a new state at mission 1, highest 1.
    if(c.Load(Path)!=Error.Ok)return s;
    s.Mission=(int)c.GetValue("trip","mission",1);
    s.Highest=(int)c.GetValue("trip","highest",1);
    return s;
}
public void Save()
{
    DirAccess.MakeDirRecursiveAbsolute("user://saves");
    var c=new ConfigFile();
    c.SetValue("trip","mission",Mission);
    c.SetValue("trip","highest",Highest);
    c.Save(Path);
    // Mission and highest are always written; the car file only once a car exists.
    if(_inventory==null)return;
    using var f=FileAccess.Open(InventoryPath,FileAccess.ModeFlags.Write);
    if(f!=null)f.StoreString(_inventory.Save());
}
/// <summary>Start Quest from scratch (router.cpp:3000-3001): mission 1, not from a bookmark, no kept car.</summary>
public void New(){Mission=1;FromBookmark=false;SalvageVisited=false;GarageVisited=false;_inventory=null;_inventoryRead=true;Save();}
/// <summary>The mission just ended on a win: advance, unlock.</summary>
public void Won(){Mission=Math.Min(17,Mission+1);Highest=Math.Max(Highest,Mission);Save();}
/// <summary>An open trip stays where quitting left it.</summary>
public void Quit(){Save();}
/// <summary>
/// Two-digit stem, so mission 7 gives "t07".
/// </summary>
public string Stem=>$"t{Mission:00}";
public int Mission{get;set;}=1;
public int Highest{get;set;}=1;
}
