// Stand-in for the game's own classes (global namespace). It is not the game: only the members that the plug-in reaches
// directly, or by name through Harmony and reflection, each doing its plain part so that a host can play a run.
// Methods that Harmony patches are kept from inlining, so the host's calls reach the patches.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Managers publish themselves through static instance fields set in Awake. RunManager holds the
/// current area, which SemiFunc's RunIs checks read. ChangeLevel sends a failed run to LobbyMenu, a
/// completed Level to Shop and any other call to Level, loading the scene named after that area.
/// PunManager's Upgrade methods add to StatsManager's four per-player tables, while its RightAway
/// methods overwrite entries in a separate live map. StatsManager writes those tables to a .save
/// file as tab-separated rows of table, id and value, and LoadGame clears all four tables before it
/// reads the rows back.
/// </summary>
public enum RunArea { MainMenu, LobbyMenu, Lobby, Level, Shop }

public static class SemiFunc
{
    public static bool IsMultiplayer() { return PhotonNetwork.InRoom; }
    public static bool RunIsLevel() { return RunIs(RunArea.Level); }
    public static bool RunIsShop() { return RunIs(RunArea.Shop); }
    public static bool RunIsLobby() { return RunIs(RunArea.Lobby); }
    public static bool RunIsLobbyMenu() { return RunIs(RunArea.LobbyMenu); }
    private static bool RunIs(RunArea area) { return RunManager.instance != null && RunManager.instance.area == area; }
    public static List<PlayerAvatar> PlayerGetAll() { return GameDirector.instance.PlayerList; }
    public static string PlayerGetSteamID(PlayerAvatar player) { return player.steamID; }
    public static bool LevelGenDone() { return RunManager.instance != null && RunManager.instance.levelGenerated; }
    public static void InputDisableMovement() { InputManager.instance.movementDisabledAt = Time.unscaledTime; }
    public static void InputDisableAiming() { InputManager.instance.aimingDisabledAt = Time.unscaledTime; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public RunArea area;
    public bool levelGenerated;
    private void Awake() { instance = this; }

    /// <summary>Puts the run in an area and loads its scene.</summary>
    public void SetArea(RunArea next)
    {
        area = next; levelGenerated = false;
        SceneManager.LoadScene(next.ToString());
        levelGenerated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        SetArea(_levelFailed ? RunArea.LobbyMenu : _completedLevel && area == RunArea.Level ? RunArea.Shop : RunArea.Level);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    /// <summary>The saves' folder, under the game's folder.</summary>
    public string saveFolder = "saves";
    private void Awake() { instance = this; }

    /// <summary>The four upgrade tables by field name.</summary>
    public Dictionary<string, Dictionary<string, int>> Tables
    {
        get
        {
            return new Dictionary<string, Dictionary<string, int>> { ["playerUpgradeStrength"] = playerUpgradeStrength, ["playerUpgradeHealth"] = playerUpgradeHealth, ["playerUpgradeStamina"] = playerUpgradeStamina, ["playerUpgradeSpeed"] = playerUpgradeSpeed };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        Directory.CreateDirectory(saveFolder);
        File.WriteAllLines(Path.Combine(saveFolder, fileName + ".save"), Tables.SelectMany(t => t.Value.Select(e => t.Key + "\t" + e.Key + "\t" + e.Value)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        var rows = File.ReadAllLines(Path.Combine(saveFolder, fileName + ".save")).Select(l => l.Split('\t')).ToArray();
        var tables = Tables;
        foreach (var t in tables.Values) t.Clear();
        foreach (var s in rows) tables[s[0]][s[1]] = int.Parse(s[2]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats() { foreach (var t in Tables.Values) t.Clear(); }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    /// <summary>The live stats that the UpdateRightAway methods set, keyed by stat and steam id.</summary>
    public readonly Dictionary<string, int> live = new Dictionary<string, int>();
    private void Awake() { instance = this; }

    private static void Add(Dictionary<string, int> stat, string steamID, int value) { stat.TryGetValue(steamID, out int now); stat[steamID] = now + value; }
    public void UpgradePlayerGrabStrength(string steamID, int value) { Add(StatsManager.instance.playerUpgradeStrength, steamID, value); }
    public void UpgradePlayerHealth(string steamID, int value) { Add(StatsManager.instance.playerUpgradeHealth, steamID, value); }
    public void UpgradePlayerEnergy(string steamID, int value) { Add(StatsManager.instance.playerUpgradeStamina, steamID, value); }
    public void UpgradePlayerSprintSpeed(string steamID, int value) { Add(StatsManager.instance.playerUpgradeSpeed, steamID, value); }
    public void UpdateGrabStrengthRightAway(string steamID, int value) { live["Strength " + steamID] = value; }
    public void UpdateHealthRightAway(string steamID, int value) { live["Health " + steamID] = value; }
    public void UpdateEnergyRightAway(string steamID, int value) { live["Stamina " + steamID] = value; }
    public void UpdateSprintSpeedRightAway(string steamID, int value) { live["Speed " + steamID] = value; }
}

public class ExtractionPoint : MonoBehaviour
{
    public bool stateStart;
    /// <summary>Runs on every frame of the complete state; the first run ends the state's start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete() { stateStart = false; }
}

public class EnemyParent : MonoBehaviour { }

public class EnemyHealth : MonoBehaviour
{
    public bool dead;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death(Vector3 _deathDirection) { dead = true; }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string steamID;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float inputDisabledUntil;
    private void Awake() { instance = this; }
    public void InputDisable(float time) { inputDisabledUntil = Time.unscaledTime + time; }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public readonly List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public float inputDisabledUntil;
    private void Awake() { instance = this; }
    public void SetDisableInput(float time) { inputDisabledUntil = Time.unscaledTime + time; }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float movementDisabledAt = -1, aimingDisabledAt = -1;
    private void Awake() { instance = this; }
}
