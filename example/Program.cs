// Does the host's part: BepInEx creates the plug-in and Unity calls its Awake; the game loads the
// custom station's files, checks each station's signal, fills the custom queue and plays it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RadioPlus;
using UnityEngine;

if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- FOLDER [SECONDS]");
    return 1;
}
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);

var loader = new AudioLoader();
foreach (string file in Directory.GetFiles(Path.GetFullPath(args[0])).OrderBy(f => f))
    for (var coroutine = loader.LoadAudio(file); coroutine.MoveNext(); ) { }

var custom = new RadioChannel { externalTracks = loader.tracks };
var radio = new sRadioSystem { channels = { new RadioChannel(), custom } };
var signals = new RadioSignalManager(radio);
for (int i = 0; i < radio.channels.Count; i++)
{
    signals.CheckStation(i);
    Console.WriteLine($"Station {i} ({(i == 1 ? "custom" : "ordinary")}): signal {radio.channels[i].signal}");
}

custom.queue = custom.GetRandomizedClone();
Console.WriteLine("Queue:    " + string.Join(", ", custom.queue.Select(c => c.name)));
custom.queue = custom.GetRandomizedClone();
Console.WriteLine("Refilled: " + string.Join(", ", custom.queue.Select(c => c.name)));

Time.unscaledTime = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0f;
float offset = radio.GetStartTimeAndClip(custom, out AudioClip clip);
Console.WriteLine($"At {Time.unscaledTime}s: {clip?.name ?? "nothing"} from {offset:F2}s");
return 0;
