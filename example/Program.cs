// The host example: it does the loader's and the game's part around the plug-in, on the stand-ins in stubs/, reading
// one command a line from standard input (the README lists them).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace RepoGrowth.Example
{
    /// <summary>
    /// Plays the loader and the game around one plug-in: the constructor builds the game's
    /// singletons and then the plug-in, Run turns one text command into calls on them, and Dispose
    /// takes the plug-in down.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string SteamId = "76561198000000001";
        /// <summary>
        /// The local player's avatar, which room and leave hand back to PlayerAvatar.instance after
        /// as has pointed it elsewhere.
        /// </summary>
        private readonly PlayerAvatar own;
        private readonly Plugin plugin;

        /// <summary>Builds the game's world under the game's folder, then loads the plug-in as the loader does.</summary>
        public Host(string gameFolder)
        {
            PhotonNetwork.LeaveRoom();
            // Must come before the plug-in is created: BaseUnityPlugin's constructor reads
            // ConfigPath to place the .cfg, so a later assignment would leave the config under the
            // current folder.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            var world = new GameObject();
            // AddComponent runs each Awake at once, which sets the instance fields that SemiFunc
            // and the commands read, all before the plug-in exists.
            world.AddComponent<RunManager>(); world.AddComponent<StatsManager>().saveFolder = Path.Combine(gameFolder, "saves");
            world.AddComponent<PunManager>(); world.AddComponent<GameDirector>(); world.AddComponent<PlayerController>(); world.AddComponent<InputManager>();
            // PlayerAvatar has no Awake, so its instance is set here by hand.
            PlayerAvatar.instance = own = AddAvatar(SteamId);
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            plugin = new GameObject().AddComponent<Plugin>();
        }

        public void Dispose() { UnityEngine.Object.Destroy(plugin.gameObject); PhotonNetwork.LeaveRoom(); }

        /// <summary>
        /// The PhotonView comes first so room and player can set its Owner; the list it joins is
        /// what SemiFunc.PlayerGetAll returns.
        /// </summary>
        private static PlayerAvatar AddAvatar(string steamId)
        {
            var o = new GameObject(); o.AddComponent<PhotonView>();
            var avatar = o.AddComponent<PlayerAvatar>(); avatar.steamID = steamId;
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        private static void Frames(int count)
        {
            // Network events queued so far are delivered before each 0.1-second frame, so one
            // frame is a tenth of a second of wait.
            for (int i = 0; i < count; i++) { PhotonNetwork.DeliverEvents(); Engine.RunFrame(.1f); }
        }

        private static int Number(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>Runs one command and returns what it prints.</summary>
        public string Run(string line)
        {
            // A blank line splits to nothing and reaches case null; a command short of arguments
            // throws IndexOutOfRangeException at a[1], which Main prints as an error.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var pun = PunManager.instance; var stats = StatsManager.instance;
            switch (a.FirstOrDefault())
            {
                case null: break;
                // wait 1.1 runs 11 frames; Math.Round goes to even on a half, so wait 0.25 runs 2.
                case "wait": Frames((int)Math.Round(double.Parse(a[1], CultureInfo.InvariantCulture) * 10)); break;
                // The key is down only during the next frame, so a wait must follow; key names
                // ignore case.
                case "key": Input.Press(Enum.Parse<KeyCode>(a[1], true)); break;
                case "click": GUI.Click(Number(a[1]), Number(a[2])); break;
                case "area": RunManager.instance.SetArea(Enum.Parse<RunArea>(a[1], true)); break;
                // clear goes from Level to Shop and from any other area to Level; fail always goes
                // to LobbyMenu.
                case "clear": RunManager.instance.ChangeLevel(true, false); break;
                case "fail": RunManager.instance.ChangeLevel(false, true); break;
                case "extract":
                    var point = new GameObject().AddComponent<ExtractionPoint>(); point.stateStart = true;
                    // StateComplete runs on two frames of the same point: the first ends its start
                    // state, the second finds it already ended.
                    for (int i = 0; i < 2; i++) { point.StateComplete(); Frames(1); }
                    break;
                case "kill":
                    for (int i = Number(a[1]); i > 0; i--)
                    {
                        // EnemyParent sits on the parent, so GetComponentInParent from the enemy
                        // finds it; Death then runs twice on the same enemy.
                        var enemy = new GameObject { parent = new GameObject() }; enemy.parent.AddComponent<EnemyParent>();
                        var health = enemy.AddComponent<EnemyHealth>(); health.Death(default); health.Death(default);
                    }
                    break;
                case "upgrade":
                    string id = PlayerAvatar.instance.steamID;
                    if (a[1] == "strength") pun.UpgradePlayerGrabStrength(id, 1);
                    else if (a[1] == "health") pun.UpgradePlayerHealth(id, 1);
                    else if (a[1] == "stamina") pun.UpgradePlayerEnergy(id, 1);
                    else if (a[1] == "speed") pun.UpgradePlayerSprintSpeed(id, 1);
                    else throw new ArgumentException("branch: strength, health, stamina or speed");
                    break;
                case "save": stats.SaveGame(a[1]); break;
                case "load": stats.LoadGame(a[1]); break;
                case "reset": stats.ResetAllStats(); break;
                case "room": PhotonNetwork.JoinRoom(a[1]); PlayerAvatar.instance = own; own.GetComponent<PhotonView>().Owner = PhotonNetwork.LocalPlayer; break;
                case "player": AddAvatar(a[2]).GetComponent<PhotonView>().Owner = PhotonNetwork.AddPlayer(Number(a[1])); break;
                case "as":
                    PhotonNetwork.SetLocalPlayer(Number(a[1]));
                    PlayerAvatar.instance = SemiFunc.PlayerGetAll().First(p => p.GetComponent<PhotonView>().Owner == PhotonNetwork.LocalPlayer);
                    break;
                case "master": PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[Number(a[1])]); break;
                case "leave":
                    // Drops every avatar but the own one and clears its owner, undoing room,
                    // player and as.
                    PhotonNetwork.LeaveRoom(); SemiFunc.PlayerGetAll().RemoveAll(p => p != own);
                    PlayerAvatar.instance = own; own.GetComponent<PhotonView>().Owner = null;
                    break;
                case "screen":
                    var input = InputManager.instance; float now = Time.unscaledTime;
                    // Director and controller hold input while their until-time is ahead of now;
                    // movement and aiming keep the time of their last disable call, so they show
                    // True only if it came in the latest frame.
                    return string.Concat(GUI.Drawn.Select(d => $"{d.Kind} ({d.Rect.x},{d.Rect.y},{d.Rect.width},{d.Rect.height}) \"{d.Text}\"{(d.Enabled ? "" : " disabled")}\n"))
                        + $"cursor {Cursor.lockState}, visible {Cursor.visible}\n"
                        + $"game input held: director {GameDirector.instance.inputDisabledUntil > now}, controller {PlayerController.instance.inputDisabledUntil > now}, movement {input.movementDisabledAt == now}, aiming {input.aimingDisabledAt == now}";
                case "stats":
                    return string.Concat(stats.Tables.Select(t => t.Key + ":" + string.Concat(t.Value.Select(e => $" {e.Key}={e.Value}")) + "\n"))
                        + "live:" + string.Concat(pun.live.Select(e => $" {e.Key}={e.Value}"));
                default: throw new ArgumentException("unknown command " + a[0]);
            }
            return "";
        }
    }

    public static class Program
    {
        public static void Main()
        {
            using var host = new Host(Directory.GetCurrentDirectory());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                // An exception ends only its own command: the message is printed and reading goes
                // on.
                try { string output = host.Run(line); if (output.Length > 0) Console.WriteLine(output); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }
    }
}
