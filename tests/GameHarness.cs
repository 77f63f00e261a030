// Starts the plug-in and the world the way the example does, drives input and frames, and reads
// the console. Disposing destroys the plug-in's object, which runs OnDestroy and removes its patches.
using System;
using System.Collections.Generic;
using System.IO;
using AlbeRel.FirstPersonPOV;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirstPersonPOV.Tests
{
    internal sealed class GameHarness : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _stdout = System.Console.Out;
        private GameObject _host;

        internal GameHarness(string configFolder = null)
        {
            ConfigFolder = configFolder ?? Directory.CreateTempSubdirectory("ffpov").FullName;
            Start();
        }

        internal string ConfigFolder { get; }
        internal string ConfigPath => Path.Combine(ConfigFolder, "alberel.firstpersonpov.cfg");
        internal string Log => _log.ToString();
        internal Player Player => Player.m_localPlayer;
        internal GameCamera GameCamera => GameCamera.instance;
        internal Camera Camera => GameCamera.instance.GetComponent<Camera>();
        internal bool FirstPerson => Vector3.Distance(Camera.transform.position, Player.m_eye.position) < 0.3f;

        /// <summary>A config folder holding these files before the plug-in starts.</summary>
        internal static string Folder(params (string Name, string Text)[] files)
        {
            string folder = Directory.CreateTempSubdirectory("ffpov").FullName;
            foreach ((string name, string text) in files) File.WriteAllText(Path.Combine(folder, name), text);
            return folder;
        }

        /// <summary>Creates the plug-in as BepInEx does, then the game's world, and runs one frame.</summary>
        internal void Start()
        {
            System.Console.SetOut(_log);
            Paths.ConfigPath = ConfigFolder;
            _host = new GameObject("BepInEx_Manager");
            _host.AddComponent<FirstPersonPOVPlugin>();
            World.Spawn();
            Engine.RunFrame();
        }

        /// <summary>Destroys the plug-in and the world, keeping the config folder.</summary>
        internal void Stop()
        {
            UnityEngine.Object.Destroy(_host);
            Engine.Reset();
            Floating.waterLevel = -10000f;
            System.Console.SetOut(_stdout);
        }

        internal void DestroyPlugin() => UnityEngine.Object.Destroy(_host);

        /// <summary>Types a line into the game console, runs a frame and returns what it printed.</summary>
        internal List<string> Type(string line)
        {
            int seen = World.Console.m_output.Count;
            World.Console.TryRunCommand(line);
            Engine.RunFrame();
            return World.Console.m_output.GetRange(seen, World.Console.m_output.Count - seen);
        }

        internal void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame();
        }

        /// <summary>Scrolls in fully; a second frame lets updates that run before the camera see the new zoom.</summary>
        internal void ZoomIn()
        {
            Input.scroll = 100f;
            Engine.RunFrame();
            Engine.RunFrame();
        }

        internal void ZoomOut()
        {
            Input.scroll = -100f;
            Engine.RunFrame();
            Engine.RunFrame();
        }

        internal void Look(float x, float y)
        {
            Input.mouseMovement = new Vector2(x, y);
            Engine.RunFrame();
        }

        internal string Setting(string key)
        {
            foreach (string line in File.ReadAllLines(ConfigPath))
            {
                if (line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        /// <summary>A transform of the player's by name, such as "Head" or "LeftHand".</summary>
        internal Transform Part(string name)
        {
            foreach (Transform part in Player.GetComponentsInChildren<Transform>(true))
            {
                if (part.gameObject.name == name) return part;
            }
            return null;
        }

        /// <summary>Runs a frame and reads the world during the gameplay camera's render, after the plug-in's pre-cull.</summary>
        internal T DuringRender<T>(Func<T> read)
        {
            T seen = default;
            Camera gameplay = Camera;
            void Probe(Camera camera)
            {
                if (camera == gameplay) seen = read();
            }
            Camera.onPreCull += Probe;
            try
            {
                Engine.RunFrame();
            }
            finally
            {
                Camera.onPreCull -= Probe;
            }
            return seen;
        }

        internal static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, bool bowDraw = false)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_attack.m_bowDraw = bowDraw;
            return item;
        }

        internal static float Yaw(Quaternion rotation) => Mathf.DeltaAngle(0f, rotation.eulerAngles.y);

        public void Dispose()
        {
            Stop();
            Directory.Delete(ConfigFolder, true);
        }
    }
}
