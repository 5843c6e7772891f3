/*
 * Runs two independent effects from one plugin. A sprite-sheet skeleton is rolled for on a timer,
 * or started by key or button, and runs once across a screen-space overlay while a riff plays. An
 * Umbrella Man billboard quad spawns a configured time into each stage, chases the local player at
 * a speed that rises every 30 seconds, and deals damage flagged non-lethal on contact. Awake binds
 * config, loads textures and audio from the plugin folder, builds the canvas and quad, registers
 * menu options and hooks scene and teleporter events; Update then drives both effects each frame
 * through shared state flags. Custom audio loads asynchronously, so until a clip arrives playback
 * falls back to a synthesized riff.
 */
using BepInEx;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Reflection;
using System.IO;
using System;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using RoR2;

namespace RareSkeletonMod
{
    /// <summary>
    /// Plugin entry point registered with BepInEx; the hard dependency means the loader will not
    /// load it without the options library that SetupRiskOfOptions calls into.
    /// </summary>
    [BepInPlugin("com.custom.rareskeleton", "Rare Skeleton Runner", "1.1.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    public class RareSkeletonPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Denominator of the spawn roll: Random.Range(0, X) for ints excludes X, so a run starts
        /// only when it returns 0, a 1-in-X chance per check.
        /// </summary>
        private ConfigEntry<int> _oneInXChance;
        /// <summary>
        /// Seconds between rolls, counted in unscaled time and only while no run is in progress.
        /// </summary>
        private ConfigEntry<float> _checkIntervalSeconds;
        private ConfigEntry<KeyboardShortcut> _testTriggerKey;
        private ConfigEntry<float> _runSpeed;
        private ConfigEntry<float> _animationFPS;
        private ConfigEntry<float> _spriteScale;
        private ConfigEntry<bool> _streamerSafeMode;
        private ConfigEntry<bool> _useAltAudio;
        private ConfigEntry<float> _riffVolume;

        // Umbrella Man Settings
        private ConfigEntry<bool> _umbrellaEnabled;
        private ConfigEntry<float> _umbrellaSpawnMinutes;
        private ConfigEntry<float> _umbrellaStartSpeedPercent;
        private ConfigEntry<float> _umbrellaSpeedStepPercent;
        private ConfigEntry<float> _umbrellaHitDamage;
        private ConfigEntry<float> _umbrellaSpriteHeight;
        private ConfigEntry<KeyboardShortcut> _testUmbrellaKey;

        /// <summary>
        /// Animation frames cut from skeleton.png; stays null if that file is missing, which keeps
        /// the skeleton branch in Update switched off.
        /// </summary>
        private Sprite[] _frames;
        private Sprite _modIconSprite;
        private Image _skeletonImage;
        private RectTransform _rectTransform;
        private Canvas _canvas;
        /// <summary>
        /// One shared source on a persistent object; every clip goes through PlayOneShot, so
        /// overlapping sounds do not stop each other.
        /// </summary>
        private AudioSource _audioSource;

        /// <summary>
        /// The synthesized clip is built in Awake; the file-based clips below stay null until their
        /// asynchronous load finishes, or for good if the file is absent or fails to load.
        /// </summary>
        private AudioClip _streamerSafeClip;
        private AudioClip _primaryRiffClip;
        private AudioClip _altRiffClip;
        private AudioClip _ofsClip;
        private AudioClip _nearChimeClip;
        private AudioClip _hitChimeClip;

        /// <summary>
        /// Skeleton run state; _direction is +1 for left-to-right and -1 for right-to-left and
        /// doubles as the sign of the sprite's horizontal scale.
        /// </summary>
        private float _checkTimer;
        private float _animTimer;
        private int _currentFrame;
        private bool _isRunning;
        private int _direction = 1;

        // Umbrella Man State
        private GameObject _umbrellaObj;
        private Material _umbrellaMat;
        /// <summary>
        /// Width divided by height of umbrella.png, used to keep the quad's proportions when its
        /// height comes from config; 1 when no texture loads.
        /// </summary>
        private float _aspectRatio = 1.0f;
        private bool _umbrellaActive = false;
        /// <summary>
        /// Keeps the proximity chime to one play per chase; cleared only by SpawnUmbrellaMan.
        /// </summary>
        private bool _playedNearChimeThisChase = false;
        /// <summary>
        /// Scaled seconds accumulated on the current stage toward the spawn delay; reset by each
        /// scene load.
        /// </summary>
        private float _stageElapsedTimer = 0f;
        private float _umbrellaChaseElapsed = 0f;
        /// <summary>
        /// Seconds left before another contact may deal damage; set to 1.5 after each hit.
        /// </summary>
        private float _umbrellaHitCooldown = 0f;
        /// <summary>
        /// Blocks the timed spawn for the rest of the stage once it has fired or the teleporter has
        /// started charging; manual spawns leave it untouched.
        /// </summary>
        private bool _spawnedThisStage = false;
        /// <summary>
        /// Set when the current scene name contains "moon"; while true the stalker is kept
        /// despawned.
        /// </summary>
        private bool _isCommencement = false;
        /// <summary>
        /// Distance in world units at or under which the near chime plays.
        /// </summary>
        private const float ProximityRadius = 18f;

        private void Awake()
        {
            // Config is bound first because the loaders and option registration below read these
            // entries.
            BindConfigSettings();

            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string filePath = Path.Combine(folder, "skeleton.png");
            string modIconPath = Path.Combine(folder, "icon.png");
            string umbrellaPath = Path.Combine(folder, "umbrella.png");

            if (File.Exists(modIconPath))
                _modIconSprite = LoadSingleSprite(modIconPath);

            // Without the sprite sheet, setup stops here: no canvas, audio, quad, options menu or
            // event hooks are created. Update still runs, but the skeleton branch sees null frames
            // and umbrella spawns return early because the quad is null.
            if (!File.Exists(filePath))
            {
                Logger.LogError("[RareSkeleton] Could not find skeleton.png at: " + filePath);
                return;
            }

            // Order matters: SetupCanvas assigns _frames[0] to the image and SetupRiskOfOptions
            // can fall back to that frame as the mod icon, so the sheet must be cut first.
            LoadSpritesheet(filePath);
            SetupCanvas();
            SetupAudio(folder);
            SetupUmbrellaVisual(umbrellaPath);
            SetupRiskOfOptions();

            SceneManager.sceneLoaded += OnSceneLoaded;
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterBeginCharging;
            // sceneLoaded does not fire for the scene already open when the plugin wakes, so the
            // Commencement flag is computed for it directly.
            CheckCurrentScene(SceneManager.GetActiveScene().name);

            Logger.LogInfo("[RareSkeleton] Loaded successfully! Watching for skeletons and Umbrella Men...");
        }

        /// <summary>
        /// Unhooks the static events so the destroyed plugin is not called back, and destroys the
        /// persistent quad; the canvas and audio objects are not touched here.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= OnTeleporterBeginCharging;
            if (_umbrellaObj != null) Destroy(_umbrellaObj);
        }

        /// <summary>
        /// Called when a teleporter starts charging. Ends a running chase with the despawn sound
        /// and marks the stage as spawned so the timer cannot bring the stalker back later on this
        /// stage.
        /// </summary>
        private void OnTeleporterBeginCharging(TeleporterInteraction teleporter)
        {
            if (_umbrellaActive)
            {
                DespawnUmbrellaMan(true);
                Logger.LogInfo("[RareSkeleton] Teleporter boss activated — Umbrella Man despawned.");
            }
            _spawnedThisStage = true;
        }

        /// <summary>
        /// Each scene load starts the stage fresh: the spawn timer and once-per-stage flag reset,
        /// and any chase ends with playOfs false so no sound plays over the transition.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _stageElapsedTimer = 0f;
            _spawnedThisStage = false;
            DespawnUmbrellaMan(false);
            CheckCurrentScene(scene.name);
        }

