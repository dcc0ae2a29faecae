// Does Unity's part for the scripts: builds the context, starts the audio side, runs frames, raises
// focus and quit. Then reads the site part for each path given.
// MIDI_OUT_DEVICES="Keys;Synth" dotnet run --project examples/Host -- "lessons/intro#play-abc!" jam/join
using System;
using System.Linq;
using Audio.Lib;
using Audio.Midi;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Serilog;
using UnityEngine;
using Veldetro.Core.Recording.KeyLights;
using Veldetro.Core.Sitemap;

var context = new IZContext(new LoggerConfiguration().WriteTo.Console().CreateLogger());
context.App.CanonicalUrl = Environment.GetEnvironmentVariable("CANONICAL_URL") ?? "https://music-app.example/";
var sitemap = new TuneSitemap(context);
// Set this before any path is read: DeepLink looks its target page up through the app's sitemap,
// and with none set, every link would be invalid.
context.App.Sitemap = sitemap;

// Builds the prefs, then the instruments, then MIDI in and out; the output reads the prefs as it
// is built.
var audio = new AudioVideo(context);
var output = audio.Midi.Output;
await output.Startup();
PlayerLoopHelper.RunFrame();

Console.WriteLine("MIDI outputs: " + string.Join(", ", output.AvailableDevices.Select(d => d.DeviceKey)));
// AvailableDevices leaves out Missing devices, and a DeviceIndex of -1 marks one of this app's own
// ports, so this takes the first bridge port.
var first = output.AvailableDevices.FirstOrDefault(d => d.DeviceIndex >= 0);
if (first != null)
{
    Console.WriteLine($"select {first.DeviceKey}: {output.Select(first.DeviceKey)}, external: {output.IsExternal}");
    // Note-on on channel 1 for key 60 at velocity 100; the note-off that follows carries velocity
    // 0.
    output.Send(new MidiMessage(0x90, 60, 100));
    output.Send(new MidiMessage(0x80, 60, 0));
    Console.WriteLine($"sent note 60 on and off to {first.DeviceKey}");

    // Lights keys 60 to 72 on channel 0 with the "notes" profile, which has no keep-alive; the
    // guide's keys 60, 64 and 67 all fall in that range.
    audio.Prefs.KeyLights = new KeyLightSettings(first.DeviceKey, "notes", 0, 60, 72);
    output.Lights.Show(new KeyGuide(new[] { 60, 64, 67 }, KeyGuide.NextEpoch()));
    PlayerLoopHelper.RunFrame();
    Console.WriteLine($"key lights on {first.DeviceKey} for 60 64 67: {output.Lights.Status}");
    Application.SetFocus(false);
    PlayerLoopHelper.RunFrame();
    Application.SetFocus(true);
    PlayerLoopHelper.RunFrame();
    Console.WriteLine("focus lost and back");
}
PrintReceived("received");

foreach (var path in args)
{
    var link = TuneDeepLink.FromPath(context, path);
    var (url, title) = new TuneCurrentPage(context, path, sitemap).GaPage;
    Console.WriteLine($"{path}: game route {TuneGameRoutes.IsGameRoute(path)}, client at load {TuneGameRoutes.StartsClientAtLoad(path)}, "
        + (link == null ? "no page" : $"category {link.Category}, play {link.PlayableId}, listen {link.ListenableId}, watch {link.WatchableId}, launch {link.ShouldLaunch}")
        + $", analytics {url} \"{title}\"");
}
Console.WriteLine("menu: " + string.Join(", ", TuneSiteMenu.GetSiteItems(true)));
if (args.Length > 0)
    Console.WriteLine("share " + args[0] + ": " + new SocialShareable(args[0]).GetShareHref("twitter"));

// Records made before quitting are skipped when printing below, so only what quitting sent is
// shown.
var beforeQuit = MidiOUTDeviceSTANDALONE.Received.Count;
Application.Quit();
PrintReceived("received at quit", beforeQuit);
audio.Dispose();

// Skips the first `from` records, groups the rest by device in first-seen order, and prints each
// record's bytes as hex; 0x90, 60, 100 prints as 903C64.
static void PrintReceived(string what, int from = 0)
{
    foreach (var device in MidiOUTDeviceSTANDALONE.Received.Skip(from).GroupBy(r => r.Device))
        Console.WriteLine($"{device.Key} {what}: " + string.Join(" ", device.Select(r => Convert.ToHexString(r.Bytes))));
}
