/*
 * Console smoke test that drives an AuraDriver through a fixed sequence: choose simulated or port
 * mode, find the sample data folder, load effects, connect, play notes, an effect and a MIDI file,
 * then stop. In simulation it also checks the driver's statistics. Any exception prints its
 * message and returns exit code 1; success returns 0.
 */
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // No arguments, or a first argument of "--simulate", selects simulation; otherwise the
            // arguments must be "--port NAME", e.g. {"--port","COM14"} connects to args[1].
            var simulate = args.Length == 0 || args[0] == "--simulate";
            if (!simulate && (args.Length < 2 || args[0] != "--port")) {
                throw new ArgumentException("--simulate または --port COM14 を指定してください。");
            }

            // Find AURA sample data by walking up from the application directory
            string dataDir = null;
            // Checks the base directory, then each parent up to the root, and takes the first that
            // contains the relative data path, so the nearest match wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory);
                 dir != null;
                 dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName,
                    "01_Unityに入れる/Assets/StreamingAssets/AURA");
                if (Directory.Exists(candidate)) { dataDir = candidate; break; }
            }
            if (dataDir == null) {
                throw new DirectoryNotFoundException("SDK内のサンプルデータが見つかりません。");
            }

            using var driver = new Aura.Embedded.AuraDriver(simulate);
            Console.WriteLine(Aura.Embedded.AuraDriver.Version);
            Console.WriteLine("ポート: " + string.Join(", ",
                Aura.Embedded.AuraDriver.GetPorts()));
            driver.LoadEffects(Path.Combine(dataDir, "apg_effects.json"));
            driver.SetLevels(100, 70, 65);
            driver.Connect(simulate ? "SIM" : args[1]);

            // Wait for connection (max 8 seconds)
            var until = DateTime.UtcNow.AddSeconds(8);
            // Connecting finishes asynchronously, so this polls every 10 ms and throws with the
            // current Status if the driver is still connecting after 8 seconds.
            while (driver.State == Aura.Embedded.AuraState.Connecting)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(driver.Status);
                System.Threading.Thread.Sleep(10);
            }
            // Leaving Connecting without being connected means the attempt failed; LastError
            // carries the reason.
            if (!driver.Connected) throw new Exception(driver.LastError);

            Console.WriteLine(driver.Status);
            driver.SetTone(1, 0, 128, 200, 128);
            driver.NoteOn(1, 60, 100);
            System.Threading.Thread.Sleep(200);
            driver.NoteOff(1, 60);
            driver.PlayEffect("SELECT");
            driver.LoadMidi(
                Path.Combine(dataDir, "PACKMENU.MID"),
                Path.Combine(dataDir, "PACKMENU.ccd"));
            driver.Play(true);
            System.Threading.Thread.Sleep(500);
            driver.Pause(true); System.Threading.Thread.Sleep(100); driver.Pause(false);
            driver.SetTempo(1.25);
            driver.SetDrums(Aura.Embedded.AuraDrums.Pcm, 65);
            driver.NoteOn(10, 36, 100);
            System.Threading.Thread.Sleep(100);
            driver.Stop();
            driver.AllNotesOff();
            System.Threading.Thread.Sleep(100);

            if (simulate) {
                driver.GetSimulationStatistics(out var registers, out var pcm, out var flash);
                // A valid simulation must record register writes and PCM activity but no flash
                // activity.
                if (registers == 0 || pcm == 0 || flash != 0) throw new Exception("Simulation invariant failed");
                Console.WriteLine(
                    $"AURA_CSHARP_OK registers={registers} pcm={pcm} flash={flash}");
            }
            // Disconnects explicitly; the using declaration still disposes the driver on every
            // exit path, including exceptions.
            driver.Disconnect();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
