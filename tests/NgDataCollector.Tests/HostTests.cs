/*
 * Checks the host figures in the shared run's URL, which depend on the machine, so most tests
 * demand only plausible values. The disk type is checked for consistency with GetDiskType on the
 * reported speed. The connection type is tested through a temporary powershell script placed first
 * on PATH that prints a fixed adapter table.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NgDataCollector.Tests
{
    [Collection("Stand-ins")]
    public class HostTests
    {
        private readonly CollectedRun _run;

        public HostTests(CollectedRun run)
        {
            _run = run;
        }

        [Fact]
        public void HardwareFiguresAreCollected()
        {
            // Fails if the processor name is either of these two texts.
            Assert.DoesNotContain(_run.Text("processorName"), new[] { "N/A", "Erro na coleta" });
            Assert.True(_run.Number("coreCount") > 0);
            Assert.True(_run.Number("totalRamGB") > 0);
            Assert.True(_run.Number("diskTotalGB") > 0);
        }

        [Fact]
        public void DiskTypeFollowsTheMeasuredWriteSpeed()
        {
            using (var form = new MainForm())
            {
                // The speed differs between machines, so the test requires that the band
                // GetDiskType gives for the reported speed equals the reported type.
                Assert.Equal(Private.Call<string>(form, "GetDiskType", _run.Number("diskWriteSpeedMBps")), _run.Text("diskType"));
            }
        }

        [Fact]
        public void ConnectionTypeCpuScoreAndInternetSpeedsAreMeasured()
        {
            Assert.Contains(_run.Text("connectionType"), new[] { "Wi-Fi", "Cabeada", "Desconhecido" });
            Assert.True(_run.Number("cpuMultiCoreScore") > 0);
            Assert.True(_run.Number("internetUploadSpeedMbps") > 0);
            Assert.True(_run.Number("internetDownloadSpeedMbps") > 0);
        }

        /// <summary>
        /// In the first row the Ethernet line is Disconnected and the result is Wi-Fi. In the third
        /// row no Wi-Fi or Ethernet adapter is Up, which gives Desconhecido.
        /// </summary>
        [Theory]
        [InlineData("Wi-Fi      Up           866.7 Mbps Native 802.11\nEthernet   Disconnected 0 bps      802.3", "Wi-Fi")]
        [InlineData("Ethernet   Up           1 Gbps     802.3", "Cabeada")]
        [InlineData("Bluetooth  Disconnected 3 Mbps     BlueTooth", "Desconhecido")]
        public void ConnectionTypeComesFromTheAdapterTable(string adapters, string connectionType)
        {
            // A fresh folder per run keeps the cases from sharing a script.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string powershell = Path.Combine(folder, "powershell");
            // The quoted END delimiter stops the shell from expanding anything inside the adapter
            // rows, so they print exactly as written.
            File.WriteAllText(powershell, "#!/bin/sh\ncat <<'END'\nName       Status       LinkSpeed  MediaType\n" + adapters + "\nEND\n");
            Process.Start("chmod", "+x " + powershell).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder ahead of the fixture's stubs/bin makes this script the powershell
            // that gets found first.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                using (var form = new MainForm())
                {
                    Assert.Equal(connectionType, Private.Call<string>(form, "ObterTipoDeConexao"));
                }
            }
            finally
            {
                // PATH belongs to the whole process, so it is restored even when the assertion
                // fails, before later tests run.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }
    }
}
