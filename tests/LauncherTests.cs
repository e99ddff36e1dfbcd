/*
 * End-to-end tests that drive the launcher through LauncherSession. Each test builds a fresh game
 * folder, usually starts the server over the copied release, and sends page commands. It then
 * checks the phases and message types the launcher prints, the resulting game files and the log.
 * The tests cover the first update, offline fallback, verify repair, pause and resume, and hash
 * checks on game files and on the launcher's self-update. They also cover game start, settings
 * validation, window actions and the limits of Http.GetBytes.
 */
using System.IO;
using System.Text.RegularExpressions;
using FenraRa.Launcher.Core;
using Xunit;

namespace FenraRa.Launcher.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void Ready_SendsInitAndApi_ThenUpdatesTheGame()
        {
            using (var s = new LauncherSession())
            {
                s.StartServer();
                s.Start();
                s.Cmd("ready");
                // init reports the game folder, here the session's temp game folder.
                Assert.Contains("\"gameDir\":\"" + s.GameDir + "\"", s.Type("init"));
                // The player count is expected from the release folder's api.json.
                Assert.Contains("\"players\":128", s.Type("api"));
                // The empty game folder forces a download, so a baixando phase with byte counts
                // comes before pronto.
                Assert.Contains("\"done\":", s.Phase("baixando"));
                s.Phase("pronto");
                Assert.Equal(File.ReadAllText(s.Release + "/files/data/mapas.cfg"), File.ReadAllText(s.GameFile("data/mapas.cfg")));
                Assert.True(File.Exists(s.GameFile("Main.exe")));
                // The log header carries the launcher version.
                Assert.Contains("==== FenraRa Launcher 1.0.0 |", File.ReadAllText(s.LogFile));
            }
        }

        [Fact]
        public void ServerDown_ApiFallsBackAndRunFailsWithoutCachedManifest()
        {
            using (var s = new LauncherSession())
            {
                // No StartServer, so Port stays 1 and both the API and the manifest fail; with no
                // cached manifest, the run ends in erro.
                s.Start();
                s.Cmd("ready");
                Assert.Contains("\"offline\":true", s.Type("api"));
                Assert.Contains("Nao foi possivel conectar", s.Phase("erro"));
                Assert.Contains("API indisponivel", File.ReadAllText(s.LogFile));
            }
        }

        [Fact]
        public void Offline_UsesCachedManifest_AndFailsWhenAFileIsMissing()
        {
            using (var s = new LauncherSession())
            {
                s.StartServer();
                // The first online run caches the manifest under DataDir.
                s.StartReady();
                s.StopServer();
                s.Cmd("resume");
                // After the server stops, resume loads the cached manifest, and the version
                // message carries offline true.
                Assert.Contains("\"type\":\"version\"", s.WaitFor("\"offline\":true"));
                Assert.Contains("modo offline", s.Phase("pronto"));
                File.Delete(s.GameFile("data/textos.txt"));
                s.Cmd("resume");
                // Offline, a missing file cannot be fetched, so the run errors instead of reaching
                // pronto.
                Assert.Contains("servidor de atualizacao esta indisponivel", s.Phase("erro"));
            }
        }

        [Fact]
        public void Verify_RepairsADamagedFileThatTheQuickScanPasses()
        {
            using (var s = new LauncherSession())
            {
                s.StartServer();
                s.StartReady();
                string file = s.GameFile("data/mapas.cfg"), good = File.ReadAllText(file);
                // Same length, other content: the quick scan's size check passes it.
                File.WriteAllText(file, new string('x', good.Length));
                s.Cmd("resume");
                s.Phase("pronto");
                // resume runs only the quick scan, so the damage stays.
                Assert.NotEqual(good, File.ReadAllText(file));
                s.Cmd("verify");
                // verify hashes every file and downloads the damaged one again.
                Assert.Contains("todos os arquivos estao integros", s.Phase("pronto"));
                Assert.Equal(good, File.ReadAllText(file));
            }
        }

        [Fact]
        public void Pause_StopsTheDownload_AndResumeFinishesIt()
        {
            using (var s = new LauncherSession())
            {
                // 600 KB at 300 KB/s takes about 2 s, long enough to pause in the middle of the
                // download.
                File.WriteAllBytes(s.Release + "/files/grande.pak", new byte[600 * 1024]);
                s.StartServer(bytesPerSecond: 300 * 1024);
                s.StartReady("baixando");
                s.Cmd("pause");
                s.Phase("pausado");
                s.Cmd("resume");
                s.Phase("pronto");
                Assert.Equal(600 * 1024, new FileInfo(s.GameFile("grande.pak")).Length);
                // The pause left a .part behind, and the next run removed it.
                Assert.Contains("Removido download incompleto", File.ReadAllText(s.LogFile));
            }
        }

        [Fact]
        public void Download_NeverMovesAFileWithAnotherHashIntoPlace()
        {
            using (var s = new LauncherSession())
            {
                // The throttled large file keeps the download running long enough for the edit
                // below to take effect.
                File.WriteAllBytes(s.Release + "/files/grande.pak", new byte[300 * 1024]);
                s.StartServer(bytesPerSecond: 300 * 1024);
                s.StartReady("baixando");
                // The file changes on the server after the manifest named its hash.
                File.WriteAllText(s.Release + "/files/data/mapas.cfg", new string('x', 29));
                Assert.Contains("data/mapas.cfg chegou diferente da versao oficial", s.Phase("erro"));
                // Neither the target nor the .part remains: the mismatched part was deleted and
                // never moved into place.
                Assert.False(File.Exists(s.GameFile("data/mapas.cfg")));
                Assert.False(File.Exists(s.GameFile("data/mapas.cfg.part")));
            }
        }

        [Fact]
        public void Play_RefusesATamperedExe_ThenStartsTheGameAndCloses()
        {
            using (var s = new LauncherSession())
            {
                s.StartServer();
                s.StartReady();
                string exe = s.GameFile("Main.exe");
                byte[] good = File.ReadAllBytes(exe), bad = (byte[])good.Clone();
                // Flipping one bit changes the hash, so play must refuse.
                bad[bad.Length - 1] ^= 1;
                File.WriteAllBytes(exe, bad);
                s.Cmd("play");
                Assert.Contains("foi alterado", s.Type("error"));
                File.WriteAllBytes(exe, good);
                s.Cmd("play");
                s.Type("launched");
                // The launcher exits after starting the game.
                Assert.True(s.Launcher.WaitForExit(20000));
                // The stub game writes game.log with its folder and the saved settings.
                LauncherSession.WaitForFile(s.GameFile("game.log"), "jogo iniciado em " + s.GameDir + " | configuracoes: {\"monitor\":0");
            }
        }

        [Fact]
        public void SelfUpdate_SwapsTheExeAndStartsTheNewLauncher()
        {
            using (var s = new LauncherSession())
            {
                Directory.CreateDirectory(s.Release + "/launcher");
                // The offered launcher is a copy of the running one, published under a higher
                // version.
                File.Copy(s.GameFile("FenraRa.Launcher.exe"), s.Release + "/launcher/FenraRa.Launcher.exe");
                s.ReleaseLauncher("{\"version\":\"1.0.1\",\"file\":\"launcher/FenraRa.Launcher.exe\"}");
                s.StartServer();
                s.StartReady("launcher");
                Assert.True(s.Launcher.WaitForExit(20000));
                // The old launcher exits after starting its replacement; the new one's log line
                // confirms the swap, and no .old file remains.
                LauncherSession.WaitForFile(s.LogFile, "Launcher atualizado para a versao");
                Assert.False(File.Exists(s.GameFile("FenraRa.Launcher.exe.old")));
                // The new launcher reads the same standard input.
                s.Cmd("close");
                // Two exit lines are needed, one from the old launcher and one from the new.
                LauncherSession.WaitForFile(s.LogFile, "Processo encerrado", 2);
            }
        }

        [Fact]
        public void SelfUpdate_RefusesAWrongHash_AndAMandatoryVersionBlocks()
        {
            using (var s = new LauncherSession())
            {
                string exe = s.GameFile("FenraRa.Launcher.exe"), before = Updater.Sha256File(exe);
                Directory.CreateDirectory(s.Release + "/launcher");
                File.Copy(exe, s.Release + "/launcher/FenraRa.Launcher.exe");
                // The given hash differs from the copied exe's, so the download must be refused
                // and the installed exe left byte for byte the same.
                s.ReleaseLauncher("{\"version\":\"1.0.1\",\"file\":\"launcher/FenraRa.Launcher.exe\",\"sha256\":\"" + new string('0', 64) + "\"}");
                s.StartServer();
                Assert.Contains("nao confere com a versao oficial", s.StartReady("erro"));
                Assert.Equal(before, Updater.Sha256File(exe));
                // Without a download, a mandatory newer launcher blocks the run.
                s.ReleaseLauncher("{\"version\":\"1.0.1\",\"mandatory\":true}");
                s.Cmd("resume");
                Assert.Contains("Esta versao do Launcher nao e\\u0027 mais suportada", s.Phase("erro"));
            }
        }

        [Fact]
        public void SaveSettings_WritesTheChoice_AndFixesWhatTheMonitorsCantTake()
        {
            using (var s = new LauncherSession())
            {
                s.Start();
                s.Cmd("ready");
                // Takes the first mode listed in init, so the test works with any screen.
                string mode = Regex.Match(s.Type("init"), "\"modes\":\\[\"([^\"]+)\"").Groups[1].Value;
                string chosen = "{\"monitor\":0,\"resolution\":\"" + mode + "\",\"fullscreen\":false}";
                s.Send("{\"cmd\":\"saveSettings\",\"settings\":" + chosen + "}");
                Assert.Contains(chosen, s.Type("settingsSaved"));
                Assert.Equal(chosen, File.ReadAllText(s.GameFile("settings.json")));
                // Monitor 7 and 1x1 are not available, so the reply is expected to keep the
                // previous valid choice.
                s.Send("{\"cmd\":\"saveSettings\",\"settings\":{\"monitor\":7,\"resolution\":\"1x1\",\"fullscreen\":false}}");
                Assert.Contains(chosen, s.Type("settingsSaved"));
                // With no settings given, the reply keeps the resolution and sets fullscreen to
                // true.
                s.Cmd("saveSettings");
                Assert.Contains("\"resolution\":\"" + mode + "\",\"fullscreen\":true", s.Type("settingsSaved"));
            }
        }

        [Fact]
        public void Window_OpenLogsBlocksLinksAndCloses()
        {
            using (var s = new LauncherSession())
            {
                s.Start();
                s.Cmd("openLogs");
                // The explorer found on stubs/bin prints a line starting with explorer:, naming
                // the folder it was given.
                Assert.Contains(s.DataDir + "/FenraRa Launcher/logs", s.WaitFor("explorer:"));
                // An http link is cancelled at navigation, and the file link below is refused by
                // the open command; both refusals are checked in the log.
                s.Send("navigate http://fenrara.example/");
                s.WaitFor("navegacao cancelada: http://fenrara.example/");
                s.Send("{\"cmd\":\"open\",\"url\":\"file:///etc/passwd\"}");
                s.Cmd("close");
                Assert.True(s.Launcher.WaitForExit(20000));
                string log = File.ReadAllText(s.LogFile);
                Assert.Contains("Link bloqueado (somente https): http://fenrara.example/", log);
                Assert.Contains("Link bloqueado (somente https): file:///etc/passwd", log);
                Assert.Contains("Fechar solicitado pelo botao X", log);
            }
        }

        [Fact]
        public void GetBytes_RefusesAnOversizeBodyAndAFailedStatus()
        {
            using (var s = new LauncherSession())
            {
                s.StartServer();
                // Http is called directly from the test process, against the stub server.
                string url = "http://127.0.0.1:" + s.Port + "/";
                Assert.Equal(File.ReadAllBytes(s.Release + "/api.json"), Http.GetBytes(url + "api.json", 1 << 20));
                // A 10-byte cap is below api.json's size, so the read stops with
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => Http.GetBytes(url + "api.json", 10));
                // A 404 becomes an IOException whose message holds the status.
                Assert.Contains("404", Assert.Throws<IOException>(() => Http.GetBytes(url + "nada.json", 1 << 20)).Message);
            }
        }
    }
}
