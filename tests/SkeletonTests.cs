/*
 * Exercises the plugin end to end through the PluginTest harness. Start loads it with optional
 * config text and named files, and Run feeds it scripted keys, presses, setting changes and
 * frames. The tests then check the printed log, the written config file, the runner's sprite and
 * rectangle, the umbrella quad and the audio lines played. A run at RunSpeed 250 advances 25 px
 * per plain frame, so a plain frame lasts 0.1 s.
 */
using System;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using Xunit;

namespace RareSkeletonTests
{
    public class SkeletonTests : PluginTest
    {
        [Fact]
        public void LoadWritesTheSettingsAndBuildsTheParts()
        {
            Start();
            Assert.Contains("[Info:Rare Skeleton Runner] [RareSkeleton] Loaded successfully!", Printed);
            foreach (string line in new[] { "OneInXChance = 3600", "CheckIntervalSeconds = 1", "TriggerSkeletonKey = F8", "TriggerUmbrellaKey = F9",
                "RunSpeed = 250", "AnimationFPS = 24", "SpriteScale = 4.5", "StreamerSafeMode = True", "UseAltAudio = False", "RiffVolume = 0.8",
                "Enabled = True", "SpawnDelayMinutes = 5", "StartingMoveSpeedPercent = 10", "SpeedAddedEvery30sPercent = 5", "HitDamage = 75",
                "SpriteHeight = 4.5", "## How often (in seconds) the mod rolls the dice to spawn the skeleton." })
                Assert.Contains(line, ConfigText);
            Assert.False(Skeleton.enabled);
            // The first frame is the 64 px cell at x 0, y 192 of the sheet, and at the default
            // SpriteScale the rectangle is 64 × 4.5 = 288 px square.
            Assert.Equal(new Rect(0f, 192f, 64f, 64f), Skeleton.sprite.rect);
            Assert.Equal(new Vector2(288f, 288f), SkeletonRect.sizeDelta);
            Assert.False(Umbrella.activeSelf);
            Assert.NotNull(GameObject.Find("RareSkeletonAudio").GetComponent<AudioSource>());
            // The 18 options are the 16 config entries plus the two buttons counted in the
            // settings page test.
            Assert.Equal(18, ModSettingsManager.options.Count);
        }

        [Fact]
        public void WithoutTheSpriteSheetOnlyTheErrorIsLogged()
        {
            // With no skeleton.png, loading stops after the error, so the later keys and frames
            // create no runner, no umbrella quad, no settings and no sound.
            Start(null, ("skeleton.png", null));
            Assert.Contains("[Error:Rare Skeleton Runner] [RareSkeleton] Could not find skeleton.png at: " + Path.Combine(PluginFolder, "skeleton.png"), Printed);
            Run("player 0 0 0", "key F8", "frames 1", "key F9", "frames 3001");
            Assert.Null(Skeleton);
            Assert.Null(Umbrella);
            Assert.Empty(ModSettingsManager.options);
            Assert.Empty(AudioLines);
        }

        [Fact]
        public void ARollOfOneInOneStartsARunAtEachCheck()
        {
            // With a 0.5 s interval, the first 0.25 s frame reaches no check and the second
            // reaches one, where a one-in-one roll always starts a run.
            Start("[Rarity]\nOneInXChance = 1\nCheckIntervalSeconds = 0.5");
            Run("frames 1 0.25");
            Assert.False(Skeleton.enabled);
            Run("frames 1 0.25");
            Assert.True(Skeleton.enabled);
        }

        [Fact]
        public void TheRollStartsARunAtAboutOneCheckInX()
        {
            // At 3000 px/s a run ends in the 1 s frame after it starts, so 400 frames hold about
            // 320 checks and 80 runs.
            Start("[Rarity]\nOneInXChance = 4\n[Appearance]\nRunSpeed = 3000");
            Run("frames 400 1");
            Assert.InRange(AudioLines.Length, 55, 105);
        }

