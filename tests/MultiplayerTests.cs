/*
 * Runs the host console program in child processes, one per player, and drives each through text
 * commands on standard input, reading standard output back. Player.Run ends each batch with a
 * label command and reads until that label comes back, which makes every call synchronous. Session
 * starts a host with two containers, reads its port and joins a client, and Exchange lets both run
 * frames at once so messages cross. The tests check where a transfer commit is applied: locally in
 * this process, on the host for its own pour, on the host for a client's pour with the result sent
 * back, and not at all when the host changed the containers meanwhile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

/// <summary>
/// Multiplayer runs the console host with the multiplayer mod stand-in in separate processes, one
/// per player, joined on this machine; this test process never loads that mod.
/// </summary>
public class MultiplayerTests
{
    /// <summary>The host's commands for tipping the bottle into the glass (the moves of PourTests).</summary>
    private static readonly string[] Pour =
    {
        "pointer 1046 292", "frames 1", "press", "frames 1", "pointer 1046 450", "frames 3", "pointer 1046 600", "frames 3", "release",
        "pointer 1150 600", "frames 1", "press right", "frames 2", "pointer 1150 650", "frames 2", "pointer 1150 750", "frames 2",
        "pointer 1150 850", "frames 2", "pointer 1150 950", "frames 2", "pointer 1100 1000", "frames 2", "pointer 1050 1040", "frames 2",
        "release right", "pointer 1129 1023", "frames 1", "press", "frames 2", "pointer 1100 950", "frames 2", "pointer 1080 880",
        "frames 2", "pointer 1060 800", "frames 2", "pointer 1060 740", "frames 2", "release", "frames 180"
    };

    private sealed class Player : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Counter that gives every batch a distinct label, so a label echoed for an earlier batch
        /// can't end a later read.
        /// </summary>
        private int marks;

        public Player()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RealisticLiquidTransfer.csproj"))) root = Path.GetDirectoryName(root);
            // Walks up from the test output folder to the folder holding the project file, then
            // builds the host path from it, reusing the name of the test output folder's parent.
            string host = Path.Combine(root, "stubs", "Host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Host.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{host}\" multiplayer") { RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            string mark = "@done" + ++marks;
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.WriteLine("label " + mark);
            StringBuilder output = new StringBuilder();
            // A null line means the process's output closed before the label arrived; the
            // exception carries everything read so far.
            for (string line; (line = process.StandardOutput.ReadLine()) != mark;)
                output.AppendLine(line ?? throw new EndOfStreamException(output.ToString()));
            return output.ToString();
        }

        public float Amount(string name) =>
            float.Parse(Regex.Match(Run("show " + name), name + @": \w+ ([\d.]+)/").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        public void Dispose()
        {
            process.StandardInput.WriteLine("quit");
            // Gives the process ten seconds to exit after quit, then kills it.
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }

    /// <summary>Both players run frames at once for a while, so messages each way arrive and are handled; returns what the client printed.</summary>
    private static string Exchange(Player host, Player client)
    {
        // The client's batch starts on another thread before the host's, because each Run blocks
        // until its own label; run one after the other, one side would sit idle while the other
        // waited.
        Task<string> clientRun = Task.Run(() => client.Run("wait 1000"));
        host.Run("wait 1000");
        return clientRun.Result;
    }

    /// <summary>A host with a glass and a bottle of water, and a client joined to it that has received both.</summary>
    private static (Player host, Player client) Session()
    {
        Player host = new Player();
        // The host prints the port it listens on, which the client joins next.
        string port = Regex.Match(host.Run("host", "spawn a glass", "spawn b bottle water 500"), @"port (\d+)").Groups[1].Value;
        Player client = new Player();
        client.Run("join " + port);
        // One exchange lets the client receive both spawned containers before any test uses them.
        Exchange(host, client);
        return (host, client);
    }

    [Fact]
    public void WithoutTheMultiplayerModTransfersCommitLocally()
    {
        // With no assembly of that name loaded in this process, the bridge has to pick the local
        // route.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "Together");
        Assert.Equal(TransferCommitRoute.Local, MultiplayerTransferBridge.GetRoute());
    }

    [Fact]
    public void TheHostCommitsItsOwnTransferToItsContainers()
    {
        using Player host = new Player();
        // The host's own transfer and the pour moves are followed by escape, which commits on the
        // host itself.
        host.Run("host", "spawn a glass", "spawn b bottle water 500", "transfer a b");
        host.Run(Pour);
        host.Run("escape");

        Assert.InRange(host.Amount("a"), 1f, 250f);
        Assert.True(host.Amount("b") < 500f);
    }

    [Fact]
    public void AClientsCommitIsAppliedByTheHostAndComesBack()
    {
        var (host, client) = Session();
        using (host)
        using (client)
        {
            client.Run("transfer a b");
            client.Run(Pour);
            client.Run("escape");
            // Right after escape the client's glass is still empty: its commit goes to the host,
            // and only the host's result, after an exchange, updates it.
            Assert.Equal(0f, client.Amount("a"));
            Exchange(host, client);

            float poured = host.Amount("a");
            Assert.InRange(poured, 1f, 250f);
            // The bottle lost at least what the glass gained, with a 0.01 margin for rounding,
            // since spilled liquid is lost.
            Assert.True(host.Amount("b") < 500f - poured + 0.01f);
            Assert.Equal(poured, client.Amount("a"));
        }
    }

    [Fact]
    public void TheHostRefusesACommitOnContainersThatChangedMeanwhile()
    {
        var (host, client) = Session();
        using (host)
        using (client)
        {
            client.Run("transfer a b");
            // While the client's minigame is still open, the host turns on quick transfer and
            // combines a with b with shift held, changing both containers before the client's
            // escape sends its commit.
            host.Run("setting " + UnlockQuickLiquidTransferSetting.Name + " true", "key shift down", "combine a b");
            client.Run("escape");

            Assert.Contains("The container changed while the minigame was open.", Exchange(host, client));
            // The host keeps the quick-transfer result, and the refused commit leaves the client's
            // glass empty.
            Assert.Equal(250f, host.Amount("a"));
            Assert.Equal(0f, client.Amount("a"));
        }
    }
}
