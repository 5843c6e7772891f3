/*
 * Checks the Umbrella Man chase through the same harness. The tests cover when the 3D quad spawns
 * around the local player, and how it moves, faces the camera and plays its sounds. They also
 * cover how contact damages the player and pushes him back, and how teleporter events, scene loads
 * and unloading stop him. Distances follow a full speed of 7 units per second, starting at 10% and
 * rising 5% every 30 s, with plain frames of 0.1 s.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RareSkeletonTests
{
    public class UmbrellaManTests : PluginTest
    {
        /// <summary>
        /// Gives the distance in the ground plane, ignoring height, to check the 42 unit spawn
        /// distance.
        /// </summary>
        private static float Horizontal(Vector3 v) => (float)Math.Sqrt(v.x * v.x + v.z * v.z);

        [Fact]
        public void HeAppearsAfterTheSpawnDelayOnTheGround42UnitsAway()
        {
            // ofs.wav is supplied with StreamerSafeMode off, so the spawn sound shows up as a file
            // line. The default 5 minute delay is 300 one-second frames, so he is absent then and
            // present one frame later.
            Start("[Audio]\nStreamerSafeMode = false", ("ofs.wav", Wav));
            Run("player 0 0 0", "frames 300 1");
            Assert.False(Umbrella.activeSelf);
            Run("frames 1 1");
            Assert.True(Umbrella.activeSelf);
            Assert.Equal(42f, Horizontal(Umbrella.transform.position), 3);
            // 2.25 is half of SpriteHeight 4.5, so with the player at y 0 the quad's centre sits
            // at half its height.
            Assert.Equal(2.25f, Umbrella.transform.position.y, 3);
            Assert.Equal(new[] { "ofs.wav at volume 0.80" }, AudioLines);
        }

        [Fact]
        public void KeyAndButtonSpawnHimOnlyWithALocalBody()
        {
            Start();
            // Without a player body, neither the key nor the button spawns him. After a scene load
            // the button spawns him again, still 42 units away.
            Run("key F9", "frames 1", "press Spawn Umbrella Man");
            Assert.False(Umbrella.activeSelf);
            Run("player 0 0 0", "key F9", "frames 1");
            Assert.True(Umbrella.activeSelf);
            Run("scene stage2", "press Spawn Umbrella Man");
            Assert.True(Umbrella.activeSelf);
            Assert.Equal(42f, Horizontal(Umbrella.transform.position), 3);
        }

        [Fact]
        public void HeClosesInFacingTheCameraAndChimesOnceWhenNear()
        {
            StartChase();
            float distance = Umbrella.transform.position.magnitude;
            Run("frames 10");
            // Ten frames at 0.07 each close 0.7, and the quad is half as wide as its 4.5 height.
            Assert.Equal(distance - 0.7f, Umbrella.transform.position.magnitude, 3);
            Assert.Equal(new Vector3(2.25f, 4.5f, 1f), Umbrella.transform.localScale);
            // The quad's visible side is its -Z side, so forward points away from the camera.
            Vector3 toCamera = (new Vector3(0f, 10f, -20f) - Umbrella.transform.position).normalized;
            Assert.Equal(-1f, Vector3.Dot(Umbrella.transform.forward, toCamera), 3);
            // Within 10 units, the near chime plays exactly once over five frames.
            PlaceBeside(10f);
            Run("frames 5");
            Assert.Single(AudioLines, "windchime5.wav at volume 0.80");
        }

        [Fact]
        public void HisSpeedStepsUpAtEachFull30Seconds()
        {
            StartChase();
            // After StartChase, the 29th one-second frame still moves 0.7 (10%). The 30th moves
            // 1.05 (15%), so the step already applies on the frame that reaches 30 s.
            Run("frames 28 1");
            float distance = Umbrella.transform.position.magnitude;
            Run("frames 1 1");
            Assert.Equal(0.7f, distance - Umbrella.transform.position.magnitude, 3);
            distance = Umbrella.transform.position.magnitude;
            Run("frames 1 1");
            Assert.Equal(1.05f, distance - Umbrella.transform.position.magnitude, 3);
        }

        [Theory]
        [InlineData("", 25f)]
        [InlineData("[Umbrella Man]\nHitDamage = 0", 100f)]
        public void OnContactHeHitsAndIsPushed12UnitsAway(string config, float health)
        {
            StartChase(config);
            PlaceBeside(1f);
            Vector3 at = Umbrella.transform.position;
            Run("frames 1");
            Assert.Equal(health, Health);
            Assert.Contains("windchime4.wav at volume 0.80", AudioLines);
            Assert.Equal(at.x + 0.07f - 12f, Umbrella.transform.position.x, 3);
            Assert.Equal(at.z, Umbrella.transform.position.z, 3);
        }

        [Fact]
        public void HitsWaitOutTheCooldownAndNeverKill()
        {
            StartChase();
            var health = new List<float>();
            for (int i = 0; i < 5; i++)
            {
                PlaceBeside(1f);
                // These are half-second frames. The hit at 0 s lands, and the ones at 0.5 and 1 s
                // fall inside the cooldown. At 1.5 s another 75 would go below zero, but health
                // stops at 1.
                Run("frames 1 0.5");
                health.Add(Health);
            }
            Assert.Equal(new[] { 25f, 25f, 25f, 1f, 1f }, health);
        }

        [Fact]
        public void TheTeleporterDespawnsHimAndSpendsTheStage()
        {
            StartChase();
            // Charging the teleporter despawns him with a second ofs.wav after the spawn one. Once
            // it is charged, neither the timer nor the key brings him back that stage.
            Run("teleporter charge");
            Assert.False(Umbrella.activeSelf);
            Assert.Equal(new[] { "ofs.wav at volume 0.80", "ofs.wav at volume 0.80" }, AudioLines);
            Run("teleporter charged", "frames 400 1", "key F9", "frames 1");
            Assert.False(Umbrella.activeSelf);
        }

        [Fact]
        public void OneTimedSpawnAStageAndANewSceneHidesHimAndStartsTheTimerAnew()
        {
            Start("[Umbrella Man]\nSpawnDelayMinutes = 1");
            // With a one-minute delay he appears at 61 s. The new scene hides him without a sound
            // and restarts the timer, and toggling Enabled does not give a second timed spawn in
            // the same stage.
            Run("player 0 0 0", "frames 61 1");
            Assert.True(Umbrella.activeSelf);
            int sounds = AudioLines.Length;
            Run("scene stage2");
            Assert.False(Umbrella.activeSelf);
            Assert.Equal(sounds, AudioLines.Length);
            Run("frames 60 1");
            Assert.False(Umbrella.activeSelf);
            Run("frames 1 1");
            Assert.True(Umbrella.activeSelf);
            Run("set Enabled false", "frames 1", "set Enabled true", "frames 200 1");
            Assert.False(Umbrella.activeSelf);
        }

        [Fact]
        public void CommencementAndAChargedTeleporterKeepHimAway()
        {
            Start("[Umbrella Man]\nSpawnDelayMinutes = 0");
            // moon2 blocks both timed and key spawns, and so does a charged teleporter. A plain
            // new stage with delay 0 spawns him on its first frame.
            Run("player 0 0 0", "scene moon2", "frames 10", "key F9", "frames 1");
            Assert.False(Umbrella.activeSelf);
            Run("scene stage3", "teleporter charged", "frames 10", "key F9", "frames 1");
            Assert.False(Umbrella.activeSelf);
            Run("scene stage4", "frames 1");
            Assert.True(Umbrella.activeSelf);
        }

        [Fact]
        public void UnloadUnhooksTheEventsAndDestroysTheQuad()
        {
            StartChase();
            // After quit the quad is destroyed, teleporter events play nothing, and the private
            // backing field of SceneManager.sceneLoaded is null, so no handler is left on it.
            Run("quit");
            Assert.Null(Umbrella);
            int sounds = AudioLines.Length;
            Run("teleporter charge");
            Assert.Equal(sounds, AudioLines.Length);
            Assert.Null(typeof(SceneManager).GetField("sceneLoaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }
    }
}