        private void CheckCurrentScene(string sceneName)
        {
            // A null name becomes empty and so never matches; the test is a case-insensitive
            // substring check, so any scene whose name contains "moon" counts.
            string name = (sceneName ?? string.Empty).ToLowerInvariant();
            _isCommencement = name.Contains("moon");
        }

        private void BindConfigSettings()
        {
            // Each AcceptableValueRange makes BepInEx clamp out-of-range values. With the default
            // 3600 and a 1-second interval, a run starts on average once per 3600 checks, roughly
            // once an hour; at 1 it starts on every check.
            _oneInXChance = Config.Bind("Rarity", "OneInXChance", 3600,
                new ConfigDescription("The 1-in-X chance per check interval that the skeleton will appear (Range: 1 to 1,000,000).",
                new AcceptableValueRange<int>(1, 1000000)));

            _checkIntervalSeconds = Config.Bind("Rarity", "CheckIntervalSeconds", 1.0f,
                new ConfigDescription("How often (in seconds) the mod rolls the dice to spawn the skeleton.",
                new AcceptableValueRange<float>(0.1f, 60.0f)));

            _testTriggerKey = Config.Bind("Controls", "TriggerSkeletonKey", new KeyboardShortcut(KeyCode.F8),
                "Keybind to manually summon the skeleton across your screen at any time.");

            _testUmbrellaKey = Config.Bind("Controls", "TriggerUmbrellaKey", new KeyboardShortcut(KeyCode.F9),
                "Keybind to manually test-spawn the 3D Umbrella Man stalker.");

            _runSpeed = Config.Bind("Appearance", "RunSpeed", 250f,
                new ConfigDescription("How fast the skeleton moves across the screen (in pixels per second).",
                new AcceptableValueRange<float>(0f, 3000f)));

            _animationFPS = Config.Bind("Appearance", "AnimationFPS", 24f,
                new ConfigDescription("Frame rate of the skeleton's running animation.",
                new AcceptableValueRange<float>(1f, 60f)));

            _spriteScale = Config.Bind("Appearance", "SpriteScale", 4.5f,
                new ConfigDescription("Size multiplier for the skeleton sprite.",
                new AcceptableValueRange<float>(0.5f, 15f)));

            _streamerSafeMode = Config.Bind("Audio", "StreamerSafeMode", true,
                "When enabled, uses built-in copyright-free synthesized audio instead of external custom clips.");

            _useAltAudio = Config.Bind("Audio", "UseAltAudio", false,
                "If enabled, uses alt_riff.mp3 for the skeleton runner when available.");

            _riffVolume = Config.Bind("Audio", "RiffVolume", 0.8f,
                new ConfigDescription("Volume for mod audio clips (0.0 = muted, 1.0 = full volume).",
                new AcceptableValueRange<float>(0f, 1f)));

            _umbrellaEnabled = Config.Bind("Umbrella Man", "Enabled", true,
                "Toggle the 3D Umbrella Man stalker on or off (automatically skips Commencement and despawns when the Teleporter boss is activated).");

            // Stored in minutes and converted to seconds in UpdateUmbrellaStalker; 0 spawns the
            // stalker on the first frame a player body exists.
            _umbrellaSpawnMinutes = Config.Bind("Umbrella Man", "SpawnDelayMinutes", 5.0f,
                new ConfigDescription("Minutes after entering a stage before Umbrella Man spawns (0 = instant spawn on stage entry, 5 = default, 10 = 10 minutes).",
                new AcceptableValueRange<float>(0f, 10f)));

            // Both percentages multiply the player's current moveSpeed, so the stalker's speed
            // follows changes to the player's own speed.
            _umbrellaStartSpeedPercent = Config.Bind("Umbrella Man", "StartingMoveSpeedPercent", 10.0f,
                new ConfigDescription("Starting speed as a percentage of your player character's move speed (1% = barely moving, 10% = slow creep [default], 100% = full player speed).",
                new AcceptableValueRange<float>(1f, 100f)));

            _umbrellaSpeedStepPercent = Config.Bind("Umbrella Man", "SpeedAddedEvery30sPercent", 5.0f,
                new ConfigDescription("Percentage of player move speed added every 30 seconds (1% = gentle ramp, 10% = aggressive ramp).",
                new AcceptableValueRange<float>(1f, 10f)));

            // At 0 no damage is dealt, because ApplyUmbrellaHit deals damage only above zero; the
            // hit sound and push-back still happen.
            _umbrellaHitDamage = Config.Bind("Umbrella Man", "HitDamage", 75.0f,
                new ConfigDescription("Heavy damage dealt when the Umbrella Man catches you. Keep moving to dodge!",
                new AcceptableValueRange<float>(0f, 9999f)));

            _umbrellaSpriteHeight = Config.Bind("Umbrella Man", "SpriteHeight", 4.5f,
                new ConfigDescription("Height of the 3D Umbrella Man billboard in world units.",
                new AcceptableValueRange<float>(1f, 25f)));
        }