        [Fact]
        public void KeyAndButtonStartARunButNotWhileOneIsOn()
        {
            Start();
            Run("key F8", "frames 1");
            float x = SkeletonRect.anchoredPosition.x;
            // A second trigger during a run is ignored: the position only advances by one 25 px
            // step in the run's direction instead of going back to the start edge.
            Run("press Test Skeleton Run", "key F8", "frames 1");
            Assert.Equal(x + 25f * SkeletonRect.localScale.x, SkeletonRect.anchoredPosition.x, 3);
            // After 100 more frames the run has ended, so the button can start a fresh one.
            Run("frames 100");
            Assert.False(Skeleton.enabled);
            Run("press Test Skeleton Run");
            Assert.True(Skeleton.enabled);
        }

        [Fact]
        public void ARunCrossesTheScreenCyclingItsFramesAndMirroredLeftward()
        {
            Start();
            // Seed 1 runs leftward, seed 2 rightward.
            foreach (int seed in new[] { 1, 2 })
            {
                UnityEngine.Random.InitState(seed);
                Run("key F8", "frames 1");
                float direction = SkeletonRect.localScale.x;
                Assert.Equal(seed == 1 ? -1f : 1f, direction);
                // A quarter of the 288 px sprite past the edge, then one 25 px step.
                Assert.Equal(-1007f * direction, SkeletonRect.anchoredPosition.x, 3);
                // The vertical offset keeps the whole 288 px sprite inside a 1080 px high screen,
                // at most 540 − 144 from the centre.
                Assert.InRange(Math.Abs(SkeletonRect.anchoredPosition.y), 0f, 540f - 144f);
                Run("frames 14");
                // Fifteen frames in, the frame has moved one 64 px cell to the right in the same
                // row.
                Assert.Equal(new Rect(64f, 192f, 64f, 64f), Skeleton.sprite.rect);
                Run("frames 76");
                Assert.True(Skeleton.enabled);
                // The run starts at −1032, and 92 steps of 25 px take it to 1268. At 1243, one
                // step earlier, it was still on, so the end point lies between the two.
                Run("frames 1");
                Assert.False(Skeleton.enabled);
                Assert.Equal(1268f * direction, SkeletonRect.anchoredPosition.x, 3);
            }
        }

        [Fact]
        public void ARunPlaysTheSynthesizedRiff()
        {
            Start();
            Run("key F8", "frames 1");
            // With StreamerSafeMode on by default, no file is needed and the synthesized riff
            // plays at the default 0.8.
            Assert.Equal(new[] { "StreamerSafeRiff at volume 0.80" }, AudioLines);
        }

        [Fact]
        public void RunAudioIsChosenInOrderAndSilentAtZeroVolume()
        {
            // Each press follows 100 frames so the previous run has ended. StreamerSafeMode off
            // picks riff.wav, UseAltAudio then picks alt_riff.mp3, and volume 0 plays nothing.
            // Turning StreamerSafeMode back on wins over UseAltAudio.
            Start(null, ("riff.wav", Wav), ("alt_riff.mp3", Mp3));
            Run("frames 1", "set StreamerSafeMode false", "press Test Skeleton Run", "frames 100",
                "set UseAltAudio true", "press Test Skeleton Run", "frames 100",
                "set RiffVolume 0", "press Test Skeleton Run", "frames 100",
                "set StreamerSafeMode true", "set RiffVolume 0.5", "press Test Skeleton Run");
            Assert.Equal(new[] { "riff.wav at volume 0.80", "alt_riff.mp3 at volume 0.80", "StreamerSafeRiff at volume 0.50" }, AudioLines);
        }

        [Fact]
        public void TheFirstExistingFileOfEachListLoadsAndAFailedOneLeavesTheSynthesizedRiff()
        {
            // riff.mp3 holds text, so it fails to load, and riff.wav is never tried: only the
            // first existing file of each list is read. In the same way windchime5-wav.mp3 wins
            // over windchime5.wav.
            Start("[Audio]\nStreamerSafeMode = false", ("riff.mp3", "not audio"), ("riff.wav", Wav), ("alt_riff.mp3", Mp3), ("ofs.ogg", "OggS"),
                ("windchime5-wav.mp3", Mp3), ("windchime5.wav", Wav), ("windchime4.wav", Wav));
            Run("frames 1");
            Assert.Contains("[Warning:Rare Skeleton Runner] [RareSkeleton] Failed to load audio at " + Path.Combine(PluginFolder, "riff.mp3") + ": ", Printed);
            foreach (string name in new[] { "alt_riff.mp3", "ofs.ogg", "windchime5-wav.mp3", "windchime4.wav" })
                Assert.Contains("[Info:Rare Skeleton Runner] [RareSkeleton] Loaded custom audio: " + name, Printed);
            Assert.DoesNotContain("riff.wav", Printed);
            Assert.DoesNotContain("windchime5.wav", Printed);
            // Even with StreamerSafeMode off, the failed riff leaves the synthesized one in place.
            Run("key F8", "frames 1");
            Assert.Equal(new[] { "StreamerSafeRiff at volume 0.80" }, AudioLines);
        }

