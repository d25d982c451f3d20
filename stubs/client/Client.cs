// Stand-in for the game client: prints the folder it runs from and its client_config.json, then exits.
using System;
using System.IO;
static class Client{static void Main(){string dir=AppDomain.CurrentDomain.BaseDirectory;Console.WriteLine("Cliente iniciado em "+dir+" com "+File.ReadAllText(Path.Combine(dir,"client_config.json")).Trim());}}
