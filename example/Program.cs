// The host's part, and no more: a small world, the game's UI, the plugin loaded as BepInEx loads
// it, then the control panel with a copy from one station and a paste onto another.
using System;
using ControlPanelPlus;
using UnityEngine;

// Items are registered first because the report at the end looks up each slot's item by ID to
// print its name.
LDB.items.Add(1001, new ItemProto { ID = 1001, name = "Iron ore" });
LDB.items.Add(1002, new ItemProto { ID = 1002, name = "Copper ore" });
LDB.items.Add(1101, new ItemProto { ID = 1101, name = "Iron ingot" });
// The two station models differ only in stationMaxItemCount, 5000 against 10000.
LDB.models.Add(1, new ModelProto { ID = 1, prefabDesc = new PrefabDesc { stationMaxItemCount = 5000 } });
LDB.models.Add(2, new ModelProto { ID = 2, prefabDesc = new PrefabDesc { stationMaxItemCount = 10000 } });

GameData data = new GameData();
// GameMain.data is set before any UI exists, because the control panel reads the galaxy through it
// when it opens and filters.
GameMain.data = data;
StarData sun = data.galaxy.AddStar("Sun");
StarData vega = data.galaxy.AddStar("Vega");
PlanetData home = sun.AddPlanet("Sun I");
PlanetData moon = sun.AddPlanet("Sun II");
PlanetData far = vega.AddPlanet("Vega I");
data.localPlanet = home;
data.localStar = sun;

StationComponent hub = home.factory.AddStation(2, 5, stellar: true, name: "Hub");
// Slot 0 of Hub supplies iron ore both locally and remotely up to 5000, and slot 1 demands iron
// ingot locally only, up to 2000.
home.factory.transport.SetStationStorage(hub.id, 0, 1001, 5000, ELogisticStorage.Supply, ELogisticStorage.Supply, null);
home.factory.transport.SetStationStorage(hub.id, 1, 1101, 2000, ELogisticStorage.Demand, ELogisticStorage.None, null);
hub.storage[0].count = 1200;
StationComponent mall = home.factory.AddStation(2, 5, stellar: true, name: "Mall");
// Mall starts with a drone trip range of 0.5, so the last printout shows whether the paste changed
// it.
mall.tripRangeDrones = 0.5;
// Outpost on another planet and Far Hub around another star give the control panel rows beyond the
// local planet.
moon.factory.AddStation(1, 4, name: "Outpost");
StationComponent farHub = far.factory.AddStation(2, 5, stellar: true, name: "Far Hub");
far.factory.transport.SetStationStorage(farHub.id, 0, 1002, 3000, ELogisticStorage.Supply, ELogisticStorage.Supply, null);
home.factory.AddDispenser(0, 1101);

UIRoot ui = UIRoot.Create();
GameObject manager = new GameObject("BepInEx_Manager");
// Adding the component constructs the plugin. Its base constructor reads the BepInPlugin
// attribute, opens the config file and enters the plugin in Chainloader.PluginInfos.
manager.AddComponent<ControlPanelPlusPlugin>();

ui.uiGame.OpenControlPanelWindow();
Engine.Frame();
UIControlPanelWindow window = ui.uiGame.controlPanelWindow;
// Object type 1 matches the station and dispenser rows the panel builds. Passing true first
// expands home's planet row if it is collapsed.
window.FocusToEntryByObjId(home.astroId, hub.entityId, 1, true);
Engine.Frame();
// The frame after Hub is selected runs with the copy key. Mall is then selected and the paste key
// is given the same way.
Engine.Frame(Cfg.CopyKey.Value);
window.FocusToEntryByObjId(home.astroId, mall.entityId, 1, true);
Engine.Frame();
Engine.Frame(Cfg.PasteKey.Value);

Console.WriteLine();
// The name is read back from the entity, because the paste may have changed it.
Console.WriteLine("Pasted station \"Mall\", now named \"" + home.factory.ReadExtraInfoOnEntity(mall.entityId) + "\":");
for (int i = 0; i < mall.storage.Length; i++)
{
    StationStore s = mall.storage[i];
    // Item ID 0 marks an empty slot, which has no proto to name.
    string item = s.itemId > 0 ? LDB.items.Select(s.itemId).name : "(empty)";
    Console.WriteLine($"  slot {i + 1}: {item} max={s.max} local={s.localLogic} remote={s.remoteLogic}");
}
Console.WriteLine($"  drone trip range={mall.tripRangeDrones}");