        [Fact]
        public void TheSettingsPageShowsAndSetsTheSettings()
        {
            Start();
            Run("options");
            Assert.Contains("Rare skeleton runner + 3D Umbrella Man pursuit mod.\nicon: 256x256", Printed);
            // The page shows the interval with an s suffix and the volume as a percent, while the
            // stored ranges stay 0.1 to 60 and 0 to 1.
            Assert.Contains("[Rarity] CheckIntervalSeconds = 1.0s (0.1 to 60): How often", Printed);
            Assert.Contains("[Audio] RiffVolume = 80 % (0 to 1): Volume", Printed);
            Assert.Equal(16, ModSettingsManager.options.OfType<ConfigOption>().Count());
            Assert.Equal(new[] { "Test Skeleton Run", "Spawn Umbrella Man" }, ModSettingsManager.options.OfType<GenericButtonOption>().Select(o => o.Name));
            // SpriteScale 99 is clamped to 15 before it is saved, so a run's sprite becomes 64 ×
            // 15 = 960 px wide.
            Run("set RiffVolume 0.5", "set SpriteScale 99", "set TriggerSkeletonKey F7 + LeftShift");
            Assert.Contains("RiffVolume = 0.5\n", ConfigText);
            Assert.Contains("SpriteScale = 15\n", ConfigText);
            Assert.Contains("TriggerSkeletonKey = F7 + LeftShift\n", ConfigText);
            Run("press Test Skeleton Run");
            Assert.True(Skeleton.enabled);
            Assert.Equal(960f, SkeletonRect.sizeDelta.x);
        }

        [Fact]
        public void WithoutAnIconThePageShowsTheFirstFrame()
        {
            // Without icon.png, the page falls back to a 64 × 64 sprite frame.
            Start(null, ("icon.png", null));
            Run("options");
            Assert.Contains("icon: 64x64", Printed);
        }

        [Fact]
        public void ValuesInTheConfigFileAreReadAndHeldToTheirRange()
        {
            // Values read from the file are clamped and written back the same way. A key with a
            // modifier fires only while the modifier is held.
            Start("[Appearance]\nSpriteScale = 99\n[Controls]\nTriggerSkeletonKey = F7 + LeftShift");
            Assert.Contains("SpriteScale = 15\n", ConfigText);
            Run("key F7", "frames 1");
            Assert.False(Skeleton.enabled);
            Run("key F7 LeftShift", "frames 1");
            Assert.True(Skeleton.enabled);
            Assert.Equal(960f, SkeletonRect.sizeDelta.x);
        }

        [Fact]
        public void AtTimeScaleZeroRunsGoOnWhileTheStageTimerAndTheChaseStop()
        {
            // At timeScale 0, ten frames still move the runner 250 px from its −1032 start. The
            // 400 s of frames pass the 5 minute spawn delay without a spawn, because the stage
            // timer is frozen.
            Start();
            Run("player 0 0 0");
            Time.timeScale = 0f;
            Run("key F8", "frames 10");
            Assert.Equal(1032f - 250f, Math.Abs(SkeletonRect.anchoredPosition.x), 3);
            Run("frames 400 1");
            Assert.False(Umbrella.activeSelf);
            // A key spawn still works, but he does not move while time is frozen.
            Run("key F9", "frames 1");
            Vector3 at = Umbrella.transform.position;
            Run("frames 40 1");
            Assert.Equal(at, Umbrella.transform.position);
            // The chase clock stood still too, so he goes on at the starting 10%.
            Time.timeScale = 1f;
            float distance = Umbrella.transform.position.magnitude;
            Run("frames 1");
            // One 0.1 s frame at 10% moves him 0.07, so full speed is 7 units per second.
            Assert.Equal(0.07f, distance - Umbrella.transform.position.magnitude, 3);
        }
    }
}
