// The start: plays the host's part for LorroLin. It makes a BepInEx folder, puts the given
// plug-in DLLs into plugins/, runs the loader and then the game's network loop, as a dedicated
// server or as a game client. The client shows a refused connection the way the game does and
// then clicks the buttons named on standard input, one a line.
//   example server [--root DIR] [--port N] plugin.dll...
//   example client [--root DIR] [--port N] [--id PLAYERID] plugin.dll...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

bool server = args.Length > 0 && args[0] == "server";
if (args.Length == 0 || !server && args[0] != "client")
{
    Console.WriteLine("usage: example server|client [--root DIR] [--port N] [--id PLAYERID] plugin.dll...");
    return 2;
}
string root = server ? "run/server" : "run/client", id = "Steam_76561190000000001";
int port = 2456;
var dlls = new List<string>();
for (int i = 1; i < args.Length; i++)
{
    if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--id") id = args[++i];
    else dlls.Add(File.Exists(args[i]) ? args[i] : Path.Combine(AppContext.BaseDirectory, args[i]));
}

Paths.ProcessName = server ? "valheim_server" : "valheim";
Paths.SetRoot(Path.Combine(root, "BepInEx"));
foreach (string f in Directory.GetFiles(Paths.PluginPath, "*.dll")) File.Delete(f);
foreach (string d in dlls) File.Copy(d, Path.Combine(Paths.PluginPath, Path.GetFileName(d)), true);
Chainloader.Start();

var net = new ZNet(server, root);
if (server)
{
    net.StartServer(port);
    Console.WriteLine("server listening on 127.0.0.1:" + port);
    while (true) { net.Update(); Thread.Sleep(20); }
}

var menu = new FejdStartup();
net.Connect("127.0.0.1", port, id);
for (DateTime end = DateTime.UtcNow.AddSeconds(30); ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting && DateTime.UtcNow < end; Thread.Sleep(20))
    net.Update();
if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
{
    Console.WriteLine("joined the server");
    return 0;
}

menu.ShowConnectError();
Console.WriteLine("=== connect-error panel ===\n" + menu.m_connectionFailedError.text);
GameObject window = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "LorroLinWindow");
if (window == null) return 1;
Console.WriteLine("=== refusal window ===");
foreach (TMP_Text t in Tree(window.transform).Select(x => x.GetComponent<TMP_Text>()).Where(t => t != null))
    Console.WriteLine(t.gameObject.name + ": " + t.text);
var buttons = Tree(window.transform).Select(x => x.GetComponent<Button>()).Where(b => b != null).ToList();
Console.WriteLine("buttons: " + string.Join(", ", buttons.Select(b => b.gameObject.name)));
for (string line; (line = Console.ReadLine()) != null;)
{
    Button b = buttons.FirstOrDefault(x => x.gameObject.name == line.Trim());
    if (b == null) { Console.WriteLine("no button " + line); continue; }
    Console.WriteLine("click " + line.Trim());
    b.onClick.Invoke();
    Console.WriteLine(window ? "  label: " + b.GetComponentInChildren<TMP_Text>().text : "  window closed");
}
return 1;

static IEnumerable<Transform> Tree(Transform t)
    => new[] { t }.Concat(Enumerable.Range(0, t.childCount).SelectMany(i => Tree(t.GetChild(i))));
