/*
 * Every 0.02 s frame goes through Scene.Play, then each watched value is turned to text and
 * compared with the text last printed under its label, so only changes reach the console. Sounds
 * and damage are tracked apart from that, by counters that remember how much was already reported.
 */
using System;
using System.Collections.Generic;
using ChiikawaCompany;
using UnityEngine;

// Spawns the variant named on the command line and plays 90 s, printing what happens.
var names = Enum.GetNames(typeof(ChiikawaAI.Character));
// The match ignores case, so "USAGI" selects Usagi. Any argument count other than one leaves the
// index at -1, which prints the usage text and exits with code 2.
int index = args.Length == 1 ? Array.FindIndex(names, n => n.Equals(args[0], StringComparison.OrdinalIgnoreCase)) : -1;
if(index < 0) {
    Console.Error.WriteLine("usage: dotnet run --project example -- chiikawa|usagi|hachiware");
    return 2;
}
var scene = new Scene((ChiikawaAI.Character)index);
var enemy = scene.enemy;
void Print(string line) => Console.WriteLine($"[{Time.time,6:0.00}s] {line}");
Application.logMessageReceived += (line, stackTrace, type) => Print("log: " + line);
string[] states = { "Friendly", "Angry", "Chase", "Attack" };
var last = new Dictionary<string, string>();
void Show(string what, object now) {
    // Values are compared by their ToString text, so a bool that stays True is printed only once.
    // The first value seen under a label is always printed.
    if(last.TryGetValue(what, out var before) && before == now.ToString()) return;
    last[what] = now.ToString();
    Print(what + ": " + now);
}
int health = scene.player.health, sounds = 0;
while(Time.time < 90f) {
    scene.Play();
    Show("state", states[enemy.currentBehaviourStateIndex]);
    Show("animation", enemy.creatureAnimator.state);
    Show("enemy HP", enemy.enemyHP);
    if(enemy.character == ChiikawaAI.Character.Chiikawa) Show("guide", enemy.GuideDescription);
    if(enemy.character == ChiikawaAI.Character.Hachiware) Show("shown", enemy.GetComponent<Renderer>().enabled);
    Show("body", enemy.gameObject.activeInHierarchy ? "present" : "despawned");
    // sounds counts the clips already printed, so each frame prints only the clips appended since
    // the last one.
    for(; sounds < enemy.creatureVoice.played.Count; sounds++) Print("sound: " + enemy.creatureVoice.played[sounds].name);
    // The interpolation also updates health: a drop from 100 to 70 prints "takes 30 damage, health
    // 70".
    if(scene.player.health != health) Print($"player takes {health - scene.player.health} damage, health {health = scene.player.health}");
}
return 0;
