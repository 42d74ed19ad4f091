/*
 * Exercises the runtime components against a local VoiceServer. BridaDorPlayer picks, saves and
 * seeks voices, and BridaDorClient adds its own AudioSource and refuses bad input before any
 * request. BridaDorConfig supplies defaults when no asset is loaded, and BridaDorLogger writes to
 * both the console and a file. Each test advances frames with Host.RunUntil, then inspects the
 * service's request log, PlayerPrefs and the collected console lines. _ended counts OnSpeechEnd
 * across every player a test adds.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BridaDor.Tests
{
    public class ComponentTests : SceneTest
    {
        private int _ended;

        private BridaDorPlayer AddPlayer()
        {
            var player = new GameObject("Player").AddComponent<BridaDorPlayer>();
            player.OnSpeechEnd += () => _ended++;
            return player;
        }

        [Fact]
        public void Player_PicksAndSavesAVoice_SpeaksAndEnds_AndSeeksWithinTheClip()
        {
            StartService();
            var player = AddPlayer();

            player.PlayText("Good morning");
            Assert.True(Host.RunUntil(() => _ended == 1));

            // With no voice set, the player listed /voices, chose an en-US female voice and stored
            // it in PlayerPrefs.
            Assert.Equal("rv.en-US.female.eloria", PlayerPrefs.GetString("BridaDor_DefaultRvVoiceId"));
            Assert.Contains("GET /voices 200", ServiceLog.ToString());
            Assert.Contains("espeak-ng -v en-us+f3", ServiceLog.ToString());
            Assert.InRange(player.ClipLength, 0.3f, 5f);

            // Times outside the clip are clamped: a value past the end reads back as ClipLength,
            // and a seek to -3 ends at 0.
            player.CurrentTime = player.ClipLength + 10f;
            Assert.Equal(player.ClipLength, player.CurrentTime);
            player.Seek(-3f);
            Assert.Equal(0f, player.CurrentTime);

            // Toggling the GameObject while "Cut short" is pending checks that a later PlayText
            // still completes and raises OnSpeechEnd.
            player.PlayText("Cut short");
            player.gameObject.SetActive(false);
            player.gameObject.SetActive(true);
            player.PlayText("Good night");
            Assert.True(Host.RunUntil(() => _ended == 2));
        }

        [Fact]
        public void Player_UsesTheVoiceSetOrSaved_WithoutListing()
        {
            StartService();
            var player = AddPlayer();

            // The second player never calls SetVoice, yet both syntheses use en-gb+m3 and neither
            // lists /voices. This shows that the set voice is saved and then reused.
            player.SetVoice("rv.en-GB.male.rowan");
            player.PlayText("Good evening");
            Assert.True(Host.RunUntil(() => _ended == 1));
            AddPlayer().PlayText("Saved voice");
            Assert.True(Host.RunUntil(() => _ended == 2));

            string log = ServiceLog.ToString();
            Assert.Equal(2, Regex.Matches(log, "POST /synthesize 200 espeak-ng -v en-gb\\+m3").Count);
            Assert.DoesNotContain("/voices", log);
        }

        [Fact]
        public void Player_RefusesInvalidSsml_WithoutSending()
        {
            StartService();
            var player = AddPlayer();

            // The unclosed speak tag is caught on the client side, before any request reaches the
            // service.
            player.PlayText("<speak>Unclosed");
            Assert.True(Host.RunUntil(() => Count(LogType.Error, "Invalid SSML") == 1));

            Assert.Equal("", ServiceLog.ToString());
            Assert.Null(player.LastGeneratedPath);
        }

        [Fact]
        public void Player_WithoutServiceSettings_PlaysTheOfflineDemoClipOnce()
        {
            // StartService is not called, so BaseUrl stays empty from the base constructor. The
            // player then plays DemoOfflineHello.wav on its own, without any PlayText.
            var player = AddPlayer();

            Assert.True(Host.RunUntil(() => _ended == 1));
            AddPlayer();
            // The never-true predicate just runs the host for 200. _ended staying at 1 shows that
            // the second player does not play the offline clip again.
            Host.RunUntil(() => false, 200);

            Assert.Equal(1, _ended);
            Assert.EndsWith("DemoOfflineHello.wav", player.GetComponent<AudioSource>().clip.name);
        }

        [Fact]
        public void Client_PlaysTheClipOnAnAudioSourceItAdds()
        {
            StartService();
            var client = new GameObject("Client").AddComponent<BridaDorClient>();

            // No AudioSource is assigned, so the client adds one to its own GameObject and uses it
            // as TargetSource.
            client.GenerateAndPlayContext();
            Assert.True(Host.RunUntil(() => client.TargetSource != null && client.TargetSource.isPlaying));

            Assert.Same(client.GetComponent<AudioSource>(), client.TargetSource);
            Assert.True(client.TargetSource.clip.length > 0.3f);
            Assert.Contains("espeak-ng -v en-us+f3", ServiceLog.ToString());
        }

        [Fact]
        public void Client_LogsEmptyTextAndNonRvIds_WithoutSending()
        {
            StartService();
            var client = new GameObject("Client").AddComponent<BridaDorClient>();

            client.GenerateTTS(" ");
            // Whitespace-only text counts as empty, and an id without the rv. prefix is refused
            // before sending.
            client.DefaultRvVoiceId = "std.en-US.female.basic";
            client.GenerateTTS("Hello");
            Host.RunUntil(() => false, 200);

            Assert.Equal(1, Count(LogType.Error, "BridaDorClient: text is empty"));
            Assert.Equal(1, Count(LogType.Error, "DefaultRvVoiceId must be a valid RV id"));
            Assert.Equal("", ServiceLog.ToString());
        }

        [Fact]
        public void Config_WithoutAnAsset_WarnsOnceUsesDefaultsAndKeepsWhatIsSet()
        {
            // Clearing the private static _instance makes BridaDorConfig look for its asset again,
            // which produces the one "not found" warning and falls back to the defaults.
            typeof(BridaDorConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Assert.Equal("fast", BridaDorConfig.QueueType);
            Assert.False(BridaDorConfig.EnableDebugLogs);
            BridaDorConfig.BaseUrl = "http://127.0.0.1:1/";

            Assert.Equal("http://127.0.0.1:1", BridaDorConfig.NormalizeBaseUrl());
            Assert.Equal(1, Count(LogType.Warning, "BridaDorConfig asset not found"));
        }

        [Fact]
        public void Logger_WritesConsoleAndFile_InfoOnlyWithDebugLogs_UntilClosed()
        {
            string path = Path.Combine(AssetsPath, "logs", "new", "bridador.log");
            // The logs/new directories do not exist yet, so SetLogFile has to create them before
            // the file can be written.
            BridaDorLogger.SetLogFile(path);

            // Info is suppressed while EnableDebugLogs is false, in both the console and the file.
            BridaDorLogger.Info("hidden");
            BridaDorConfig.EnableDebugLogs = true;
            BridaDorLogger.Info("shown");
            BridaDorLogger.Warning("careful");
            BridaDorLogger.Error("broken");
            BridaDorLogger.Close();
            // After Close, a warning still reaches the console but is not added to the file, which
            // keeps three lines.
            BridaDorLogger.Warning("after close");

            var lines = File.ReadAllLines(path);
            // Substring(26) skips the timestamp prefix: "[" plus the 23 characters of yyyy-MM-dd
            // HH:mm:ss.fff, then "]" and a space.
            Assert.Equal(new[] { "[INFO] shown", "[WARN] careful", "[ERROR] broken" }, lines.Select(l => l.Substring(26)));
            Assert.All(lines, l => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] ", l));
            Assert.Equal(1, Count(LogType.Log, "[INFO] shown"));
            Assert.Equal(1, Count(LogType.Warning, "[WARN] careful"));
            Assert.Equal(1, Count(LogType.Error, "[ERROR] broken"));
            Assert.Equal(1, Count(LogType.Warning, "after close"));
            Assert.Equal(0, Count(LogType.Log, "hidden"));
        }
    }
}
