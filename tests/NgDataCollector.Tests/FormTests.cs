/*
 * Exercises the two forms without the shared servers, building them directly and reaching their
 * private fields and methods through Private. The assembly attribute turns off parallel runs for
 * the whole test project, so tests that change process-wide state such as PATH never overlap.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NgDataCollector.Tests
{
    public class FormTests
    {
        [Fact]
        public void MainFormOpensWithItsIcon()
        {
            using (var form = new MainForm())
            {
                // The run that Load queues is left out here; the other tests drive its steps.
                form.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "MainForm_Load");
                // The removal above finds the subscribed handler because two delegates with the
                // same target and method compare equal; a wrong method name would make
                // CreateDelegate throw.
                form.Show();

                Assert.True(form.Visible);
                Assert.Equal("Mapeamento Agent", form.Text);
                Assert.Equal(16, form.Icon.Width);
            }
        }

        [Fact]
        public void ConnectionFormGivesBackEditedValues()
        {
            // The properties read the boxes, so right after construction they return these four
            // prefilled values.
            using (var form = new ConnectionForm("(local)", "SQLNG", "sa", "secret"))
            {
                Assert.Equal(new[] { "(local)", "SQLNG", "sa", "secret" }, new[] { form.Server, form.Instance, form.User, form.Password });
                Assert.True(Private.Field<TextBox>(form, "txtPassword").UseSystemPasswordChar);

                Private.Field<TextBox>(form, "txtServer").Text = "srv01";
                // An emptied box comes back as an empty string, not null.
                Private.Field<TextBox>(form, "txtInstance").Text = "";
                Private.Field<TextBox>(form, "txtUser").Text = "coletor";
                Private.Field<TextBox>(form, "txtPassword").Text = "outra";

                // Each property reads its box on every call, so edits show at once with no
                // separate commit step.
                Assert.Equal(new[] { "srv01", "", "coletor", "outra" }, new[] { form.Server, form.Instance, form.User, form.Password });
            }
        }

        [Theory]
        [InlineData("btnOk", DialogResult.OK)]
        [InlineData("btnCancel", DialogResult.Cancel)]
        public void ConnectionFormButtonsCloseWithTheirResult(string button, DialogResult expected)
        {
            using (var form = new ConnectionForm("(local)", "SQLNG", "sa", "secret"))
            {
                // Shown fires while ShowDialog's modal loop is running. Setting DialogResult on a
                // modal form closes it, and ShowDialog returns that value, for example Cancel for
                // btnCancel.
                form.Shown += (sender, e) =>
                {
                    Private.Field<Button>(form, button).PerformClick();
                    // A button that does not close the dialog ends it with Abort instead of hanging.
                    if (form.DialogResult == DialogResult.None) form.DialogResult = DialogResult.Abort;
                };
                Assert.Equal(expected, form.ShowDialog());
            }
        }

        [Theory]
        [InlineData("SQLNG", @"srv01\SQLNG")]
        [InlineData("mssqlServer", "srv01")]
        [InlineData("", "srv01")]
        public void BuildConnectionStringNamesTheInstanceUnlessDefault(string instance, string dataSource)
        {
            using (var form = new MainForm())
            {
                // The string is parsed back so the test checks only the DataSource and UserID
                // keys, whatever order BuildConnectionString writes them in. The second row shows
                // that a mixed-case default instance name still leaves the bare server.
                var builder = new SqlConnectionStringBuilder(Private.Call<string>(form, "BuildConnectionString", "srv01", instance, "sa", "pw"));
                Assert.Equal(dataSource, builder.DataSource);
                Assert.Equal("sa", builder.UserID);
            }
        }

        /// <summary>
        /// The rows pin the band edges: 500.01 MB/s is NVMe, while 500 and 100 are both SSD. Just
        /// under 100 is mechanical, and 0 is unknown.
        /// </summary>
        [Theory]
        [InlineData(500.01, "SSD NVMe")]
        [InlineData(500.0, "SSD")]
        [InlineData(100.0, "SSD")]
        [InlineData(99.99, "HD Mecânico")]
        [InlineData(0.0, "Desconhecido / Erro")]
        public void GetDiskTypeBands(double writeSpeed, string diskType)
        {
            using (var form = new MainForm())
            {
                Assert.Equal(diskType, Private.Call<string>(form, "GetDiskType", writeSpeed));
            }
        }
    }
}
