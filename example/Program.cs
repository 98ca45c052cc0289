// The start: plays the loader's part (creates the plugin, calls Awake) and the game's (a player, a fermenter,
// the clock), and prints what a player would see. Every value printed comes from the plugin's code.
using System;
using Fermenting;
using UnityEngine;

var plugin = new Plugin();
plugin.Awake();

var player = new Player();
player.Awake();
Player.m_localPlayer = player;
player.GetInventory().m_inventory.Add(new ItemDrop.ItemData { m_name = "$item_mead_base" });

var fermenter = new Fermenter { m_conversion = { new Fermenter.ItemConversion { m_from = "$item_mead_base", m_to = "$item_mead", m_producedItems = 6 } } };
fermenter.Awake();

void Hover() => Console.WriteLine("Hover: " + fermenter.GetHoverText().Replace("\n", " "));
void Use() => fermenter.Interact(player, false, false);
void Wait(int seconds)
{
    ZNet.instance.m_time = ZNet.instance.m_time.AddSeconds(seconds);
    Console.WriteLine($"... {seconds} s pass");
}

Hover();
Use();
Hover();
Wait(1200);
Hover();
Wait(1201);
Hover();
Use();
Console.WriteLine($"Dropped: {ItemDrop.s_instances.Count} x {ItemDrop.s_instances[0].m_itemData.m_name}");
Hover();
Use();

MonoBehaviour.Destroy(plugin);
