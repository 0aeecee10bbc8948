/*
 * Adds server-synced woodcutting tweaks through Harmony patches. Player axe hits on woodcutting
 * targets get their chop damage scaled per axe type, and slash damage is removed on stump-named
 * targets. Axe combos no longer reset on trees, and the local client shows a health overlay while
 * chopping. A chop hit also records a short-lived pending state in NextSwingLungeState. The next
 * eligible Attack.Start consumes that state and flags the attack, the AddRootMotion prefix then
 * zeroes horizontal motion for flagged attacks, and Attack.Stop clears the flag. Config edits on
 * disk are reloaded by a file watcher, which is debounced and ignores the plugin's own saves.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine.Rendering;
using BepInEx.Logging;
using UnityEngine;
using System;

namespace NoCapLumber
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class NoCapLumberPlugin : BaseUnityPlugin
    {
        internal const string ModName = "NoCapLumber";
        internal const string ModVersion = "1.0.5";
        internal const string Author = "zenritor";

        /// <summary>
        /// One identifier serves three roles: the Harmony instance id, the ConfigSync id and the
        /// base of the config file name.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Used only to check that the file still exists before a reload. The watcher itself is
        /// built from ConfigPath and ConfigFileName separately.
        /// </summary>
        private static string ConfigFileFullPath = Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

        private readonly Harmony _harmony = new Harmony(ModGUID);

        public static readonly ManualLogSource NoCapLumberLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// Both CurrentVersion and MinimumRequiredVersion are set to ModVersion, and ModRequired is
        /// on, so peers are checked against this exact version string.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = true };
        
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first watcher event always passes the one-second
        /// debounce in ReadConfigValues.
        /// </summary>
        private DateTime _lastConfigReloadTime;
        /// <summary>
        /// Set by MarkLocalConfigWrite; watcher events before this instant are treated as echoes of
        /// the plugin's own save.
        /// </summary>
        private DateTime _suppressWatcherUntil;
        private readonly object _reloadLock = new object();
        /// <summary>
        /// One second, expressed in ticks so it can be compared directly with a difference of
        /// DateTime.Ticks values.
        /// </summary>
        private const long RELOAD_DELAY = TimeSpan.TicksPerSecond;
        /// <summary>
        /// 1.5 seconds: TicksPerSecond * 15 / 10 = 15,000,000 ticks. Integer math is exact here
        /// because TicksPerSecond is divisible by 10.
        /// </summary>
        private const long LOCAL_SAVE_SUPPRESS_DELAY = TimeSpan.TicksPerSecond * 15 / 10;

        /// <summary>
        /// Passed as the tag of every ConfigDescription built by orderedDescription. Order is only
        /// written in this code, so it matters only to whatever reads description tags.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order;
        }

        public enum Toggle
        {
            On = 1,
            Off = 0
        }
        
        /// <summary>
        /// Only Color turns the overlay on (see TreeHealthUiPatch.IsUiEnabled); Off and any other
        /// value hide it.
        /// </summary>
        public enum TreeHealthUiMode
        {
            Off = 0,
            Color = 1
        }

        /// <summary>
        /// Every one of these entries is assigned in Awake before PatchHarmony runs. The patch
        /// methods read .Value without null checks, so that order must hold.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        internal static ConfigEntry<Toggle> _enableAxeComboOnTrees = null!;
        internal static ConfigEntry<float> _oneHandedAxeTreeChopDamageMultiplier = null!;
        internal static ConfigEntry<float> _dualAxesTreeChopDamageMultiplier = null!;
        internal static ConfigEntry<float> _battleAxeTreeChopDamageMultiplier = null!;
        internal static ConfigEntry<Toggle> _blockAxeSlashOnStumpTargets = null!;
        internal static ConfigEntry<Toggle> _enableNextSwingLungeSuppressionAfterTreeChop = null!;
        internal static ConfigEntry<TreeHealthUiMode> _treeHealthUiMode = null!;
        internal static ConfigEntry<Color> _treeHealthHighHpColor = null!;
        internal static ConfigEntry<Color> _treeHealthMidHpColor = null!;
        internal static ConfigEntry<Color> _treeHealthLowHpColor = null!;

        /// <summary>
        /// Turns off SaveOnConfigSet while the entries are bound so that each Bind does not write
        /// the file. The file is then written once, and the watcher starts last so this initial
        /// write cannot trigger a reload.
        /// </summary>
        public void Awake()
        {
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On, orderedDescription("If on, the configuration is locked and can be changed by server admins only.", 700), synchronizedSetting: true);
            // Registers the lock entry with ConfigSync as the switch that decides whether synced
            // values can be edited locally.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
            
            // The three multipliers accept 0 to 2 and multiply chop damage directly. A value of 0
            // removes axe chop damage on these targets, and 1 leaves it untouched.
            _oneHandedAxeTreeChopDamageMultiplier = config("1 - General", "One-Handed Axe Tree Chop Damage Multiplier", 0.85f, orderedDescription("Multiplier applied to one-handed axe chop damage (AnimationState.OneHanded) against TreeBase/TreeLog.", 690, new AcceptableValueRange<float>(0f, 2f)), synchronizedSetting: true);
            _battleAxeTreeChopDamageMultiplier = config("1 - General", "Battle Axe Tree Chop Damage Multiplier", 0.7f, orderedDescription("Multiplier applied to battle-axe chop damage (AnimationState.TwoHandedAxe) against TreeBase/TreeLog.", 680, new AcceptableValueRange<float>(0f, 2f)), synchronizedSetting: true);
            _dualAxesTreeChopDamageMultiplier = config("1 - General", "Dual Axes Tree Chop Damage Multiplier", 0.55f, orderedDescription("Multiplier applied to dual-axes chop damage (AnimationState.DualAxes) against TreeBase/TreeLog.", 670, new AcceptableValueRange<float>(0f, 2f)), synchronizedSetting: true);
            _enableAxeComboOnTrees = config("1 - General", "Enable Axe Combo On Trees", Toggle.On, orderedDescription("If on, axe combo attacks won't reset to the first swing when hitting TreeBase/Tree targets.", 660), synchronizedSetting: true);
            _blockAxeSlashOnStumpTargets = config("1 - General", "Block Axe Slash On Stump Targets", Toggle.On, orderedDescription("If on, player axe hits against stump targets remove slash damage so damage follows chop-based behavior.", 650), synchronizedSetting: true);
            _enableNextSwingLungeSuppressionAfterTreeChop = config("1 - General", "Enable Next Swing Lunge Suppression After Tree Chop", Toggle.On, orderedDescription("If on, after a player deals chop damage to a woodcutting target with an axe, the next eligible combo swing has no forward lunge (server-synced).", 640), synchronizedSetting: true);
            // The UI entries are bound with synchronizedSetting false, so each client keeps its
            // own choice even when the server config is locked.
            _treeHealthUiMode = config("2 - UI", "Tree Health UI Mode", TreeHealthUiMode.Color, orderedDescription("What the tree health UI shows.", 480), synchronizedSetting: false);
            // The three colors share alpha 0.25, so the overlay fill is mostly transparent by
            // default.
            _treeHealthHighHpColor = config("2 - UI", "Tree Health Color High HP", new Color(0.23f, 0.80f, 0.34f, 0.25f), orderedDescription("Fill color used when tree HP is at or above 66.7%.", 470), synchronizedSetting: false);
            _treeHealthMidHpColor = config("2 - UI", "Tree Health Color Mid HP", new Color(0.90f, 0.76f, 0.16f, 0.25f), orderedDescription("Fill color used when tree HP is at or above 33.3% and below 66.7%.", 460), synchronizedSetting: false);
            _treeHealthLowHpColor = config("2 - UI", "Tree Health Color Low HP", new Color(0.85f, 0.29f, 0.27f, 0.25f), orderedDescription("Fill color used when tree HP is below 33.3%.", 450), synchronizedSetting: false);

            PatchHarmony();

            // Writes the file once with every bound entry and opens the watcher-suppression window
            // before the watcher even exists.
            SaveWithRespectToConfigSet();
            // This restores only a true value. If the flag started false,
            // SaveWithRespectToConfigSet has already left it false.
            if (saveOnConfigSet) Config.SaveOnConfigSet = saveOnConfigSet;
            SetupWatcher();
        }

        /// <summary>
        /// Patches are applied class by class, recursing into nested types. The health UI patches
        /// are skipped on a headless server because they depend on a local player and on-screen
        /// display.
        /// </summary>
        private void PatchHarmony()
        {
            PatchClassAndNested(typeof(AxeTreeComboPatch));
            PatchClassAndNested(typeof(TreeChopDamagePatch));
            PatchClassAndNested(typeof(NextSwingLungeAttackPatch));
            PatchClassAndNested(typeof(NextSwingLungeRootMotionPatch));

            if (IsHeadlessServer())
            {
                NoCapLumberLogger.LogDebug("Skipping client-only UI patches on headless server.");
                return;
            }

            PatchClassAndNested(typeof(TreeHealthUiPatch));
        }

        /// <summary>
        /// Patches a type only if it carries its own HarmonyPatch attribute, then recurses into
        /// every nested type. TreeChopDamagePatch and TreeHealthUiPatch have no attribute
        /// themselves, so only their nested classes are patched. A class-level attribute such as
        /// the one on NextSwingLungeAttackPatch gets its method-level targets through the class
        /// processor.
        /// </summary>
        private void PatchClassAndNested(Type patchType)
        {
            if (HasHarmonyPatchAttribute(patchType))
            {
                _harmony.CreateClassProcessor(patchType).Patch();
            }

            foreach (Type nested in patchType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                PatchClassAndNested(nested);
            }
        }

        private static bool HasHarmonyPatchAttribute(Type patchType)
        {
            // The false argument means only attributes declared directly on this type count;
            // inherited ones are ignored.
            return patchType.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0;
        }

        /// <summary>
        /// Batch mode counts as headless, and so does a Null graphics device. If reading the device
        /// type throws, the process is treated as having graphics.
        /// </summary>
        internal static bool IsHeadlessServer()
        {
            if (Application.isBatchMode)
            {
                return true;
            }

            try
            {
                return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves before disposing the watcher. The save marks a local write, so a watcher event
        /// raised in between is ignored.
        /// </summary>
        private void OnDestroy()
        {
            SaveWithRespectToConfigSet();
            _watcher?.Dispose();
        }

        private void SetupWatcher()
        {
            // The filter is the bare file name, and IncludeSubdirectories is set below, so a file
            // with the same name in a subfolder of the config path also triggers a reload.
            _watcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
            _watcher.Changed += ReadConfigValues;
            _watcher.Created += ReadConfigValues;
            _watcher.Renamed += ReadConfigValues;
            _watcher.IncludeSubdirectories = true;
            // Events are invoked through BepInEx's synchronizing object instead of directly on the
            // watcher's own thread.
            _watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Two cheap gates run before the lock: the suppression window after a local save and the
        /// one-second debounce. For example, after a save at time t, an event at t+0.2s is dropped.
        /// After a reload at T, an event at T+0.4s is dropped because 4,000,000 ticks is less than
        /// RELOAD_DELAY. Inside the lock the suppression window is checked again, because a save
        /// may have happened while this handler waited.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            if (now < _suppressWatcherUntil)
            {
                return;
            }
            
            if ((now.Ticks - _lastConfigReloadTime.Ticks) < RELOAD_DELAY)
            {
                return;
            }

            lock (_reloadLock)
            {
                now = DateTime.UtcNow;
                if (now < _suppressWatcherUntil)
                {
                    return;
                }

                // Returning here also skips updating _lastConfigReloadTime, so the next event can
                // retry right away.
                if (!File.Exists(ConfigFileFullPath))
                {
                    NoCapLumberLogger.LogWarning("Config file does not exist. Skipping reload.");
                    return;
                }

                try
                {
                    NoCapLumberLogger.LogDebug("Reloading configuration...");
                    // Reload without saving, so this handler does not write the file it is
                    // reacting to and start a watch-reload loop.
                    SaveWithRespectToConfigSet(reload: true, save: false);
                    NoCapLumberLogger.LogInfo("Configuration reload complete.");
                }
                catch (Exception ex)
                {
                    // A failed reload is only logged. Execution still falls through to record the
                    // reload time, so further events within a second are debounced.
                    NoCapLumberLogger.LogError("Error reloading configuration: " + ex.Message);
                }
            }

            // Runs only when the lock block completed without an early return, whether the reload
            // succeeded or failed.
            _lastConfigReloadTime = now;
        }

        /// <summary>
        /// Temporarily disables SaveOnConfigSet so that values set during Reload do not each write
        /// the file. The finally block restores the flag even if Reload or Save throws.
        /// </summary>
        private void SaveWithRespectToConfigSet(bool reload = false, bool save = true)
        {
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                if (reload)
                {
                    Config.Reload();
                }

                if (save)
                {
                    // Marked before Save so the change event caused by this write lands inside the
                    // suppression window.
                    MarkLocalConfigWrite();
                    Config.Save();
                }
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
        }

        private void MarkLocalConfigWrite()
        {
            _suppressWatcherUntil = DateTime.UtcNow.AddTicks(LOCAL_SAVE_SUPPRESS_DELAY);
        }

        /// <summary>
        /// Appends the sync note to the description while keeping the acceptable-value range and
        /// tags. Bind returns the value already stored in the file if one exists, otherwise the
        /// default. Every entry is registered with ConfigSync, and SynchronizedConfig decides
        /// whether the server's value overrides the local one.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription = new ConfigDescription(
                description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues,
                description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        private static ConfigDescription orderedDescription(string description, int order, AcceptableValueBase? acceptableValues = null)
        {
            return new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { Order = order });
        }
    }

    public static class ToggleExtensions
    {
        public static bool IsOn(this NoCapLumberPlugin.Toggle value) => value == NoCapLumberPlugin.Toggle.On;
        public static bool IsOff(this NoCapLumberPlugin.Toggle value) => value == NoCapLumberPlugin.Toggle.Off;
    }

    /// <summary>
    /// Prefixes run before the original Damage methods and change the shared HitData object the
    /// original then reads. TreeBase and TreeLog hits are always handled. Destructible and
    /// WearNTear hits are handled only when WoodcuttingTargetUtils classifies the object as a
    /// woodcutting target.
    /// </summary>
    public static class TreeChopDamagePatch
    {
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class TreeBaseDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                if (__instance != null)
                {
                    ApplyPlayerTreeChopMultiplier(hit, __instance.gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static class TreeLogDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(TreeLog __instance, HitData hit)
            {
                if (__instance != null)
                {
                    ApplyPlayerTreeChopMultiplier(hit, __instance.gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class DestructibleDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (__instance == null)
                {
                    return;
                }

                GameObject target = __instance.gameObject;
                if (!WoodcuttingTargetUtils.IsWoodcuttingTarget(target))
                {
                    return;
                }

                ApplyPlayerTreeChopMultiplier(hit, target);
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class WearNTearDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                if (__instance == null)
                {
                    return;
                }

                GameObject target = __instance.gameObject;
                if (!WoodcuttingTargetUtils.IsWoodcuttingTarget(target))
                {
                    return;
                }

                ApplyPlayerTreeChopMultiplier(hit, target);
            }
        }

        /// <summary>
        /// Acts only on hits that carry chop damage from an attacker that is a Player or whose hit
        /// type is PlayerHit, and that was made with an Axes-skill weapon. A non-Humanoid or null
        /// attacker has no weapon and is rejected at the weapon check. Stump slash removal and the
        /// pending-lunge mark happen before the multiplier, so both apply even when the multiplier
        /// is 1. Example: 40 chop from a battle axe at 0.7 becomes 28.
        /// </summary>
        private static void ApplyPlayerTreeChopMultiplier(HitData? hit, GameObject target)
        {
            if (hit == null)
            {
                return;
            }

            if (hit.m_damage.m_chop <= 0f)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            if (!(attacker is Player) && hit.m_hitType != HitData.HitType.PlayerHit)
            {
                return;
            }

            ItemDrop.ItemData? weapon = null;
            if (attacker is Humanoid attackerHumanoid)
            {
                weapon = attackerHumanoid.GetCurrentWeapon();
            }

            if (weapon?.m_shared == null || weapon.m_shared.m_skillType != Skills.SkillType.Axes)
            {
                return;
            }

            // Slash is zeroed only for axe hits on objects whose name matches IsLikelyStumpName,
            // independent of the chop multiplier.
            if (NoCapLumberPlugin._blockAxeSlashOnStumpTargets.Value.IsOn()
                && WoodcuttingTargetUtils.IsLikelyStumpName(target.name)
                && hit.m_damage.m_slash > 0f)
            {
                hit.m_damage.m_slash = 0f;
            }

            if (NoCapLumberPlugin._enableNextSwingLungeSuppressionAfterTreeChop.Value.IsOn())
            {
                // Marks the attacker so NextSwingLungeAttackPatch can suppress the lunge of the
                // next eligible swing.
                NextSwingLungeState.MarkPending(attacker, target, hit.m_point);
            }

            float chopMultiplier = GetChopMultiplier(weapon);
            // A multiplier of about 1 leaves the damage as it is. Any other value, including 0, is
            // applied.
            if (Mathf.Approximately(chopMultiplier, 1f))
            {
                return;
            }

            hit.m_damage.m_chop *= chopMultiplier;
        }
        
        /// <summary>
        /// Any animation state other than TwoHandedAxe or DualAxes uses the one-handed multiplier.
        /// </summary>
        private static float GetChopMultiplier(ItemDrop.ItemData weapon)
        {
            switch (weapon.m_shared.m_animationState)
            {
                case ItemDrop.ItemData.AnimationState.TwoHandedAxe:
                    return NoCapLumberPlugin._battleAxeTreeChopDamageMultiplier.Value;
                case ItemDrop.ItemData.AnimationState.DualAxes:
                    return NoCapLumberPlugin._dualAxesTreeChopDamageMultiplier.Value;
                default:
                    return NoCapLumberPlugin._oneHandedAxeTreeChopDamageMultiplier.Value;
            }
        }
    }

    /// <summary>
    /// Client-side prefixes on the same four Damage methods show the overlay, passing the
    /// component's m_health after world-level scaling.
    /// </summary>
    public static class TreeHealthUiPatch
    {
        internal static bool IsUiEnabled()
            => NoCapLumberPlugin._treeHealthUiMode.Value == NoCapLumberPlugin.TreeHealthUiMode.Color;

        /// <summary>
        /// Shows the overlay for chop hits by the local player. Hits by any other Player are
        /// excluded, and for non-Player or null attackers it falls back to whether the hit type is
        /// PlayerHit. The local-player comparison has to come before the Player type check, or the
        /// local player would be rejected too.
        /// </summary>
        private static bool ShouldShow(HitData? hit)
        {
            if (!IsUiEnabled() || hit == null)
            {
                return false;
            }

            if (hit.m_damage.m_chop <= 0f)
            {
                return false;
            }

            if (Player.m_localPlayer == null)
            {
                return false;
            }

            Character attacker = hit.GetAttacker();
            if (attacker == Player.m_localPlayer)
            {
                return true;
            }

            if (attacker is Player)
            {
                return false;
            }

            return hit.m_hitType == HitData.HitType.PlayerHit;
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class TreeBaseDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                if (!ShouldShow(hit) || (__instance?.m_nview) == null)
                {
                    return;
                }

                TreeHealthOverlay.Show(__instance.m_nview, ScaleMineHealth(__instance.m_health));
            }
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static class TreeLogDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(TreeLog __instance, HitData hit)
            {
                if (!ShouldShow(hit) || (__instance?.m_nview) == null)
                {
                    return;
                }

                TreeHealthOverlay.Show(__instance.m_nview, ScaleMineHealth(__instance.m_health));
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class DestructibleDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (!ShouldShow(hit) || (__instance?.m_nview) == null)
                {
                    return;
                }

                if (!WoodcuttingTargetUtils.IsWoodcuttingTarget(__instance.gameObject))
                {
                    return;
                }

                TreeHealthOverlay.Show(__instance.m_nview, ScaleMineHealth(__instance.m_health));
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class WearNTearDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                if (!ShouldShow(hit) || (__instance?.m_nview) == null)
                {
                    return;
                }

                if (!WoodcuttingTargetUtils.IsWoodcuttingTarget(__instance.gameObject))
                {
                    return;
                }

                TreeHealthOverlay.Show(__instance.m_nview, ScalePieceHealth(__instance.m_health));
            }
        }

        /// <summary>
        /// Example: base 100, world level 2 and multiplier 0.5 give 100 + 2 * 100 * 0.5 = 200.
        /// Without a Game instance the base value is returned unchanged.
        /// </summary>
        private static float ScaleMineHealth(float baseHealth)
        {
            if (Game.instance == null)
            {
                return baseHealth;
            }

            return baseHealth + Game.m_worldLevel * baseHealth * Game.instance.m_worldLevelMineHPMultiplier;
        }

        /// <summary>
        /// Same formula as ScaleMineHealth, but it uses the piece multiplier because WearNTear
        /// targets are scaled as pieces.
        /// </summary>
        private static float ScalePieceHealth(float baseHealth)
        {
            if (Game.instance == null)
            {
                return baseHealth;
            }

            return baseHealth + Game.m_worldLevel * baseHealth * Game.instance.m_worldLevelPieceHPMultiplier;
        }
    }

    /// <summary>
    /// Before each melee attack with an Axes-skill weapon, clears the Tree bit from
    /// m_resetChainIfHit, so hitting a tree no longer resets the combo chain. Other bits are kept:
    /// flags of Tree plus another type become that other type alone. The field is changed on the
    /// Attack instance itself, not restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    public static class AxeTreeComboPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Attack __instance)
        {
            if (!NoCapLumberPlugin._enableAxeComboOnTrees.Value.IsOn())
            {
                return;
            }

            ItemDrop.ItemData weapon = __instance.GetWeapon();
            if (weapon?.m_shared == null)
            {
                return;
            }

            if (weapon.m_shared.m_skillType != Skills.SkillType.Axes)
            {
                return;
            }

            if ((__instance.m_resetChainIfHit & DestructibleType.Tree) == DestructibleType.None)
            {
                return;
            }

            __instance.m_resetChainIfHit &= ~DestructibleType.Tree;
        }
    }

    /// <summary>
    /// Holds the per-character state and per-attack flags that link a chop hit to the next swing.
    /// ConditionalWeakTable keys are weak, so an entry disappears once its Character or Attack is
    /// garbage-collected. A pending mark lasts 1.25 seconds and is cleared when a swing consumes
    /// it.
    /// </summary>
    public static class NextSwingLungeState
    {
        private sealed class CharacterState
        {
            public bool Pending;
            public float PendingExpireAt;
            public bool HasPendingTargetPoint;
            public Vector3 PendingTargetPoint;
            public bool LastStartedWasAxe;
            public float LastStartedAt;
            /// <summary>
            /// -1 means no swing has been recorded yet; IsComboReturnFirstSwing rejects negative
            /// levels.
            /// </summary>
            public int LastStartedChainLevel = -1;
        }

        /// <summary>
        /// An empty marker: having an Attack as a key in SuppressedAttacks is the whole flag.
        /// </summary>
        private sealed class SuppressedAttackState
        {
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, CharacterState> CharacterStates = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, SuppressedAttackState> SuppressedAttacks = new();

        private const float PendingDurationSeconds = 1.25f;
        private const float ComboReturnWindowSeconds = 1.5f;
        private const float MinPendingTargetReach = 1.5f;

        /// <summary>
        /// Each chop overwrites any earlier mark and restarts the 1.25-second expiry. With no
        /// target object, no point is stored, and only a combo-return swing (which ignores the arc)
        /// can consume the mark.
        /// </summary>
        public static void MarkPending(Character attacker, GameObject target, Vector3 hitPoint)
        {
            if (attacker == null)
            {
                return;
            }

            CharacterState state = CharacterStates.GetOrCreateValue(attacker);
            state.Pending = true;
            state.PendingExpireAt = Time.time + PendingDurationSeconds;
            state.HasPendingTargetPoint = target != null;
            if (target != null)
            {
                state.PendingTargetPoint = GetStableTargetPoint(target, hitPoint);
            }
        }

        /// <summary>
        /// Pending is cleared only on success. A swing that fails the arc check leaves the mark for
        /// a later swing until it expires. A combo-return first swing skips the point and arc
        /// checks entirely.
        /// </summary>
        public static bool TryConsumePendingForSwing(Character attacker, float attackRange, bool ignoreTargetArc)
        {
            if (!TryGetActivePendingState(attacker, out CharacterState state))
            {
                return false;
            }

            if (!ignoreTargetArc)
            {
                if (!state.HasPendingTargetPoint)
                {
                    return false;
                }

                if (!IsPendingTargetInSwingArc(attacker, state, attackRange))
                {
                    return false;
                }
            }

            ClearPending(state);
            return true;
        }

        /// <summary>
        /// Works on the ground plane: the height difference is dropped. Points within 0.1 units of
        /// the attacker's center, or a nearly vertical facing, pass outright. Otherwise a dot
        /// product of at least -0.1 is required, which allows roughly 95.7 degrees either side of
        /// forward, so the whole front half plus a small margin.
        /// </summary>
        private static bool IsPendingTargetInSwingArc(Character attacker, CharacterState state, float attackRange)
        {
            Vector3 attackerCenter = attacker.GetCenterPoint();
            Vector3 toTarget = state.PendingTargetPoint - attackerCenter;
            toTarget.y = 0f;

            // The allowed reach is never less than 1.5 units; with an attack range of 2 the limit is
            // 3 units, so a stored point 3.2 units away on the ground plane fails.
            float maxDistance = Mathf.Max(MinPendingTargetReach, attackRange + 1f);
            if (toTarget.sqrMagnitude > maxDistance * maxDistance)
            {
                return false;
            }

            if (toTarget.sqrMagnitude <= 0.01f)
            {
                return true;
            }

            Vector3 forward = attacker.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.01f)
            {
                return true;
            }

            return Vector3.Dot(forward.normalized, toTarget.normalized) >= -0.1f;
        }

        /// <summary>
        /// True when the previous recorded swing was an axe swing started no more than 1.5 seconds
        /// ago at a higher chain level than the current one, meaning the chain has wrapped back.
        /// Example: last start at level 2 at t=10.0 and now level 0 at t=11.2 gives 1.2 ≤ 1.5 and 2
        /// &gt; 0, so true. It must be called before NoteSwingStart records the current swing.
        /// </summary>
        public static bool IsComboReturnFirstSwing(Character attacker, int currentChainLevel, bool currentIsAxe)
        {
            if (attacker == null || !currentIsAxe || currentChainLevel < 0)
            {
                return false;
            }

            if (!CharacterStates.TryGetValue(attacker, out CharacterState state))
            {
                return false;
            }

            if (!state.LastStartedWasAxe || state.LastStartedChainLevel < 0)
            {
                return false;
            }

            if (Time.time - state.LastStartedAt > ComboReturnWindowSeconds)
            {
                return false;
            }

            return state.LastStartedChainLevel > currentChainLevel;
        }

        /// <summary>
        /// Records every started attack, including non-axe ones, so an intervening non-axe swing
        /// stops the next axe swing from counting as a combo return.
        /// </summary>
        public static void NoteSwingStart(Character attacker, int chainLevel, bool isAxe)
        {
            if (attacker == null)
            {
                return;
            }

            CharacterState state = CharacterStates.GetOrCreateValue(attacker);
            state.LastStartedChainLevel = chainLevel;
            state.LastStartedWasAxe = isAxe;
            state.LastStartedAt = Time.time;
        }

        public static void MarkAttackSuppressed(Attack attack)
        {
            if (attack == null)
            {
                return;
            }

            // GetOrCreateValue is used only to add the attack as a key; the returned marker is
            // ignored.
            SuppressedAttacks.GetOrCreateValue(attack);
        }

        public static bool IsAttackSuppressed(Attack? attack)
        {
            return attack != null && SuppressedAttacks.TryGetValue(attack, out _);
        }

        public static void ClearAttack(Attack attack)
        {
            if (attack == null)
            {
                return;
            }

            SuppressedAttacks.Remove(attack);
        }

        /// <summary>
        /// An expired mark is cleared here as it is found. A live state returns its Pending flag,
        /// which may already be false after an earlier consume.
        /// </summary>
        private static bool TryGetActivePendingState(Character attacker, out CharacterState state)
        {
            state = null!;

            if (attacker == null)
            {
                return false;
            }

            if (!CharacterStates.TryGetValue(attacker, out state))
            {
                return false;
            }

            if (Time.time > state.PendingExpireAt)
            {
                ClearPending(state);
                return false;
            }

            return state.Pending;
        }

        private static void ClearPending(CharacterState state)
        {
            state.Pending = false;
            state.HasPendingTargetPoint = false;
            state.PendingTargetPoint = Vector3.zero;
        }

        /// <summary>
        /// Uses the hit point when it is finite and farther than about 0.032 units from the world
        /// origin. A zero or invalid point falls back to the target's transform position.
        /// </summary>
        private static Vector3 GetStableTargetPoint(GameObject target, Vector3 hitPoint)
        {
            if (IsFinite(hitPoint) && hitPoint.sqrMagnitude > 0.001f)
            {
                return hitPoint;
            }

            return target.transform.position;
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x)
                && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y)
                && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z)
                && !float.IsInfinity(value.z);
        }
    }

    [HarmonyPatch(typeof(Attack))]
    public static class NextSwingLungeAttackPatch
    {
        /// <summary>
        /// Targets the specific Attack.Start overload with these nine parameter types. __result
        /// false means the attack did not start, so nothing is recorded.
        /// </summary>
        [HarmonyPatch(nameof(Attack.Start), new[]
        {
            typeof(Humanoid),
            typeof(Rigidbody),
            typeof(ZSyncAnimation),
            typeof(CharacterAnimEvent),
            typeof(VisEquipment),
            typeof(ItemDrop.ItemData),
            typeof(Attack),
            typeof(float),
            typeof(float)
        })]
        [HarmonyPostfix]
        private static void StartPostfix(bool __result, Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (!__result)
            {
                return;
            }

            // The field name is spelled as the game type declares it.
            int currentChainLevel = __instance.m_currentAttackCainLevel;
            bool currentIsAxe = weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Axes;
            // Computed before the try so the finally block records the same values, and before
            // NoteSwingStart overwrites the previous swing data this comparison depends on.
            bool isComboReturnFirstSwing = NextSwingLungeState.IsComboReturnFirstSwing(character, currentChainLevel, currentIsAxe);

            // The finally block records the swing start on every started attack, even when the
            // feature is off or an early return is taken, so combo-return detection always sees
            // the latest swing.
            try
            {
                if (NoCapLumberPlugin._enableNextSwingLungeSuppressionAfterTreeChop.Value.IsOff())
                {
                    return;
                }

                if (!currentIsAxe)
                {
                    return;
                }

                // A first swing (level 0 or below) is eligible only when it is a combo return, and
                // then the target arc is not checked. Example: a chop during swing 0 lets swing 1
                // consume the mark if the stored point lies within reach and arc.
                if (currentChainLevel <= 0 && !isComboReturnFirstSwing)
                {
                    return;
                }

                if (!NextSwingLungeState.TryConsumePendingForSwing(character, __instance.m_attackRange, ignoreTargetArc: isComboReturnFirstSwing))
                {
                    return;
                }

                // The zeroed speed factor and the suppression flag act together. The flag is what
                // NextSwingLungeRootMotionPatch reads to cancel horizontal root motion for this
                // attack.
                __instance.m_speedFactor = 0f;
                NextSwingLungeState.MarkAttackSuppressed(__instance);
            }
            finally
            {
                NextSwingLungeState.NoteSwingStart(character, currentChainLevel, currentIsAxe);
            }
        }

        /// <summary>
        /// Removes the flag when the attack stops, so a later use of the same Attack instance is
        /// not suppressed.
        /// </summary>
        [HarmonyPatch(nameof(Attack.Stop))]
        [HarmonyPrefix]
        private static void StopPrefix(Attack __instance)
        {
            NextSwingLungeState.ClearAttack(__instance);
        }
    }

    /// <summary>
    /// For a Humanoid whose current attack is flagged, horizontal root-motion velocity is zeroed
    /// before the original method runs. The vertical component is kept.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    public static class NextSwingLungeRootMotionPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref Vector3 vel)
        {
            if (__instance is not Humanoid humanoid)
            {
                return;
            }

            Attack? currentAttack = humanoid.m_currentAttack;
            if (currentAttack == null)
            {
                return;
            }

            if (!NextSwingLungeState.IsAttackSuppressed(currentAttack))
            {
                return;
            }

            vel.x = 0f;
            vel.z = 0f;
        }
    }
}
