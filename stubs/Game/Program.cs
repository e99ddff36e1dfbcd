// Stand-in for the game client Main.exe: records in game.log, in its working folder, that it
// started and the display settings it found there, then exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        string settings = File.Exists("settings.json") ? File.ReadAllText("settings.json") : "(nenhuma)";
        File.AppendAllText("game.log", "jogo iniciado em " + Environment.CurrentDirectory + " | configuracoes: " + settings + Environment.NewLine);
    }
}
