// The start: does the host's part and no more. It points the config folder somewhere, creates the
// plug-in the way BepInEx does, spawns the game's world, then runs each line read from standard
// input through the game console, runs a frame, and prints the console's new lines and the camera.
using System;
using System.Globalization;
using System.IO;
using AlbeRel.FirstPersonPOV;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<FirstPersonPOVPlugin>();
World.Spawn();
Engine.RunFrame();
PrintCamera();
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    int seen = World.Console.m_output.Count;
    World.Console.TryRunCommand(line);
    Engine.RunFrame();
    for (int index = seen; index < World.Console.m_output.Count; index++) Console.WriteLine(World.Console.m_output[index]);
    PrintCamera();
}

static void PrintCamera()
{
    Camera camera = GameCamera.instance.GetComponent<Camera>();
    bool firstPerson = Vector3.Distance(camera.transform.position, Player.m_localPlayer.m_eye.position) < 0.3f;
    Console.WriteLine("camera " + camera.transform.position + " fov " + camera.fieldOfView.ToString("0.#", CultureInfo.InvariantCulture) +
        " first person: " + (firstPerson ? "yes" : "no"));
}
