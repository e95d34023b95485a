/*
 * Adds a persistent XP, level and skill-point progression on top of the game's upgrade stats.
 * Harmony patches let the host award team XP for stage clears, completed extractions and enemy
 * deaths. The host credits itself directly and sends targeted reliable Photon events to other
 * players, who check the event and credit themselves. Each client saves its own profile to a
 * tab-separated file and publishes a comma-separated summary as a Photon player property. The host
 * reads those summaries once a second and applies spent points as real upgrades through
 * PunManager. Around SaveGame, LoadGame and ResetAllStats, those applied points are taken out of
 * the stats dictionaries and then put back or discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGrowth
{
    /// <summary>
    /// An execution order of 10000 makes Unity run this component's Update and LateUpdate after
    /// scripts with the default order.
    /// </summary>
    [BepInPlugin("den.repo.growth", "REPO Growth", "0.6.0")]
    [DefaultExecutionOrder(10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Name of the Photon custom player property that carries the published profile summary.
        /// TryRemote reads it and PublishLocal writes it.
        /// </summary>
        private const string ProfileKey = "den.growth.personal.v5";
        /// <summary>
        /// Sent as the first element of every award payload. OnNetworkEvent drops any payload whose
        /// first element differs.
        /// </summary>
        private const string Protocol = "den.repo.growth.award.v5";
        private const byte AwardEvent = 174;
        /// <summary>
        /// Harmony patch methods are static, so they reach the live instance through this field.
        /// </summary>
        private static Plugin self;
        /// <summary>
        /// Profiles keyed by Steam ID. Entries come from Load or are created on demand by Get.
        /// </summary>
        private readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>();
        /// <summary>
        /// Upgrade ledger keyed "steamId:branch". It counts how many points this host has added to
        /// one stats dictionary instance.
        /// </summary>
        private readonly Dictionary<string, Applied> applied = new Dictionary<string, Applied>();
        /// <summary>
        /// Award keys of the form "senderActor:guid", so a repeated event is credited only once.
        /// Cleared when the room changes.
        /// </summary>
        private readonly HashSet<string> receivedAwards = new HashSet<string>();
        /// <summary>
        /// The four arrays are parallel and indexed by branch 0–3, and every other per-branch array
        /// follows the same order.
        /// </summary>
        private readonly string[] labels = { "Strength", "Max HP", "Stamina", "Sprint Speed" };
        private readonly string[] methods = { "UpgradePlayerGrabStrength", "UpgradePlayerHealth", "UpgradePlayerEnergy", "UpgradePlayerSprintSpeed" };
        private readonly string[] fields = { "playerUpgradeStrength", "playerUpgradeHealth", "playerUpgradeStamina", "playerUpgradeSpeed" };
        private readonly MethodInfo[] upgrades = new MethodInfo[4];
        private readonly FieldInfo[] dictionaries = new FieldInfo[4];
        /// <summary>
        /// Instance IDs already rewarded in the current scene. OnScene clears both sets.
        /// </summary>
        private readonly HashSet<int> extracted = new HashSet<int>();
        private readonly HashSet<int> killed = new HashSet<int>();
        /// <summary>
        /// Number of kills rewarded in the current scene, checked against MaxRewardedKillsPerStage.
        /// </summary>
        private int killRewards;
        private ConfigEntry<bool> growthEnabled;
        private ConfigEntry<int> perClear;
        private ConfigEntry<int> perLevel;
        private ConfigEntry<int> xpIncrease;
        private ConfigEntry<int> cap;
        private ConfigEntry<int> perExtraction;
        private ConfigEntry<int> perKill;
        private ConfigEntry<int> killLimit;
        private Harmony harmony;
        /// <summary>
        /// Boolean field on ExtractionPoint that ExtractBefore reads before StateComplete runs.
        /// </summary>
        private FieldInfo extractionStart;
        /// <summary>
        /// Cursor state captured when the menu opens and restored when it closes.
        /// </summary>
        private CursorLockMode savedLock;
        private bool savedVisible;
        private bool ready;
        private bool menu;
        /// <summary>
        /// True from Strip until AfterOperation. While set, ActiveHost is false, so no awards or
        /// upgrades happen in the middle of a save or load.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Suspends progression after a ledger mismatch, a load failure or a master-client change.
        /// Only a successful load or reset clears it, in AfterOperation.
        /// </summary>
        private bool blocked;
        private bool show = true;
        /// <summary>
        /// Handle of the scene that already received its stage-clear award. int.MinValue means none
        /// has.
        /// </summary>
        private int handledScene = int.MinValue;
        private float lastTick;
        private float nextSpend;
        private string file;
        private string room = "";
        private string localId = "";
        /// <summary>
        /// Last summary successfully sent as a custom property, so unchanged summaries are not sent
        /// again.
        /// </summary>
        private string published = "";
        /// <summary>
        /// Actor number of the master client when this room was joined. A later master with a
        /// different number sets blocked.
        /// </summary>
        private int originalMaster;
        /// <summary>
        /// Last dictionary total seen per branch. -1 forces the next RefreshLocalGrowth pass to
        /// act.
        /// </summary>
        private readonly int[] lastGrowth = { -1, -1, -1, -1 };
        private float nextGrowthCheck;

        /// <summary>
        /// True in single player, or for the master client in multiplayer.
        /// </summary>
        private static bool Host { get { return !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient; } }
        private int Step { get { return Mathf.Clamp(perLevel.Value, 50, 10000); } }

        /// <summary>
        /// Worked example with defaults (Step 200, increase 50): level 1 needs 200, level 3 needs
        /// 200 + 50×2 = 300. The long product avoids int overflow at high levels, and the result is
        /// capped at 1,000,000.
        /// </summary>
        private int NeedXP(int level)
        {
            return (int)Math.Min(1000000, Step + (long)Mathf.Clamp(xpIncrease.Value, 0, 10000) * Math.Max(0, level - 1));
        }

        /// <summary>
        /// Stage-clear XP, clamped to between 1 and one level step. The default is 100.
        /// </summary>
        private int Gain { get { return Mathf.Clamp(perClear.Value, 1, Step); } }
        private int Cap { get { return Mathf.Clamp(cap.Value, 1, 100); } }

        /// <summary>
        /// Binds the config and loads the profile first, then resolves every reflected API. If any
        /// required member is missing it logs an error and returns with ready still false, so every
        /// other handler stays inert.
        /// </summary>
        private void Awake()
        {
            self = this;
            growthEnabled = Config.Bind("General", "Enabled", true, "Host progression growthEnabled");
            perClear = Config.Bind("Balance", "XPPerClear", 100, "XP per successful stage");
            perLevel = Config.Bind("Balance", "XPPerLevel", 200, "Starting XP per level");
            xpIncrease = Config.Bind("Balance", "XPPerLevelIncrease", 50, "Extra XP needed per next level");
            cap = Config.Bind("Balance", "MaxPerSkill", 20, "Maximum allocated points per skill");
            perExtraction = Config.Bind("Balance", "XPPerExtraction", 40, "XP per completed extraction point (team)");
            perKill = Config.Bind("Balance", "XPPerEnemyKill", 25, "XP per distinct enemy defeated (team)");
            killLimit = Config.Bind("Balance", "MaxRewardedKillsPerStage", 10, "Limit rewarded unique enemies per stage");
            file = Path.Combine(Paths.ConfigPath, "den.repo.growth.personal.tsv");
            Load();
            for (int i = 0; i < 4; i++)
            {
                // Prefers the (string, int) overload and falls back to (string). Reconcile passes
                // a count of 1 when the two-argument form is found.
                upgrades[i] = AccessTools.Method(typeof(PunManager), methods[i], new[] { typeof(string), typeof(int) }, null) ?? AccessTools.Method(typeof(PunManager), methods[i], new[] { typeof(string) }, null);
                dictionaries[i] = AccessTools.Field(typeof(StatsManager), fields[i]);
            }
            // Needs exactly one ChangeLevel with bool parameters named _completedLevel and
            // _levelFailed. Harmony binds BeforeChange's parameters by these names.
            var changeLevelOverloads = typeof(RunManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m =>
                m.Name == "ChangeLevel" && m.GetParameters().Any(p => p.Name == "_completedLevel" && p.ParameterType == typeof(bool)) &&
                m.GetParameters().Any(p => p.Name == "_levelFailed" && p.ParameterType == typeof(bool))).ToArray();
            var save = AccessTools.Method(typeof(StatsManager), "SaveGame", new[] { typeof(string) });
            var load = AccessTools.Method(typeof(StatsManager), "LoadGame", null);
            var reset = AccessTools.Method(typeof(StatsManager), "ResetAllStats", Type.EmptyTypes);
            if (changeLevelOverloads.Length != 1 || save == null || load == null || reset == null || upgrades.Any(x => x == null) || dictionaries.Any(x => x == null))
            {
                Logger.LogError("Unsupported REPO API; no changes made.");
                return;
            }
            harmony = new Harmony("den.repo.growth");
            try
            {
                harmony.Patch(changeLevelOverloads[0], prefix: new HarmonyMethod(typeof(Plugin), "BeforeChange"));
                // Finalizers run even when the patched method throws, so stripped values are still
                // restored or discarded.
                harmony.Patch(save, prefix: new HarmonyMethod(typeof(Plugin), "BeforeSave"), finalizer: new HarmonyMethod(typeof(Plugin), "AfterOperation"));
                foreach (var m in new[] { load, reset })
                {
                    // LoadGame and ResetAllStats share one prefix that marks the state as a reset.
                    // On success, AfterOperation then drops the ledger instead of restoring
                    // values.
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), "BeforeReset"), finalizer: new HarmonyMethod(typeof(Plugin), "AfterOperation"));
                }
                extractionStart = AccessTools.Field(typeof(ExtractionPoint), "stateStart");
                var complete = AccessTools.Method(typeof(ExtractionPoint), "StateComplete", Type.EmptyTypes);
                // Extraction and kill rewards are optional. If their members are missing, only a
                // warning is logged.
                if (complete != null && extractionStart != null && extractionStart.FieldType == typeof(bool)) harmony.Patch(complete, prefix: new HarmonyMethod(typeof(Plugin), "ExtractBefore"), postfix: new HarmonyMethod(typeof(Plugin), "ExtractAfter"));
                else Logger.LogWarning("Extraction XP unavailable: API not found.");
                var death = AccessTools.Method(typeof(EnemyHealth), "Death", new[] { typeof(Vector3) });
                if (death != null) harmony.Patch(death, prefix: new HarmonyMethod(typeof(Plugin), "DeathBefore"), postfix: new HarmonyMethod(typeof(Plugin), "DeathAfter"));
                else Logger.LogWarning("Enemy XP unavailable: API not found.");
                PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
                SceneManager.sceneLoaded += OnScene;
                // Set only after every patch and subscription succeeded. Any exception unpatches
                // everything and leaves the plugin inactive.
                ready = true;
                Logger.LogInfo("REPO Growth v0.6 initialized");
            }
            catch (Exception e) { harmony.UnpatchSelf(); Logger.LogError(e); }
        }

        private void OnDestroy()
        {
            if (ready)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnNetworkEvent;
                SceneManager.sceneLoaded -= OnScene;
            }
            SetMenu(false); harmony?.UnpatchSelf();
            if (self == this) self = null;
        }

        /// <summary>
        /// A new scene reopens the per-stage rewards (clear, extractions, kills) and forces a
        /// growth refresh.
        /// </summary>
        private void OnScene(Scene s, LoadSceneMode mode) { for (int i = 0; i < 4; i++) lastGrowth[i] = -1; handledScene = int.MinValue; extracted.Clear(); killed.Clear(); killRewards = 0; SetMenu(false); }
        private void OnApplicationFocus(bool focus) { if (!focus) SetMenu(false); }
        private void OnDisable() { SetMenu(false); }

        private static bool SkillArea()
        {
            return RunManager.instance != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsLobbyMenu());
        }

        /// <summary>
        /// Does nothing if the menu is already in the requested state. Opening is refused outside
        /// SkillArea, and closing restores the saved cursor state.
        /// </summary>
        private void SetMenu(bool open)
        {
            if (menu == open) return;
            if (open)
            {
                if (!ready || !SkillArea()) return;
                savedLock = Cursor.lockState; savedVisible = Cursor.visible; menu = true; show = true; HoldMenuInput(); return;
            }
            menu = false; Cursor.lockState = savedLock; Cursor.visible = savedVisible;
        }

        /// <summary>
        /// The input disables last only 0.1 seconds, so Update and LateUpdate renew them every
        /// frame while the menu is open. After closing they lapse by themselves.
        /// </summary>
        private void HoldMenuInput()
        {
            if (!menu) return;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            if (GameDirector.instance != null) GameDirector.instance.SetDisableInput(.1f);
            if (PlayerController.instance != null) PlayerController.instance.InputDisable(.1f);
            if (InputManager.instance != null) { SemiFunc.InputDisableMovement(); SemiFunc.InputDisableAiming(); }
        }

        private void LateUpdate() { if (menu) HoldMenuInput(); CheckLocalGrowth(); }

        /// <summary>
        /// Accepts only non-blank, all-digit IDs of at most 64 characters, so an empty ID never
        /// reaches profiles or the ledger.
        /// </summary>
        private static bool ValidId(string id) { return !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && id.All(char.IsDigit); }

        private Profile Get(string id) { Profile p; if (!profiles.TryGetValue(id, out p)) profiles[id] = p = new Profile(); return p; }
        private bool ActiveHost { get { return ready && growthEnabled.Value && Host && !blocked && !saving; } }

        /// <summary>
        /// Harmony prefix on ChangeLevel. Only a completed, non-failed level triggers the
        /// stage-clear reward.
        /// </summary>
        private static void BeforeChange(bool _completedLevel, bool _levelFailed)
        {
            try { if (self != null && _completedLevel && !_levelFailed) self.Reward(); }
            catch (Exception e) { self?.Logger.LogError(e); }
        }

        /// <summary>
        /// Keyed on the active scene handle, so repeated ChangeLevel calls from the same stage
        /// award once.
        /// </summary>
        private void Reward()
        {
            if (!ActiveHost || !SemiFunc.RunIsLevel()) return;
            int scene = SceneManager.GetActiveScene().handle;
            if (handledScene == scene) return;
            handledScene = scene;
            AwardTeam(Gain, "Stage clear");
        }

        /// <summary>
        /// Harmony hands __state from prefix to postfix. A non-zero value means the point was in
        /// its start state when completion began; 0 means no reward.
        /// </summary>
        private static void ExtractBefore(ExtractionPoint __instance, out int __state)
        {
            __state = 0;
            try { if (self != null && self.ActiveHost && SemiFunc.RunIsLevel() && __instance != null && self.extractionStart.GetValue(__instance) is bool start && start) __state = __instance.GetInstanceID(); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }
        private static void ExtractAfter(int __state)
        {
            // extracted.Add fails for a point already rewarded this scene, so each extraction
            // point pays once.
            try { if (self != null && __state != 0 && self.ActiveHost && self.extracted.Add(__state)) self.AwardTeam(Mathf.Clamp(self.perExtraction.Value, 0, 10000), "Extraction"); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }
        private static void DeathBefore(EnemyHealth __instance, out int __state)
        {
            // Keys on the enemy's EnemyParent when there is one, so several EnemyHealth components
            // of one enemy count as a single kill.
            __state = 0; try { if (self == null || !self.ActiveHost || !SemiFunc.RunIsLevel() || __instance == null) return; var parent = __instance.GetComponentInParent<EnemyParent>(); __state = parent != null ? parent.GetInstanceID() : __instance.GetInstanceID(); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }
        private static void DeathAfter(int __state)
        {
            // The kill is recorded before the limit check. With the default limit of 10, an 11th
            // distinct kill is remembered but pays nothing. A limit of 0 disables kill XP.
            try { if (self == null || __state == 0 || !self.ActiveHost || !self.killed.Add(__state)) return; if (self.killRewards >= Mathf.Clamp(self.killLimit.Value, 0, 100)) return; self.killRewards++; self.AwardTeam(Mathf.Clamp(self.perKill.Value, 0, 10000), "Enemy defeated"); }
            catch (Exception e) { self?.Logger.LogWarning(e); }
        }
        /// <summary>
        /// Each distinct valid Steam ID is handled once per call. The local player is credited
        /// directly. A remote player gets an event only when they have a PhotonView owner and a
        /// valid published profile, so players without one receive nothing.
        /// </summary>
        private void AwardTeam(int amount, string reason)
        {
            if (!ActiveHost || !SemiFunc.RunIsLevel() || amount <= 0) return;
            var done = new HashSet<string>();
            string local = LocalId();
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                if (player == null) continue;
                string id = SemiFunc.PlayerGetSteamID(player);
                if (!ValidId(id) || !done.Add(id)) continue;
                if (id == local) { Credit(id, amount, reason); continue; }
                if (!PhotonNetwork.InRoom) continue;
                var view = player.GetComponent<PhotonView>();
                if (view == null || view.Owner == null || !TryRemote(player, id, out _)) continue;
                // Payload is protocol, id, amount, a fresh 32-hex-character GUID for
                // deduplication, and reason, sent only to the avatar owner's actor.
                PhotonNetwork.RaiseEvent(AwardEvent, new object[] { Protocol, id, amount, Guid.NewGuid().ToString("N"), reason }, new RaiseEventOptions { TargetActors = new[] { view.OwnerActorNr } }, SendOptions.SendReliable);
            }
        }

        private string LocalId()
        {
            // Keeps the last valid ID cached, so the ID stays available when no avatar instance
            // exists.
            if (PlayerAvatar.instance != null) { string id = SemiFunc.PlayerGetSteamID(PlayerAvatar.instance); if (ValidId(id)) localId = id; }
            return localId;
        }

        /// <summary>
        /// Credits only the local player's own ID, and only amounts from 1 to 10000.
        /// </summary>
        private void Credit(string id, int amount, string reason)
        {
            if (!ValidId(id) || id != LocalId() || amount <= 0 || amount > 10000) return;
            var p = Get(id); int xp = p.XP, unspent = p.Unspent, level = p.Level, progress = p.Progress;
            p.XP = Math.Min(100000000, xp + amount);
            // Progress grows by the XP actually gained, so once XP reaches the 100,000,000 cap no
            // further progress accrues.
            p.Progress += p.XP - xp;
            // Example with defaults: level 1, progress 150, gain 100 gives 250 ≥ 200. That leaves
            // progress 50, level 2 and one more point. The loop then stops because 50 < 250.
            while (p.Progress >= NeedXP(p.Level))
            {
                p.Progress -= NeedXP(p.Level);
                p.Level++;
                p.Unspent++;
            }
            // If the file write fails, every field is rolled back, so memory never runs ahead of
            // disk.
            if (!Save()) { p.XP = xp; p.Unspent = unspent; p.Level = level; p.Progress = progress; return; }
            Logger.LogInfo(reason + " +" + amount + " XP"); PublishLocal();
        }

        private bool TryRemote(PlayerAvatar avatar, string id, out Profile p)
        {
            p = null; var view = avatar.GetComponent<PhotonView>(); object raw;
            if (view == null || view.Owner == null || !view.Owner.CustomProperties.TryGetValue(ProfileKey, out raw) || !(raw is string text)) return false;
            // Expects "id,xp,unspent,p0,p1,p2,p3" with the ID matching the avatar's. Level and
            // progress are not part of the summary.
            var s = text.Split(','); if (s.Length != 7 || s[0] != id || !ValidId(id) || !int.TryParse(s[1], out int xp) || xp < 0 || xp > 100000000 || !int.TryParse(s[2], out int unspent) || unspent < 0 || unspent > 2000000) return false;
            var item = new Profile { XP = xp, Unspent = unspent };
            for (int i = 0; i < 4; i++) if (!int.TryParse(s[i + 3], out item.Permanent[i]) || item.Permanent[i] < 0 || item.Permanent[i] > 1000) return false;
            p = item; return true;
        }

        private void PublishLocal()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return; string id = LocalId(); if (!ValidId(id)) return;
            var p = Get(id); string text = id + "," + p.XP + "," + p.Unspent + "," + string.Join(",", p.Permanent);
            // Unchanged text is skipped. published is updated only when SetCustomProperties
            // reports success, so a failed send is retried on the next tick.
            if (text == published) return;
            var data = new Hashtable(); data.Add(ProfileKey, text);
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(data)) published = text;
        }

        private IDictionary<string, int> Dict(int b)
        {
            // Returns null when there is no StatsManager or the field's value is not an
            // IDictionary<string, int>.
            return StatsManager.instance == null ? null : dictionaries[b].GetValue(StatsManager.instance) as IDictionary<string, int>;
        }

        /// <summary>
        /// Host-only. For each branch it compares the profile's allocated points with the ledger
        /// count for this dictionary. It adds the missing points one call at a time and checks that
        /// each call raised the stat by exactly one. Any surprise sets blocked and stops.
        /// </summary>
        private void Reconcile(string id, Profile p)
        {
            if (!ActiveHost || PunManager.instance == null || p == null) return;
            for (int b = 0; b < 4; b++)
            {
                var dict = Dict(b); if (dict == null) continue;
                if (!dict.TryGetValue(id, out int current))
                {
                    // A missing stat entry is created at 0 only when the player has points in it
                    // and level generation is done.
                    if (p.Permanent[b] <= 0 || !SemiFunc.LevelGenDone()) continue;
                    dict[id] = current = 0;
                    Logger.LogInfo("Growth: initialized missing stat " + labels[b]);
                }
                if (current < 0) continue;
                string key = id + ":" + b;
                // A new dictionary instance, for example after a load, gets a fresh ledger
                // starting at 0.
                if (!applied.TryGetValue(key, out Applied record) || !ReferenceEquals(record.Dict, dict)) { record = new Applied { Dict = dict, Id = id }; applied[key] = record; }
                // A stat lower than the points this host added means something else removed them,
                // so tracking can no longer be trusted.
                if (current < record.Count) { blocked = true; Logger.LogError("Upgrade ledger mismatch; progression suspended until next game reset."); return; }
                // At most 20 points per pass. Example: Permanent 30 with Count 0 adds 20 now and
                // the remaining 10 on a later pass.
                int pointsNeeded = Mathf.Min(20, p.Permanent[b] - record.Count);
                if (pointsNeeded <= 0) continue;
                for (int i = 0; i < pointsNeeded; i++)
                {
                    int before = dict[id];
                    // Counted before the call. The catch undoes the count only if the dictionary
                    // did not change.
                    record.Count++;
                    try { var m = upgrades[b]; m.Invoke(PunManager.instance, m.GetParameters().Length == 2 ? new object[] { id, 1 } : new object[] { id }); }
                    catch (Exception e) { if (dict[id] == before) record.Count--; blocked = true; Logger.LogError(e); return; }
                    if (dict[id] != before + 1) { record.Count--; blocked = true; Logger.LogError("Unexpected upgrade change; progression suspended."); return; }
                }
            }
        }

        private static void BeforeSave(ref SaveState __state) { __state = self?.Strip(false); }
        private static void BeforeReset(ref SaveState __state) { __state = self?.Strip(true); }

        /// <summary>
        /// Runs as a prefix to save, load and reset, on the host only and not re-entrantly. It
        /// subtracts each ledger count from its stat and records (record, before, after) for
        /// AfterOperation. On error it restores what it changed and rethrows.
        /// </summary>
        private SaveState Strip(bool reset)
        {
            var state = new SaveState { Reset = reset };
            if (!ready || !Host || saving) return state;
            saving = true; state.Owner = true;
            try
            {
                // Only remove growth upgrades, not base game upgrades
                foreach (var r in applied.Values)
                { 
                    // Only remove if we actually applied upgrades (Count > 0)
                    // and the dictionary value is currently at least our count
                    if (r.Count > 0 && r.Dict.TryGetValue(r.Id, out int now) && now >= r.Count) 
                    { 
                        r.Dict[r.Id] = now - r.Count; 
                        state.Values.Add(Tuple.Create(r, now, now - r.Count)); 
                    } 
                }
                return state;
            }
            catch { foreach (var v in state.Values) v.Item1.Dict[v.Item1.Id] = v.Item2; saving = false; throw; }
        }

        /// <summary>
        /// After a successful load or reset the dictionaries hold fresh values, so the ledger is
        /// dropped and the block lifted, and Reconcile reapplies. Otherwise a value is restored
        /// only if it still equals the stripped value; any other value sets blocked. The original
        /// exception is always passed through.
        /// </summary>
        private static Exception AfterOperation(Exception __exception, SaveState __state)
        {
            if (self == null || __state == null || !__state.Owner) return __exception;
            try
            {
                if (__state.Reset && __exception == null) { self.applied.Clear(); self.blocked = false; return __exception; }
                foreach (var v in __state.Values) { if (v.Item1.Dict.TryGetValue(v.Item1.Id, out int now) && now == v.Item3) v.Item1.Dict[v.Item1.Id] = v.Item2; else self.blocked = true; }
                return __exception;
            }
            finally { self.saving = false; }
        }

        /// <summary>
        /// Spends one point after a 0.35-second throttle and the cap check. It saves first and
        /// rolls back if the save fails. It then publishes so the host sees the change, and
        /// reconciles at once when this client is the host.
        /// </summary>
        private void RequestSpend(int branch)
        {
            if (!ready || !growthEnabled.Value || blocked || !SkillArea() || branch < 0 || branch >= 4 || Time.unscaledTime < nextSpend) return;
            nextSpend = Time.unscaledTime + .35f;
            string id = LocalId(); if (!ValidId(id)) return;
            var p = Get(id); if (p.Unspent <= 0 || p.Permanent[branch] >= Cap) return;
            p.Unspent--; p.Permanent[branch]++;
            if (!Save()) { p.Unspent++; p.Permanent[branch]--; return; }
            PublishLocal(); if (Host) Reconcile(id, p);
        }

        private void OnNetworkEvent(EventData e)
        {
            // Accepts awards only from the current master client. Update blocks progression if
            // that master differs from the one present on joining.
            if (e.Code != AwardEvent || !ready || blocked || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            // Validates the payload layout built by AwardTeam. Once 100,000 keys are stored,
            // further awards are ignored until the room changes.
            if (!(e.CustomData is object[] d) || d.Length != 5 || !object.Equals(d[0], Protocol) || !(d[1] is string id) || id != LocalId() || !(d[2] is int amount) || amount <= 0 || amount > 10000 || !(d[3] is string guid) || guid.Length != 32 || !(d[4] is string reason) || reason.Length > 80 || receivedAwards.Count >= 100000) return;
            if (!receivedAwards.Add(e.Sender + ":" + guid)) return;
            try { Credit(id, amount, reason); }
            catch (Exception ex) { Logger.LogError(ex); }
        }

        private void Update()
        {
            if (!ready) return;
            string current = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : "";
            // Joining or leaving a room clears deduplication and the published cache and records
            // the master client.
            if (room != current) { room = current; receivedAwards.Clear(); published = ""; originalMaster = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0; }
            if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber != originalMaster) blocked = true;
            if (menu && !SkillArea()) SetMenu(false);
            if (Input.GetKeyDown(KeyCode.F6)) SetMenu(!menu);
            if (menu && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);
            if (menu) HoldMenuInput();
            // The rest runs at most once per second of unscaled time.
            if (Time.unscaledTime - lastTick < 1f) return; lastTick = Time.unscaledTime;
            if (growthEnabled.Value && !blocked) PublishLocal();
            RefreshLocalGrowth();
            if (!ActiveHost || !SkillArea()) return;
            try
            {
                foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                {
                    if (player == null) continue; string id = SemiFunc.PlayerGetSteamID(player);
                    if (!ValidId(id)) continue;
                    // The local player is reconciled from its own profile and remote players from
                    // their published summary.
                    if (id == LocalId()) Reconcile(id, Get(id));
                    else if (PhotonNetwork.InRoom && TryRemote(player, id, out Profile p)) Reconcile(id, p);
                }
            }
            catch (Exception e) { Logger.LogWarning(e); }
        }

        /// <summary>
        /// When a local stat total changes and already covers all allocated points, it invokes the
        /// matching PunManager ...RightAway method with that total. lastGrowth limits this to once
        /// per change.
        /// </summary>
        private void RefreshLocalGrowth()
        {
            if (!SkillArea() || PunManager.instance == null) return;
            string id = LocalId(); if (!ValidId(id)) return;
            var p = Get(id);
            string[] refreshers = { "UpdateGrabStrengthRightAway", "UpdateHealthRightAway", "UpdateEnergyRightAway", "UpdateSprintSpeedRightAway" };
            for (int b = 0; b < 4; b++)
            {
                if (p.Permanent[b] <= 0) continue;
                var d = Dict(b); if (d == null || !d.TryGetValue(id, out int total) || lastGrowth[b] == total) continue;
                lastGrowth[b] = total; Logger.LogInfo(labels[b] + " Permanent=" + p.Permanent[b] + " Total=" + total);
                // A total below the allocated points means the host has not finished applying them
                // yet.
                if (total < p.Permanent[b]) continue;
                var refresh = AccessTools.Method(typeof(PunManager), refreshers[b], new[] { typeof(string), typeof(int) });
                if (refresh != null) { refresh.Invoke(PunManager.instance, new object[] { id, total }); Logger.LogInfo("Growth refresh: " + labels[b] + " +" + total); }
            }
        }

        /// <summary>
        /// Runs from LateUpdate every 5 seconds. It logs health-stat diagnostics, reconciles when
        /// this client is the active host, and refreshes.
        /// </summary>
        private void CheckLocalGrowth()
        {
            if (!ready || !SkillArea()) return;
            if (Time.unscaledTime < nextGrowthCheck) return;
            nextGrowthCheck = Time.unscaledTime + 5.0f;
            string id = LocalId();
            if (!ValidId(id)) { Logger.LogInfo("Growth debug: No local ID"); return; }
            var p = Get(id); var health = Dict(1);
            Logger.LogInfo("Growth debug: HP permanent=" + p.Permanent[1] + " Host=" + Host + " ActiveHost=" + ActiveHost + " Dictionary=" + (health != null) + " PlayerFound=" + (health != null && health.ContainsKey(id)));
            if (ActiveHost && PlayerAvatar.instance != null) Reconcile(id, p);
            RefreshLocalGrowth();
            if (health != null && health.ContainsKey(id)) Logger.LogInfo("Growth debug: HP total=" + health[id]);
        }

        private bool ReadLocal(out int[] v)
        {
            // Layout: [0] progress, [1] unspent, [2..5] allocated per branch, [6] XP for next
            // level, [7] cap, [8] level.
            v = new int[9]; string id = LocalId();
            if (!ready || !growthEnabled.Value || !ValidId(id) || blocked) return false;
            var p = Get(id); v[0] = p.Progress; v[1] = p.Unspent; Array.Copy(p.Permanent, 0, v, 2, 4); v[6] = NeedXP(p.Level); v[7] = Cap; v[8] = p.Level; return true;
        }
        private void OnGUI()
        {
            if (!ready || !show || !SkillArea()) return;
            bool have = ReadLocal(out int[] v) && !blocked;
            // When the menu is closed, only a small HUD box with level, XP and skill points is
            // drawn.
            if (!menu) { GUI.Box(new Rect(18, 75, 300, 74), ""); GUI.Label(new Rect(28, 80, 280, 22), have ? "GROWTH LV " + v[8] + "  EXP " + v[0] + "/" + v[6] : "GROWTH waiting / suspended"); GUI.Label(new Rect(28, 103, 280, 22), have ? "Skill points: " + v[1] + "  | F6: Skill Menu" : "F6: Skill Menu"); return; }
            // A lower GUI.depth draws on top, so the menu sits above other OnGUI output. The
            // original depth is restored in finally.
            int old = GUI.depth; GUI.depth = -100;
            try
            {
                float width = Mathf.Min(480, Screen.width - 24), height = 300, x = (Screen.width - width) / 2, y = (Screen.height - height) / 2;
                GUI.Box(new Rect(x, y, width, height), "REPO GROWTH / Permanent skills");
                GUI.Label(new Rect(x + 18, y + 28, width - 36, 24), have ? "Level " + v[8] + "     XP " + v[0] + "/" + v[6] : "Waiting for host / suspended");
                GUI.Label(new Rect(x + 18, y + 54, width - 36, 24), have ? "Available skill points: " + v[1] : "");
                if (have)
                {
                    for (int b = 0; b < 4; b++)
                    {
                        float row = y + 87 + b * 42;
                        GUI.Label(new Rect(x + 18, row, width - 130, 30), labels[b] + "   +" + v[b + 2] + " / " + v[7]);
                        bool enabled = GUI.enabled;
                        // Button enabling mirrors RequestSpend's checks, so a button is greyed out
                        // when a click would be refused.
                        GUI.enabled = enabled && v[1] > 0 && v[b + 2] < v[7] && Time.unscaledTime >= nextSpend;
                        if (GUI.Button(new Rect(x + width - 100, row, 82, 32), "+1 SP")) RequestSpend(b);
                        GUI.enabled = enabled;
                    }
                }
                if (GUI.Button(new Rect(x + width - 128, y + height - 36, 110, 26), "Close (F6)")) SetMenu(false);
            }
            finally { GUI.depth = old; }
        }
        /// <summary>
        /// Writes only the local profile as one 9-field line (id, xp, p0–p3, unspent, level,
        /// progress) to a temp file. It then swaps it in, keeping a .bak copy. Other IDs read by
        /// Load are not written back.
        /// </summary>
        private bool Save()
        {
            try
            {
                string temp = file + ".tmp", id = LocalId(); if (!ValidId(id)) return false; var p = Get(id);
                File.WriteAllLines(temp, new[] { id + "\t" + p.XP + "\t" + string.Join("\t", p.Permanent) + "\t" + p.Unspent + "\t" + p.Level + "\t" + p.Progress });
                if (File.Exists(file)) File.Replace(temp, file, file + ".bak"); else File.Move(temp, file);
                return true;
            }
            catch (Exception e) { Logger.LogError(e); return false; }
        }
        private void Load()
        {
            try
            {
                // Falls back to a second file name in the config folder when the main file does
                // not exist.
                string source = File.Exists(file) ? file : Path.Combine(Paths.ConfigPath, "den.repo.growth.progress.tsv"); if (!File.Exists(source)) return;
                foreach (string line in File.ReadAllLines(source))
                {
                    // Accepts lines of 2, 6, 7 or 9 fields; others are skipped.
                    string[] s = line.Split('\t'); if (s.Length != 2 && s.Length != 6 && s.Length != 7 && s.Length != 9) continue;
                    if (!ValidId(s[0]) || !int.TryParse(s[1], out int xp) || xp < 0 || xp > 100000000) continue;
                    var p = new Profile { XP = xp }; bool good = true;
                    if (s.Length >= 6) for (int i = 0; i < 4; i++) if (!int.TryParse(s[i + 2], out p.Permanent[i]) || p.Permanent[i] < 0 || p.Permanent[i] > 1000) good = false;
                    if (s.Length >= 7) { if (!int.TryParse(s[6], out p.Unspent) || p.Unspent < 0 || p.Unspent > 2000000) good = false; }
                    else p.Unspent = Math.Max(0, xp / Step - p.Permanent.Sum());
                    if (s.Length == 9) { if (!int.TryParse(s[7], out p.Level) || p.Level < 1 || p.Level > 2000002 || !int.TryParse(s[8], out p.Progress) || p.Progress < 0 || p.Progress > 1000000) good = false; }
                    else { p.Level = 1 + xp / Step; p.Progress = xp % Step; }
                    if (good) profiles[s[0]] = p;
                }
            }
            catch (Exception e) { Logger.LogError(e); blocked = true; }
        }

        private sealed class Profile { public int XP, Unspent, Progress, Level = 1; public readonly int[] Permanent = new int[4]; }
        private sealed class Applied { public IDictionary<string, int> Dict; public string Id; public int Count; }
        /// <summary>
        /// Each entry holds the ledger record, the stat value before stripping and the value after.
        /// </summary>
        private sealed class SaveState { public bool Owner, Reset; public readonly List<Tuple<Applied, int, int>> Values = new List<Tuple<Applied, int, int>>(); }
    }
}