        /// <summary>
        /// Registers in-game menu entries for the config entries; slider bounds match the ranges
        /// bound in BindConfigSettings.
        /// </summary>
        private void SetupRiskOfOptions()
        {
            ModSettingsManager.SetModDescription("Rare skeleton runner + 3D Umbrella Man pursuit mod.");
            // Prefers icon.png and falls back to the first skeleton frame.
            if (_modIconSprite != null) ModSettingsManager.SetModIcon(_modIconSprite);
            else if (_frames != null && _frames.Length > 0) ModSettingsManager.SetModIcon(_frames[0]);

            ModSettingsManager.AddOption(new IntFieldOption(_oneInXChance, new IntFieldConfig { Min = 1, Max = 1000000 }));
            ModSettingsManager.AddOption(new SliderOption(_checkIntervalSeconds, new SliderConfig { min = 0.1f, max = 60f, FormatString = "{0:0.0}s" }));
            ModSettingsManager.AddOption(new KeyBindOption(_testTriggerKey));
            ModSettingsManager.AddOption(new KeyBindOption(_testUmbrellaKey));
            ModSettingsManager.AddOption(new SliderOption(_spriteScale, new SliderConfig { min = 0.5f, max = 15f, FormatString = "{0:0.0}x" }));
            ModSettingsManager.AddOption(new SliderOption(_runSpeed, new SliderConfig { min = 0f, max = 3000f, FormatString = "{0:0} px/s" }));
            ModSettingsManager.AddOption(new SliderOption(_animationFPS, new SliderConfig { min = 1f, max = 60f, FormatString = "{0:0} FPS" }));

            // The running check stops a second press from restarting a run mid-screen.
            ModSettingsManager.AddOption(new GenericButtonOption("Test Skeleton Run", "Appearance", "Summons the skeleton across your screen right now.", "Run!", delegate
            {
                if (!_isRunning)
                    StartSkeletonRun();
            }));

            ModSettingsManager.AddOption(new CheckBoxOption(_streamerSafeMode));
            ModSettingsManager.AddOption(new CheckBoxOption(_useAltAudio));
            ModSettingsManager.AddOption(new SliderOption(_riffVolume, new SliderConfig { min = 0f, max = 1f, FormatString = "{0:P0}" }));

            ModSettingsManager.AddOption(new CheckBoxOption(_umbrellaEnabled));
            ModSettingsManager.AddOption(new SliderOption(_umbrellaSpawnMinutes, new SliderConfig { min = 0f, max = 10f, FormatString = "{0:0.0} min" }));
            ModSettingsManager.AddOption(new SliderOption(_umbrellaStartSpeedPercent, new SliderConfig { min = 1f, max = 100f, FormatString = "{0:0}%" }));
            ModSettingsManager.AddOption(new SliderOption(_umbrellaSpeedStepPercent, new SliderConfig { min = 1f, max = 10f, FormatString = "+{0:0}%" }));
            ModSettingsManager.AddOption(new SliderOption(_umbrellaHitDamage, new SliderConfig { min = 0f, max = 9999f, FormatString = "{0:0}" }));
            ModSettingsManager.AddOption(new SliderOption(_umbrellaSpriteHeight, new SliderConfig { min = 1f, max = 25f, FormatString = "{0:0.0}m" }));

            // Calls SpawnUmbrellaMan directly, bypassing the enabled, Commencement and teleporter
            // checks; if any of those applies, the next UpdateUmbrellaStalker despawns it again.
            ModSettingsManager.AddOption(new GenericButtonOption("Spawn Umbrella Man", "Umbrella Man", "Spawns the Umbrella Man near you to test pursuit and audio.", "Spawn!", delegate
            {
                SpawnUmbrellaMan();
            }));
        }

