using System;
using System.IO;
using System.Linq;
using RareSkeletonHost;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The tests share the stand-ins' static world, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RareSkeletonTests
{
    /// <summary>Each test loads the plugin through the host, from a fresh world, in a folder of its own.</summary>
    public abstract class PluginTest : IDisposable
    {
        protected const string Wav = "RIFF\0\0\0\0WAVEfmt ";
        protected const string Mp3 = "ID3\u0004\0";
        private readonly TextWriter _console = Console.Out;
        private readonly string _home = Directory.GetCurrentDirectory();
        private readonly StringWriter _printed = new StringWriter();
        private readonly string _dir = Directory.CreateTempSubdirectory("rareskeleton").FullName;

        protected PluginTest()
        {
            Console.SetOut(_printed);
            Directory.SetCurrentDirectory(_dir);
            UnityEngine.Random.InitState(1);
        }

        protected string Printed => _printed.ToString();
        protected string PluginFolder => Path.Combine(_dir, "plugin");
        private string ConfigPath => Path.Combine(_dir, "BepInEx", "config", "com.custom.rareskeleton.cfg");
        protected string ConfigText => File.ReadAllText(ConfigPath);
        protected static Image Skeleton => GameObject.Find("SkeletonRunner")?.GetComponent<Image>();
        protected static RectTransform SkeletonRect => (RectTransform)Skeleton.transform;
        protected static GameObject Umbrella => GameObject.Find("UmbrellaManStalker");
        protected static float Health => LocalUserManager.GetFirstLocalUser().cachedBody.healthComponent.health;

        /// <summary>Copies the built plugin folder, with the files given (null: left out) and the config text, and loads it.</summary>
        protected void Start(string config = null, params (string name, string content)[] files)
        {
            Directory.CreateDirectory(PluginFolder);
            foreach (string name in new[] { "RareSkeletonMod.dll", "skeleton.png", "icon.png", "umbrella.png" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(PluginFolder, name));
            foreach (var (name, content) in files)
            {
                if (content == null) File.Delete(Path.Combine(PluginFolder, name));
                else File.WriteAllText(Path.Combine(PluginFolder, name), content);
            }
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            Host.Load(PluginFolder);
        }

        /// <summary>Custom ofs and chime clips, streamer-safe mode off, a body at the origin, a camera, and F9.</summary>
        protected void StartChase(string config = "")
        {
            Start("[Audio]\nStreamerSafeMode = false\n" + config, ("ofs.wav", Wav), ("windchime5.wav", Wav), ("windchime4.wav", Wav));
            Run("player 0 0 0", "camera 0 10 -20", "frames 1", "key F9", "frames 1");
        }

        protected static void Run(params string[] commands)
        {
            foreach (string command in commands) Host.Run(command);
        }

        /// <summary>Places the player the given distance along x from the Umbrella Man, at his height.</summary>
        protected static void PlaceBeside(float distance)
        {
            Vector3 at = Umbrella.transform.position;
            Run(FormattableString.Invariant($"player {at.x + distance} {at.y} {at.z}"));
        }

        protected string[] AudioLines => Printed.Split('\n').Where(l => l.StartsWith("[Audio] ")).Select(l => l.Substring(8).Trim()).ToArray();

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_home);
            Directory.Delete(_dir, true);
        }
    }
}
