// The host's part of a Unity project, run on the Unity stand-in: sets BridaDorConfig as the
// Editor's config asset would, puts the scene's components on GameObjects, runs frames and prints
// each card's name; with --play N it clicks card N's Play Sample and runs frames until the sound ends.
//   dotnet run --project examples/QuickStart -- DemoScene|DesktopDemoScene [--base-url URL --token T] [--play N]
using System;
using System.Collections.Generic;
using System.Linq;
using BridaDor;
using BridaDor.Demo;
using BridaDor.DesktopDemo;
using UnityEngine;
using UnityEngine.UIElements;

string scene = args.Length > 0 ? args[0] : "";
string baseUrl = "";
string token = "";
int play = 0;
for (int i = 1; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--base-url": baseUrl = args[i + 1]; break;
        case "--token": token = args[i + 1]; break;
        case "--play": play = int.Parse(args[i + 1]); break;
    }
}
if (scene != "DemoScene" && scene != "DesktopDemoScene")
{
    Console.Error.WriteLine("usage: QuickStart DemoScene|DesktopDemoScene [--base-url URL --token T] [--play N]");
    return 2;
}

BridaDorConfig.BaseUrl = baseUrl;
BridaDorConfig.AppToken = token;

var screen = new GameObject(scene);
screen.AddComponent<UIDocument>();
if (scene == "DemoScene")
{
    screen.AddComponent<DemoSceneManager>();
    screen.AddComponent<DemoSceneUIController>();
}
else
{
    screen.AddComponent<DesktopDemoSceneUIController>();
}

var root = screen.GetComponent<UIDocument>().rootVisualElement;
List<VisualElement> VisibleCards() =>
    root.Query<VisualElement>(className: "character-card").Where(c => c.style.display != DisplayStyle.None).ToList();
Host.RunUntil(() => VisibleCards().Count > 0 && Host.Time >= 0.5f, 30000);
var cards = VisibleCards();
for (int i = 0; i < cards.Count; i++)
{
    Console.WriteLine($"card {i + 1}: {cards[i].Q<Label>().text}");
}

int exitCode = 0;
if (play > 0 && play <= cards.Count)
{
    AudioSource source = scene == "DemoScene"
        ? UnityEngine.Object.FindFirstObjectByType<BridaDorPlayer>().GetComponent<AudioSource>()
        : UnityEngine.Object.FindFirstObjectByType<DesktopAudioPreviewPlayer>().GetComponent<AudioSource>();
    bool failed = false;
    bool started = false;
    Application.logMessageReceived += (message, stack, type) => failed |= type != LogType.Log;

    cards[play - 1].Q<Button>().Click();
    Host.RunUntil(() =>
    {
        started |= source.isPlaying;
        return failed || (started && !source.isPlaying);
    }, 120000);

    if (started && !failed)
    {
        Console.WriteLine($"played {source.clip.name} ({source.clip.length:0.00} s)");
    }
    else
    {
        Console.WriteLine("nothing played");
        exitCode = 1;
    }
}

Host.Reset();
return exitCode;