        private void SetupAudio(string pluginFolder)
        {
            // Kept across scene loads so the source stays valid from stage to stage.
            GameObject audioGo = new GameObject("RareSkeletonAudio");
            UnityEngine.Object.DontDestroyOnLoad(audioGo);
            _audioSource = audioGo.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;

            _streamerSafeClip = GenerateStreamerSafeRiff();

            // Only the first existing file in this order is loaded, so riff.mp3 takes precedence
            // over riff.wav and riff.ogg.
            string[] primaryCandidates = { "riff.mp3", "riff.wav", "riff.ogg" };
            foreach (string name in primaryCandidates)
            {
                string path = Path.Combine(pluginFolder, name);
                if (File.Exists(path))
                {
                    // The lambda stores the clip when the coroutine finishes; until then
                    // PlaySelectedAudio treats the primary clip as missing.
                    StartCoroutine(LoadAudioFile(path, (clip) => _primaryRiffClip = clip));
                    break;
                }
            }

            string altPath = Path.Combine(pluginFolder, "alt_riff.mp3");
            if (File.Exists(altPath))
                StartCoroutine(LoadAudioFile(altPath, (clip) => _altRiffClip = clip));

            // Umbrella Man audio clips
            FindAndLoadAudio(pluginFolder, new[] { "ofs.wav", "ofs.mp3", "ofs.ogg" }, (c) => _ofsClip = c);
            FindAndLoadAudio(pluginFolder, new[] { "windchime5.mp3", "windchime5-wav.mp3", "windchime5.wav" }, (c) => _nearChimeClip = c);
            FindAndLoadAudio(pluginFolder, new[] { "windchime4.mp3", "windchime4-wav.mp3", "windchime4.wav" }, (c) => _hitChimeClip = c);
        }

        /// <summary>
        /// Starts loading the first candidate that exists and stops; if none exists the target
        /// field stays null and the playback code falls back to the synthesized riff.
        /// </summary>
        private void FindAndLoadAudio(string folder, string[] candidates, Action<AudioClip> assign)
        {
            foreach (var name in candidates)
            {
                string path = Path.Combine(folder, name);
                if (File.Exists(path))
                {
                    StartCoroutine(LoadAudioFile(path, assign));
                    return;
                }
            }
        }

        // -------------------------
        // UMBRELLA MAN 3D SETUP
        // -------------------------
        private void SetupUmbrellaVisual(string umbrellaPath)
        {
            // Create a 3D billboard quad using Unity primitives
            _umbrellaObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Builds the stalker once as a persistent hidden quad that SpawnUmbrellaMan later
            // moves and shows; the same object is reused for every chase and stage.
            _umbrellaObj.name = "UmbrellaManStalker";
            DontDestroyOnLoad(_umbrellaObj);

            // Remove physical collider so the player doesn't bump into it / trap themselves
            Collider col = _umbrellaObj.GetComponent<Collider>();
            if (col != null) Destroy(col);

            // Set up a cutout shader, falling back to the default sprite shader
            Shader billboardShader = Shader.Find("Unlit/Transparent Cutout");
            if (billboardShader == null) billboardShader = Shader.Find("Sprites/Default");

            _umbrellaMat = new Material(billboardShader);
            // The HasProperty guards keep this working whichever of the two shaders was found.
            if (_umbrellaMat.HasProperty("_Cutoff"))
            {
                // In a cutout shader, pixels with alpha below 0.1 are discarded, giving hard edges
                // instead of blended transparency.
                _umbrellaMat.SetFloat("_Cutoff", 0.1f);
            }
            if (_umbrellaMat.HasProperty("_Cull"))
            {
                // Culling off draws the quad from both sides, so it stays visible whichever face
                // ends up toward the camera.
                _umbrellaMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }

            if (File.Exists(umbrellaPath))
            {
                byte[] fileData = File.ReadAllBytes(umbrellaPath);
                // LoadImage replaces the 2x2 starting size with the image's real dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Load assets preserving native alpha channel
                ImageConversion.LoadImage(tex, fileData);
                // Point filtering keeps pixel art sharp when the quad is scaled up; clamping stops
                // edge pixels from wrapping to the opposite side.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;

                _umbrellaMat.mainTexture = tex;
                // Example: a 256x512 image gives 0.5, so a quad 4.5 units high is 2.25 units wide.
                _aspectRatio = tex.height > 0 ? (float)tex.width / tex.height : 1.0f;
                Logger.LogInfo($"[RareSkeleton] Loaded umbrella.png ({tex.width}x{tex.height})");
            }
            else
            {
                Logger.LogWarning("[RareSkeleton] Could not find umbrella.png at: " + umbrellaPath);
                // Without a texture the quad renders as a plain white rectangle.
                _umbrellaMat.color = Color.white;
            }

            MeshRenderer rend = _umbrellaObj.GetComponent<MeshRenderer>();
            rend.material = _umbrellaMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            _umbrellaObj.SetActive(false);
        }

