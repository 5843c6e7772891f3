// A small working replacement for the settings-menu mod RiskOfOptions, which is not to be had here:
// it keeps the plugin's settings page (description, icon, options in order) for the host to show,
// and each option shows and sets its config entry. Own code, written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Events;

namespace RiskOfOptions
{
    /// <summary>
    /// All options go on one shared page here. RiskOfOptions keeps a page per mod, found from the
    /// calling assembly, and builds the settings menu from it.
    /// </summary>
    public static class ModSettingsManager
    {
        public static string description;
        public static Sprite icon;
        public static readonly List<BaseOption> options = new List<BaseOption>();

        public static void SetModDescription(string desc) => description = desc;
        public static void SetModIcon(Sprite iconSprite) => icon = iconSprite;
        public static void AddOption(BaseOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min;
        public float max;
        public string FormatString;
    }

    public class IntFieldConfig
    {
        public int Min;
        public int Max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string Name { get; protected set; }
    }

    /// <summary>An option over a config entry, set within its min and max where it has them.</summary>
    public abstract class ConfigOption : BaseOption
    {
        private readonly ConfigEntryBase _entry;
        private readonly double? _min;
        private readonly double? _max;
        private readonly string _format;

        protected ConfigOption(ConfigEntryBase entry, double? min = null, double? max = null, string format = null)
        {
            _entry = entry;
            _min = min;
            _max = max;
            _format = format;
            Name = entry.Key;
        }

        public void Set(string text)
        {
            if (_min.HasValue)
                text = Math.Max(_min.Value, Math.Min(_max.Value, double.Parse(text, CultureInfo.InvariantCulture))).ToString(CultureInfo.InvariantCulture);
            _entry.SetSerializedValue(text);
        }

        public override string ToString()
        {
            string value = _format == null ? _entry.GetSerializedValue() : string.Format(CultureInfo.InvariantCulture, _format, _entry.BoxedValue);
            string range = _min.HasValue ? string.Format(CultureInfo.InvariantCulture, " ({0:0.######} to {1:0.######})", _min, _max) : "";
            return $"[{_entry.Section}] {Name} = {value}{range}: {_entry.Description.Description}";
        }
    }

    public class CheckBoxOption : ConfigOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class KeyBindOption : ConfigOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry) { }
    }

    public class SliderOption : ConfigOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config.min, config.max, config.FormatString) { }
    }

    public class IntFieldOption : ConfigOption
    {
        public IntFieldOption(ConfigEntry<int> configEntry, IntFieldConfig config) : base(configEntry, config.Min, config.Max) { }
    }

    public class GenericButtonOption : BaseOption
    {
        private readonly string _category;
        private readonly string _description;
        private readonly string _buttonText;
        private readonly UnityAction _onButtonPressed;

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            Name = name;
            _category = category;
            _description = description;
            _buttonText = buttonText;
            _onButtonPressed = onButtonPressed;
        }

        public void Press() => _onButtonPressed();

        public override string ToString() => $"[{_category}] {Name} [{_buttonText}]: {_description}";
    }
}
