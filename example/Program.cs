/*
 * Loads the mod, runs thirty ticks, tries ten natural Vukah spawns, then unloads.
 */
using EliteVukah;
using Kiln;

Host.Load(new EliteVukahMod(), args[0]);
Host.StartWorld();
for (int i = 0; i < 30; i++)
    Host.Tick();
var random = new Random(1);
for (int i = 0; i < 10; i++)
    Host.SpawnNatural("Enemy_Vukah_Melee", random);
Host.Unload();
