/*
 * Runs against the SQL server script that the shared fixture starts. It checks logins through
 * TryConnectToSql, compares database figures in the collected URL with the script's fixed sample
 * data, and drives GetScalarData directly. GetScalarData is generic, and Private.Call cannot
 * supply type arguments, so these tests close the MethodInfo themselves before invoking it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NgDataCollector.Tests
{
    [Collection("Stand-ins")]
    public class SqlServerTests
    {
        private readonly CollectedRun _run;

        public SqlServerTests(CollectedRun run)
        {
            _run = run;
        }

        [Fact]
        public void TryConnectToSqlAcceptsTheServersLoginAndReportsAWrongPassword()
        {
            using (var form = new MainForm())
            {
                Assert.True(Private.Call<bool>(form, "TryConnectToSql", "(local)", "SQLNG", "sa", "<sa-password>"));

                // Another spelling of the instance than the default, so that no MessageBox is shown.
                Assert.False(Private.Call<bool>(form, "TryConnectToSql", "(local)", "sqlng", "sa", "errada"));
                // A failed login shows up in the lblStatus text rather than as an exception.
                Assert.Contains("Falha de autenticação", Private.Field<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void DatabaseFiguresInTheUrlComeFromTheSampleData()
        {
            Assert.Equal("1234 - Cliente Exemplo Ltda", _run.Text("clienteInfo"));
            Assert.Equal(4, _run.Number("empAtivas"));
            Assert.Equal(2, _run.Number("empInativas"));
            // This matches the rows above: 4 active plus 2 inactive gives 6.
            Assert.Equal(6, _run.Number("empTotal"));
            Assert.Equal(5, _run.Number("funcionariosEmpresaMaior"));
            Assert.Equal(10, _run.Number("funcionariosEmpresaTotal"));
            Assert.Equal(8, _run.Number("mediaXMLmensal"));
            Assert.Equal(3, _run.Number("mediaXMLmensalVarejista"));
            Assert.Equal("NG", _run.Text("NomesqlMaiorBancoBaseMB"));
            Assert.Equal("Microsoft SQL Server 2019 Developer Edition (64-bit)", _run.Text("sqlVersion"));
            Assert.Equal("8 GB", _run.Text("sqlRamDisplay"));

            // Takes the value after PRETTY_NAME= without its quotes, so PRETTY_NAME="Example
            // Linux" gives Example Linux.
            string osName = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"');
            Assert.StartsWith(osName, _run.Text("windowsVersion"));
            Assert.EndsWith("-bit", _run.Text("windowsVersion"));
        }

        [Fact]
        public void CollectingLeavesXpCmdshellAndTheAdvancedOptionsOff()
        {
            using (var form = new MainForm())
            {
                // Invoke on the open generic method would throw, so MakeGenericMethod fixes T to
                // int first.
                var getScalarData = typeof(MainForm).GetMethod("GetScalarData", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeof(int));

                // The sum is 0 only when both options are off. The default of -1 is what a failing
                // query returns, so a failure cannot pass as 0.
                Assert.Equal(0, getScalarData.Invoke(form, new object[] { "SELECT SUM(value_in_use) FROM sys.configurations WHERE name IN ('xp_cmdshell', 'show advanced options')", -1 }));
            }
        }

        [Fact]
        public void GetScalarDataGivesItsDefaultForAFailingQuery()
        {
            using (var form = new MainForm())
            {
                var getScalarData = typeof(MainForm).GetMethod("GetScalarData", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeof(string));

                // The table does not exist, so the query fails. The method then returns the given
                // default and writes to lblStatus instead of throwing, which Invoke would have
                // wrapped in a TargetInvocationException.
                Assert.Equal("padrão", getScalarData.Invoke(form, new object[] { "SELECT nome FROM NG_SEGURANCA.dbo.seg_inexistente", "padrão" }));
                Assert.Contains("Erro ao executar query", Private.Field<Label>(form, "lblStatus").Text);
            }
        }
    }
}