        /// <summary>
        /// Builds a short mono clip in code, so streamer-safe mode needs no audio file. Five notes
        /// are laid end to end, each followed by a silent gap; each note is a sine at its frequency
        /// plus a 0.35-weight sine at twice that frequency.
        /// </summary>
        private AudioClip GenerateStreamerSafeRiff()
        {
            int sampleRate = 44100;
            float[] notes = { 146.83f, 196.00f, 174.61f, 146.83f, 146.83f };
            float[] durations = { 0.16f, 0.16f, 0.16f, 0.16f, 0.42f };
            float[] gaps = { 0.04f, 0.04f, 0.04f, 0.06f, 0.05f };

            float totalDuration = 0f;
            // Note durations sum to 1.06 s and gaps to 0.23 s, so the clip is 1.29 s long, roughly
            // 56,900 samples at 44.1 kHz.
            for (int i = 0; i < notes.Length; i++) totalDuration += durations[i] + gaps[i];

            int totalSamples = Mathf.CeilToInt(totalDuration * sampleRate);
            float[] samples = new float[totalSamples];

            int offset = 0;
            for (int i = 0; i < notes.Length; i++)
            {
                int noteSamples = Mathf.CeilToInt(durations[i] * sampleRate);
                int gapSamples = Mathf.CeilToInt(gaps[i] * sampleRate);
                float freq = notes[i];

                for (int s = 0; s < noteSamples; s++)
                {
                    // Rounding each note and gap up separately can run past the buffer sized from
                    // the rounded total, so writes stop at its end.
                    if (offset + s >= totalSamples) break;
                    float localTime = (float)s / sampleRate;
                    float progress = (float)s / noteSamples;
                    // The first factor rises linearly over the first 1/15 of the note; the second
                    // decays from 1 to 0.3 by the note's end. At progress 0.5 the envelope is 1 ×
                    // 0.65 = 0.65.
                    float envelope = Mathf.Min(1f, progress * 15f) * (1f - (progress * 0.7f));
                    float tone = Mathf.Sin(2f * Mathf.PI * freq * localTime);
                    float octave = Mathf.Sin(2f * Mathf.PI * freq * 2 * localTime) * 0.35f;
                    // Since both sines and the envelope are at most 1, a sample's magnitude peaks
                    // at (1 + 0.35) × 0.45 ≈ 0.61.
                    samples[offset + s] = Mathf.Clamp((tone + octave) * envelope * 0.45f, -1f, 1f);
                }
                // Gap samples are skipped, not written, and keep the array's default of zero,
                // which is silence.
                offset += noteSamples + gapSamples;
            }

            // Created as a non-streamed one-channel clip, then filled from the sample buffer in
            // one call.
            AudioClip clip = AudioClip.Create("StreamerSafeRiff", totalSamples, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Coroutine that loads one local audio file and hands the clip to onLoaded. The type comes
        /// from the extension: .wav and .ogg are mapped, anything else, .mp3 included, is decoded
        /// as MPEG.
        /// </summary>
        private IEnumerator LoadAudioFile(string path, Action<AudioClip> onLoaded)
        {
            AudioType type = AudioType.MPEG;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav") type = AudioType.WAV;
            else if (ext == ".ogg") type = AudioType.OGGVORBIS;

            string fileUrl = new Uri(path).AbsoluteUri;

            using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip(fileUrl, type))
            {
                // Yields until the request completes, so the callback runs on a later frame than
                // the one that started the load.
                yield return uwr.SendWebRequest();
                if (uwr.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(uwr);
                    if (clip != null)
                    {
                        clip.name = Path.GetFileName(path);
                        // On failure or a null clip the callback is not invoked, leaving the
                        // caller's field null.
                        onLoaded?.Invoke(clip);
                        Logger.LogInfo("[RareSkeleton] Loaded custom audio: " + clip.name);
                    }
                }
                else
                {
                    Logger.LogWarning("[RareSkeleton] Failed to load audio at " + path + ": " + uwr.error);
                }
            }
        }

        /// <summary>
        /// Uses the whole texture as one sprite with a centered pivot; here it serves only the mod
        /// icon.
        /// </summary>
        private Sprite LoadSingleSprite(string path)
        {
            byte[] fileData = File.ReadAllBytes(path);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, fileData);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Cuts skeleton.png as a 4x4 grid but keeps only the 14 listed cells, read left to right
        /// and top to bottom; column 3 of rows 0 and 3 is not used.
        /// </summary>
        private void LoadSpritesheet(string path)
        {
            byte[] fileData = File.ReadAllBytes(path);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, fileData);
            tex.filterMode = FilterMode.Point;

            int cols = 4;
            int rows = 4;
            float frameWidth = (float)tex.width / cols;
            float frameHeight = (float)tex.height / rows;

            Vector2Int[] frameCoords = {
                new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0),
                new Vector2Int(0, 1), new Vector2Int(1, 1), new Vector2Int(2, 1), new Vector2Int(3, 1),
                new Vector2Int(0, 2), new Vector2Int(1, 2), new Vector2Int(2, 2), new Vector2Int(3, 2),
                new Vector2Int(0, 3), new Vector2Int(1, 3), new Vector2Int(2, 3)
            };

