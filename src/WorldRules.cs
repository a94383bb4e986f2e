/*
 * Finds every tagged setting in the loaded plugins' configurations and wraps each one as a rule
 * that holds its codec and the reflected field behind its typed value. Each public method first
 * turns an entry into its rule, then hands it to the book, and gives false or null for an entry
 * that is not a rule. Apply must run first: it stores the log and patches ConfigFile.Save with a
 * prefix and a finalizer. The prefix writes each held global value into the field while the file
 * is written, and the finalizer puts the world's value back. If patching fails, scanning stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SoldeZo.Core;

namespace SoldeZo {
    // A configuration value tagged as a world rule can be set by a world while it is in
    // play; leaving the world gives each one back its global value. The book decides what
    // the world set; this reads, writes and saves the configuration.
    public static class WorldRules {
        // Settings carry this tag to be world rules.
        public const string Tag = "ModManager.WorldRule";

        // A scan this early finds nothing, because the mods have not loaded. The list is
        // put together again whenever a world starts or the list is asked for, and once
        // when a setting is first looked at.
        private static volatile bool _isScanned;

        // Forwarded from the book, which owns it.
        public static event Action<string, int?> WorldValueChanged {
            add => Book.WorldValueChanged += value;
            remove => Book.WorldValueChanged -= value;
        }

        public static bool InWorld => Book.InWorld;

        /// <summary>
        /// A forced scan comes first, so settings from plugins loaded since the last scan are
        /// included; the list returned is a copy taken under the gate.
        /// </summary>
        public static IReadOnlyList<ConfigEntryBase> All() {
            Scan(force: true);
            lock (Gate) {
                return Found.Keys.ToList();
            }
        }

        /// <summary>
        /// A null entry, an untagged entry and a refused entry all give false; the first call of
        /// any lookup runs the one unforced scan.
        /// </summary>
        public static bool IsRule(ConfigEntryBase entry) => RuleOfScanned(entry) != null;

        public static string IdOf(ConfigEntryBase entry) => RuleOfScanned(entry)?.Id;

        /// <summary>
        /// Rescans so that late plugins' rules take part, copies the rules under the gate, and
        /// calls the book outside the gate; the number returned is whatever the book counts as set
        /// by this world.
        /// </summary>
        public static int Begin(IReadOnlyDictionary<string, int> worldValues) {
            // A null map throws before any scan or book call happens.
            if (worldValues == null) throw new ArgumentNullException(nameof(worldValues));
            Scan(force: true);
            EntryRule[] rules;
            lock (Gate) {
                rules = Found.Values.ToArray();
            }
            var changed = Book.Begin(rules, worldValues);
            _log($"world rules: a world started, {changed} of {rules.Length} rules set by it");
            return changed;
        }

        public static void End() {
            Book.End();
            _log("world rules: the world closed, every rule is back at global");
        }

        public static bool IsSetByWorld(ConfigEntryBase entry) {
            var rule = RuleOfScanned(entry);
            return rule != null && Book.IsSetByWorld(rule);
        }

        public static string GlobalValue(ConfigEntryBase entry) {
            var rule = RuleOfScanned(entry);
            return rule == null ? null : Book.GlobalOf(rule);
        }

        /// <summary>
        /// Gives false when the entry is no rule and when the book declines the value.
        /// </summary>
        public static bool SetWorld(ConfigEntryBase entry, string serialized) {
            var rule = RuleOfScanned(entry);
            return rule != null && Book.SetWorld(rule, serialized);
        }

        public static bool ClearWorld(ConfigEntryBase entry) {
            var rule = RuleOfScanned(entry);
            return rule != null && Book.ClearWorld(rule);
        }

        public static bool SetGlobal(ConfigEntryBase entry, string serialized) {
            var rule = RuleOfScanned(entry);
            if (rule == null) return false;
            // The entry's own file's Save is handed over, so any save made through it passes the
            // Save patch and writes global values.
            Book.SetGlobal(rule, serialized, entry.ConfigFile.Save);
            return true;
        }

        /// <summary>
        /// stored stays 0 when the entry is no rule; otherwise it holds the codec's result.
        /// </summary>
        public static bool TryEncode(ConfigEntryBase entry, string serialized, out int stored) {
            stored = 0;
            var rule = RuleOfScanned(entry);
            return rule != null && rule.Codec.TryEncode(serialized, out stored);
        }

        public static bool TryDecode(ConfigEntryBase entry, int stored, out string serialized) {
            // serialized is the empty string whenever the entry is no rule.
            serialized = "";
            var rule = RuleOfScanned(entry);
            return rule != null && rule.Codec.TryDecode(stored, out serialized);
        }

        // The plugin hands us its own harmony and its log.
        internal static void Apply(Harmony harmony, Action<string> log) {
            // The log is stored before patching, so the failure message below and every later scan
            // use the plugin's log rather than the no-op.
            _log = log;
            try {
                var save = AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save));
                harmony.Patch(save,
                    prefix: new HarmonyMethod(typeof(WorldRules), nameof(SavePrefix)),
                    finalizer: new HarmonyMethod(typeof(WorldRules), nameof(SaveFinalizer)));
                log("world rules: the cfg keeps global values while a world sets its own");
            }
            catch (Exception e) {
                log($"world rules: hooking ConfigFile.Save failed, so world rules are off: {e}");
                // Once set, every later Scan returns at once, so Found keeps only what it held
                // before.
                IsOff = true;
            }
        }

        private static bool IsOff { get; set; }

        // After the first scan this is a lookup on what the scans found.
        private static EntryRule RuleOfScanned(ConfigEntryBase entry) {
            if (entry == null) return null;
            // Unforced, so only the first lookup does a full scan; later lookups read Found.
            Scan();
            return RuleOf(entry);
        }

        private static EntryRule RuleOf(ConfigEntryBase entry) {
            lock (Gate) {
                return Found.TryGetValue(entry, out var rule) ? rule : null;
            }
        }

        private static void Scan(bool force = false) {
            // The flag is set before the loop runs, so an unforced call that arrives during a
            // running scan returns at once.
            if (IsOff || (!force && _isScanned)) return;
            _isScanned = true;
            // Every loaded plugin's own configuration is looked through for tagged settings.
            foreach (var info in IL2CPPChainloader.Instance.Plugins.Values.ToArray()) {
                // Plugins that are not BasePlugin, or that have no configuration, are skipped.
                var plugin = info.Instance as BasePlugin;
                var config = plugin?.Config;
                if (config == null) continue;
                foreach (var entry in config.Values.ToArray()) {
                    // Only string tags that equal Tag exactly (ordinal) count; tags of any other
                    // type are ignored.
                    var isTagged = entry.Description.Tags.Any(t => t is string s && s == Tag);
                    // A setting already found or refused is skipped, so a refusal is logged once.
                    lock (Gate) {
                        if (Found.ContainsKey(entry) || Refused.Contains(entry)) continue;
                    }
                    // Read without holding the gate: AcceptableValues can run whatever a
                    // plugin wrote into it.
                    if (isTagged) AddRule(info.Metadata.GUID, config, entry);
                }
            }
        }

        private static void AddRule(string guid, ConfigFile config, ConfigEntryBase entry) {
            // This form only appears in log lines; the rule's own Id below uses '|', so guid
            // "a.b", section "General", key "Speed" gives "a.b|General|Speed".
            var id = $"{guid} [{entry.Definition.Section}] {entry.Definition.Key}";
            // Only settings the live settings watch can be world rules.
            if (!LiveSettings.IsWatched(entry)) return;
            // A plugin may list the values it takes.
            var permitted = entry.Description.AcceptableValues is AcceptableValueList<string> list
                ? list.AcceptableValues
                : null;
            // Null means the setting type, together with the permitted values, has no codec, and
            // the entry is refused below.
            var codec = RuleCodec.For(entry.SettingType, permitted);
            // The field behind the entry's typed value.
            var field = entry.GetType().GetField("_typedValue",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            lock (Gate) {
                // Checked again under the gate, because another scan may have added or refused
                // this entry while the codec and field were being worked out.
                if (Found.ContainsKey(entry) || Refused.Contains(entry)) return;
                if (codec == null || field == null) {
                    Refused.Add(entry);
                    _log($"world rules: {id} is tagged but a {entry.SettingType.Name} setting cannot be a world rule");
                    return;
                }
                Found[entry] = new EntryRule($"{guid}|{entry.Definition.Section}|{entry.Definition.Key}",
                    entry, codec, field);
                // Add returns false for a file already listening, so each file gets exactly one
                // handler.
                if (Listening.Add(config)) {
                    // The handler fires for every setting in the file; OnChanged passes on only
                    // those that are rules.
                    config.SettingChanged += (_, args) => OnChanged(args.ChangedSetting);
                }
            }
        }

        private static void OnChanged(ConfigEntryBase entry) {
            var rule = RuleOf(entry);
            if (rule != null) Book.Changed(rule);
        }

        // Puts the global values in place while the cfg is written.
        private static void SavePrefix(ConfigFile __instance, out Swap[] __state) {
            // Set first because an out parameter must be assigned; the finalizer treats null as
            // nothing swapped.
            __state = null;
            var swapped = new List<Swap>();
            try {
                EntryRule[] rules;
                lock (Gate) {
                    // Only rules that belong to the file being saved are swapped.
                    rules = Found.Values.Where(rule => rule.Entry.ConfigFile == __instance).ToArray();
                }
                foreach (var rule in rules) {
                    // The value in play is kept so the finalizer can put it back.
                    var held = Book.HeldGlobal(rule);
                    // Null means the book holds no global value for this rule, so the field is
                    // left as it is.
                    if (held == null) continue;
                    // The raw field value is kept rather than its serialized form, so putting it
                    // back restores exactly the same object.
                    var inPlay = rule.Field.GetValue(rule.Entry);
                    // The held global is a serialized string and is converted to the setting's
                    // type before it goes into the field.
                    rule.Field.SetValue(rule.Entry, TomlTypeConverter.ConvertToValue(held, rule.Entry.SettingType));
                    swapped.Add(new Swap(rule, inPlay));
                }
            }
            catch (Exception e) {
                // Swaps already made stay in the list, so the finalizer still restores them even
                // after a failure partway through.
                _log($"world rules: keeping global values in {__instance.ConfigFilePath} failed: {e}");
            }
            __state = swapped.Count == 0 ? null : swapped.ToArray();
        }

        // Runs however Save ended: the world's values are there again whether it
        // succeeded or threw.
        private static Exception SaveFinalizer(Exception __exception, Swap[] __state) {
            // Returning the exception unchanged keeps Save's own outcome: a throw still reaches
            // the caller, and a success stays a success.
            if (__state == null) return __exception;
            foreach (var swap in __state) {
                try {
                    // Each restore has its own try, so one failure does not leave the remaining
                    // rules at their global value.
                    swap.Rule.Field.SetValue(swap.Rule.Entry, swap.InPlay);
                }
                catch (Exception e) {
                    _log($"world rules: putting {swap.Rule.Id} back after a cfg write failed: {e}");
                }
            }
            return __exception;
        }

        /// <summary>
        /// Shared with the rest of the toolkit; this class never replaces it.
        /// </summary>
        internal static readonly WorldRuleBook Book = new WorldRuleBook();

        /// <summary>
        /// Guards Found, Refused and Listening; the book and the plugins' code are always called
        /// outside it.
        /// </summary>
        private static readonly object Gate = new object();

        // Every rule found so far, and the tagged settings that cannot be rules, so the
        // next Scan can stop looking at them.
        private static readonly Dictionary<ConfigEntryBase, EntryRule> Found =
            new Dictionary<ConfigEntryBase, EntryRule>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Nothing in this class removes entries, so a refusal lasts as long as the process.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> Refused =
            new HashSet<ConfigEntryBase>(ReferenceEqualityComparer.Instance);

        // Which configuration files already have our handler.
        private static readonly HashSet<ConfigFile> Listening = new HashSet<ConfigFile>();

        /// <summary>
        /// Does nothing until Apply stores the plugin's log.
        /// </summary>
        private static Action<string> _log = _ => { };

        /// <summary>
        /// The face the book sees for one entry: its Id, and reads and writes in serialized form.
        /// </summary>
        private sealed class EntryRule : IRuleSetting {
            public EntryRule(string id, ConfigEntryBase entry, RuleCodec codec, System.Reflection.FieldInfo field) {
                Id = id;
                Entry = entry;
                Codec = codec;
                Field = field;
            }

            public string Id { get; }
            public ConfigEntryBase Entry { get; }
            public RuleCodec Codec { get; }
            // The field that holds the entry's typed value.
            public System.Reflection.FieldInfo Field { get; }

            public string Read() => Entry.GetSerializedValue();

            /// <summary>
            /// An exception never reaches the book; it is logged with the rule's id and the value
            /// that was tried.
            /// </summary>
            public void Write(string serialized) {
                try {
                    Entry.SetSerializedValue(serialized);
                }
                catch (Exception e) {
                    // If the typed setter objects, the entry keeps its old value.
                    _log($"world rules: setting {Id} to {serialized} failed: {e}");
                }
            }
        }

        // A world's value, put aside while the cfg is written.
        private sealed class Swap {
            /// <summary>
            /// Holds the world's value for a single rule from the prefix until the finalizer.
            /// </summary>
            public Swap(EntryRule rule, object inPlay) {
                Rule = rule;
                InPlay = inPlay;
            }
            public EntryRule Rule { get; }
            public object InPlay { get; }
        }
    }
}