            _frames = new Sprite[frameCoords.Length];
            for (int i = 0; i < frameCoords.Length; i++)
            {
                int col = frameCoords[i].x;
                int row = frameCoords[i].y;
                float x = col * frameWidth;
                // Texture rects count y from the bottom, so the row index is flipped. Example: a
                // 512x512 sheet gives 128x128 cells, and cell (1, 2) maps to x = 128, y = (4 - 1 -
                // 2) × 128 = 128.
                float y = (rows - 1 - row) * frameHeight;
                Rect rect = new Rect(x, y, frameWidth, frameHeight);
                _frames[i] = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f));
            }
        }

        private void SetupCanvas()
        {
            GameObject canvasGo = new GameObject("RareSkeletonCanvas");
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);

            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the largest sorting order a canvas accepts, placing this overlay above
            // canvases with lower orders.
            _canvas.sortingOrder = 32767;

            GameObject imgGo = new GameObject("SkeletonRunner");
            imgGo.transform.SetParent(canvasGo.transform, false);

            _skeletonImage = imgGo.AddComponent<Image>();
            // Not a raycast target, so the runner does not block clicks on UI beneath it.
            _skeletonImage.raycastTarget = false;
            _skeletonImage.sprite = _frames[0];
            _skeletonImage.enabled = false;

            _rectTransform = imgGo.GetComponent<RectTransform>();
            UpdateSpriteSize();
        }

        /// <summary>
        /// Sizes the image to one frame's pixel size times the scale setting; a 128-pixel frame at
        /// 4.5 becomes 576 pixels. Called at each run start, so slider changes apply from the next
        /// run.
        /// </summary>
        private void UpdateSpriteSize()
        {
            if (_frames != null && _frames.Length > 0 && _rectTransform != null)
            {
                float scale = _spriteScale.Value;
                _rectTransform.sizeDelta = new Vector2(_frames[0].rect.width * scale, _frames[0].rect.height * scale);
            }
        }

        /// <summary>
        /// Skeleton timing uses unscaled time, so rolls and runs continue when the game's time
        /// scale changes or is zero; the umbrella logic after it uses scaled time and runs each
        /// frame regardless of the skeleton.
        /// </summary>
        private void Update()
        {
            if (_frames != null && _skeletonImage != null)
            {
                if (_testTriggerKey.Value.IsDown() && !_isRunning)
                    StartSkeletonRun();

                if (!_isRunning)
                {
                    // The roll timer advances only while no run is active, so runs cannot overlap.
                    _checkTimer += Time.unscaledDeltaTime;
                    if (_checkTimer >= _checkIntervalSeconds.Value)
                    {
                        // Reset to zero rather than reduced by the interval, so any overshoot past
                        // the interval is dropped.
                        _checkTimer = 0f;
                        if (UnityEngine.Random.Range(0, _oneInXChance.Value) == 0)
                            StartSkeletonRun();
                    }
                }
                else
                {
                    AnimateAndMove();
                }
            }

            // Umbrella Manual Debug Spawn Hook
            if (_testUmbrellaKey.Value.IsDown())
                SpawnUmbrellaMan();

            UpdateUmbrellaStalker();
        }

        // -------------------------
        // UMBRELLA STALKER LOGIC
        // -------------------------
        private CharacterBody GetLocalPlayerBody()
        {
            // Returns the first local user's cached body, or null when there is no local user or
            // it has no body; every umbrella step waits on a non-null result.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user != null && user.cachedBody != null) return user.cachedBody;
            return null;
        }

        /// <summary>
        /// True while the stage's teleporter is charging or already charged; with no teleporter
        /// instance it returns false.
        /// </summary>
        private bool IsTeleporterActive()
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            return tp != null && (tp.isCharging || tp.isCharged);
        }

        /// <summary>
        /// Per-frame driver of the stalker: first the conditions that force it away, then the spawn
        /// countdown while inactive, then pursuit, chime and contact while active.
        /// </summary>
        private void UpdateUmbrellaStalker()
        {
            // Skip completely on Commencement, when Teleporter boss charges, or manually disabled
            if (!_umbrellaEnabled.Value || _isCommencement || IsTeleporterActive())
            {
                // The despawn sound plays only on the first such frame, since DespawnUmbrellaMan
                // clears the active flag.
                if (_umbrellaActive) DespawnUmbrellaMan(true);
                return;
            }

            CharacterBody player = GetLocalPlayerBody();
            // Without a player body nothing advances, including the spawn countdown.
            if (player == null) return;

            if (!_umbrellaActive)
            {
                // Spawn Timer Logic
                if (!_spawnedThisStage)
                {
                    // The default 5 minutes gives 300 seconds. The comparison runs before the
                    // timer grows, so a delay of 0 spawns on the first frame that reaches this
                    // point.
                    float spawnDelay = _umbrellaSpawnMinutes.Value * 60f;
                    if (_stageElapsedTimer >= spawnDelay)
                    {
                        // Set before spawning, so the timed spawn is spent for this stage even if
                        // SpawnUmbrellaMan returns early.
                        _spawnedThisStage = true;
                        SpawnUmbrellaMan();
                    }
                    else
                    {
                        _stageElapsedTimer += Time.deltaTime;
                    }
                }
                return;
            }

            // Update Umbrella Stalker State
            if (_umbrellaObj == null) return;

            // Both counters use scaled time, so the speed ramp and the hit cooldown pause with the
            // game.
            _umbrellaChaseElapsed += Time.deltaTime;
            if (_umbrellaHitCooldown > 0f) _umbrellaHitCooldown -= Time.deltaTime;

            // Dynamic Player-Percentage Speed Ramp:
            int stepsCompleted = Mathf.FloorToInt(_umbrellaChaseElapsed / 30f);
            // The percentage grows by one step per completed 30 seconds. Example: start 10%, step
            // 5%, 75 s elapsed gives 2 steps and 20%; with a player moveSpeed of 7 that is 1.4
            // units per second, and moveSpeed is floored at 1 before multiplying.
            float currentPercent = _umbrellaStartSpeedPercent.Value + (_umbrellaSpeedStepPercent.Value * stepsCompleted);

            // Calculate actual dynamic speed based on your character's current move speed stat
            float dynamicSpeed = Mathf.Max(1.0f, player.moveSpeed) * (currentPercent / 100f);

            float desiredScaleY = _umbrellaSpriteHeight.Value;
            float desiredScaleX = desiredScaleY * _aspectRatio;
            // Scale is reapplied every frame, so changing the height setting resizes the quad
            // mid-chase.
            _umbrellaObj.transform.localScale = new Vector3(desiredScaleX, desiredScaleY, 1f);

            Vector3 playerPos = player.corePosition;
            Vector3 currentPos = _umbrellaObj.transform.position;
            Vector3 delta = playerPos - currentPos;
            // The distance is measured before this frame's move, and the chime and contact checks
            // below use that pre-move value.
            float dist = delta.magnitude;

            // Move toward the player
            if (dist > 0.01f)
            {
                Vector3 dir = delta / dist;
                // Moves speed × deltaTime along the unit direction in full 3D, vertical included,
                // straight at the player's core position.
                _umbrellaObj.transform.position = currentPos + (dir * dynamicSpeed * Time.deltaTime);
            }

            // Face billboard toward camera
            Camera cam = Camera.main;
            if (cam != null)
            {
                // LookAt points the quad's forward axis at the camera, and the 180° turn about Y
                // swaps which face is toward it.
                _umbrellaObj.transform.LookAt(cam.transform.position, Vector3.up);
                _umbrellaObj.transform.Rotate(0f, 180f, 0f);
            }

            // Proximity chime check
            if (!_playedNearChimeThisChase && dist <= ProximityRadius)
            {
                // Marked before playing, so the chime is attempted once per chase even when volume
                // is 0 or no clip exists.
                _playedNearChimeThisChase = true;
                if (_audioSource != null && _riffVolume.Value > 0f)
                {
                    // Streamer-safe mode uses the synthesized riff; otherwise the chime file plays
                    // if it has loaded, else the synthesized riff.
                    AudioClip clipToPlay = (!_streamerSafeMode.Value) ? (_nearChimeClip ?? _streamerSafeClip) : _streamerSafeClip;
                    if (clipToPlay != null)
                        _audioSource.PlayOneShot(clipToPlay, _riffVolume.Value);
                }
            }

            // Collision contact logic
            float collisionRadius = Mathf.Max(1.5f, desiredScaleX * 0.4f);
            // Contact radius is 40% of the quad's width but not below 1.5 units; a width of 2.25
            // gives 0.9, so 1.5 applies.
            if (dist <= collisionRadius && _umbrellaHitCooldown <= 0f)
            {
                // The cooldown is set before the hit, and the hit also shoves the stalker 12 units
                // back, so one contact does not deal damage on consecutive frames.
                _umbrellaHitCooldown = 1.5f;
                ApplyUmbrellaHit(player);
            }
        }

        /// <summary>
        /// Plays the spawn/despawn sound under the same volume and streamer-safe rules as the
        /// chimes.
        /// </summary>
        private void PlayOfsClip()
        {
            if (_audioSource != null && _riffVolume.Value > 0f)
            {
                AudioClip clipToPlay = (!_streamerSafeMode.Value) ? (_ofsClip ?? _streamerSafeClip) : _streamerSafeClip;
                if (clipToPlay != null)
                    _audioSource.PlayOneShot(clipToPlay, _riffVolume.Value);
            }
        }

        /// <summary>
        /// Starts or restarts a chase; calling it while a chase is active repositions the stalker
        /// and resets its ramp, chime and cooldown.
        /// </summary>
        private void SpawnUmbrellaMan()
        {
            CharacterBody player = GetLocalPlayerBody();
            if (player == null || _umbrellaObj == null) return;

            _umbrellaActive = true;
            _playedNearChimeThisChase = false;
            _umbrellaChaseElapsed = 0f;
            _umbrellaHitCooldown = 0f;

            // Picks a random point on a 42-unit circle around the player, 2.5 units above the
            // player's core height.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float spawnDist = 42f;
            Vector3 offset = new Vector3(Mathf.Cos(angle) * spawnDist, 2.5f, Mathf.Sin(angle) * spawnDist);
            Vector3 spawnPos = player.corePosition + offset;

            RaycastHit hit;
            // Casts down from 15 units above that point for up to 60 units against world geometry;
            // on a hit the quad's center is placed half its height above the ground so its bottom
            // edge sits there, otherwise the unadjusted point is kept.
            if (Physics.Raycast(spawnPos + Vector3.up * 15f, Vector3.down, out hit, 60f, LayerIndex.world.mask))
                spawnPos = hit.point + Vector3.up * (_umbrellaSpriteHeight.Value * 0.5f);

            _umbrellaObj.transform.position = spawnPos;
            _umbrellaObj.SetActive(true);
            PlayOfsClip();
        }

        /// <summary>
        /// Handles one contact: hit sound, then damage, then a push that moves the stalker, not the
        /// player.
        /// </summary>
        private void ApplyUmbrellaHit(CharacterBody playerBody)
        {
            if (_audioSource != null && _riffVolume.Value > 0f)
            {
                AudioClip clipToPlay = (!_streamerSafeMode.Value) ? (_hitChimeClip ?? _streamerSafeClip) : _streamerSafeClip;
                if (clipToPlay != null)
                    _audioSource.PlayOneShot(clipToPlay, _riffVolume.Value);
            }

            HealthComponent hc = playerBody.healthComponent;
            // Skipped when the player has no health component, is dead, or the damage setting is
            // 0.
            if (hc != null && hc.alive && _umbrellaHitDamage.Value > 0f)
            {
                // Flagged NonLethal with zero force and zero proc coefficient, and no attacker or
                // inflictor is set.
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = null,
                    inflictor = null,
                    damage = _umbrellaHitDamage.Value,
                    position = playerBody.corePosition,
                    force = Vector3.zero,
                    procCoefficient = 0f,
                    damageType = DamageType.NonLethal,
                    crit = false
                };
                hc.TakeDamage(damageInfo);
            }

            // The push is horizontal: the vector from stalker to player with its height removed,
            // then applied in the opposite direction.
            Vector3 push = playerBody.corePosition - _umbrellaObj.transform.position;
            push.y = 0f;
            // When the two are under about 0.03 units apart horizontally no push happens, which
            // avoids normalizing a near-zero vector.
            if (push.sqrMagnitude > 0.001f)
                _umbrellaObj.transform.position -= push.normalized * 12f;
        }

        /// <summary>
        /// Hides the stalker and clears the active flag; the sound plays only if a chase was
        /// running and playOfs is true, so repeated calls stay silent. The once-per-stage flag is
        /// left unchanged.
        /// </summary>
        private void DespawnUmbrellaMan(bool playOfs = true)
        {
            bool wasActive = _umbrellaActive;
            _umbrellaActive = false;
            if (_umbrellaObj != null) _umbrellaObj.SetActive(false);
            if (wasActive && playOfs) PlayOfsClip();
        }

        /// <summary>
        /// Resets the animation to frame 0, sizes and shows the image, plays the riff, then places
        /// the runner just off one side of the screen.
        /// </summary>
        private void StartSkeletonRun()
        {
            _isRunning = true;
            _currentFrame = 0;
            _animTimer = 0f;
            _skeletonImage.sprite = _frames[0];
            _skeletonImage.enabled = true;

            UpdateSpriteSize();
            PlaySelectedAudio();

            _direction = UnityEngine.Random.value > 0.5f ? 1 : -1;
            // A negative x scale mirrors the sprite so it faces its direction of travel.
            _rectTransform.localScale = new Vector3(_direction, 1f, 1f);

            float halfWidth = Screen.width / 2f;
            float spriteWidth = _rectTransform.sizeDelta.x;
            // Positions are relative to the canvas center in screen pixels; the center starts a
            // quarter sprite width past the edge, so a quarter of the sprite is already on screen.
            // Example: 1920-wide screen, 576-wide sprite, running right gives startX = −960 − 144
            // = −1104.
            float startX = _direction == 1 ? -halfWidth - (spriteWidth * 0.25f) : halfWidth + (spriteWidth * 0.25f);

            float halfHeight = Screen.height / 2f;
            float spriteHeight = _rectTransform.sizeDelta.y;
            // The random height keeps the whole sprite on screen as long as it is shorter than the
            // screen.
            float startY = UnityEngine.Random.Range(-(halfHeight - spriteHeight / 2f), (halfHeight - spriteHeight / 2f));

            _rectTransform.anchoredPosition = new Vector2(startX, startY);
        }

        /// <summary>
        /// Picks the skeleton clip: streamer-safe mode forces the synthesized riff; otherwise
        /// alt_riff if enabled and loaded, then the primary riff, then the synthesized riff. Volume
        /// 0 skips playback.
        /// </summary>
        private void PlaySelectedAudio()
        {
            if (_audioSource == null || _riffVolume.Value <= 0f) return;

            AudioClip clipToPlay = null;
            if (_streamerSafeMode.Value)
                clipToPlay = _streamerSafeClip;
            else if (_useAltAudio.Value && _altRiffClip != null)
                clipToPlay = _altRiffClip;
            else if (_primaryRiffClip != null)
                clipToPlay = _primaryRiffClip;
            else
                clipToPlay = _streamerSafeClip;

            if (clipToPlay != null) _audioSource.PlayOneShot(clipToPlay, _riffVolume.Value);
        }

        private void AnimateAndMove()
        {
            // Unscaled time, so the run keeps its pace when game time is slowed or stopped.
            _animTimer += Time.unscaledDeltaTime;
            // The frames loop until the run ends a full sprite width past the far screen edge.
            if (_animTimer >= (1f / _animationFPS.Value))
            {
                // Resetting to zero drops the leftover time, so each frame shows for at least
                // 1/FPS seconds, about 41.7 ms at 24 FPS.
                _animTimer = 0f;
                _currentFrame++;
                if (_currentFrame >= _frames.Length)
                    _currentFrame = 0;
                _skeletonImage.sprite = _frames[_currentFrame];
            }

            Vector2 pos = _rectTransform.anchoredPosition;
            pos.x += _runSpeed.Value * _direction * Time.unscaledDeltaTime;
            _rectTransform.anchoredPosition = pos;

            float halfWidth = Screen.width / 2f;
            float spriteWidth = _rectTransform.sizeDelta.x;
            // Example: 1920-wide screen, 576-wide sprite at 250 px/s travels from −1104 to past
            // 1536, 2640 px, about 10.6 seconds.
            if ((_direction == 1 && pos.x > (halfWidth + spriteWidth)) || (_direction == -1 && pos.x < (-halfWidth - spriteWidth)))
            {
                _isRunning = false;
                _skeletonImage.enabled = false;
            }
        }
    }
}
