/*
 * Edits a SQL Server connection's server, instance, user and password in a modal dialog; the
 * constructor fills the text boxes and each property returns its box's current text.
 */
using System.Windows.Forms;

namespace NgDataCollector
{
    public partial class ConnectionForm : Form
    {
        public ConnectionForm(string server, string instance, string user, string password)
        {
            // Must come first, because the text boxes stay null until this creates them.
            InitializeComponent();

            // The fields are prefilled with the values of the attempt that failed.
            txtServer.Text = server;
            txtInstance.Text = instance;
            txtUser.Text = user;
            txtPassword.Text = password;
        }

        public string Server => txtServer.Text;
        public string Instance => txtInstance.Text;
        public string User => txtUser.Text;
        public string Password => txtPassword.Text;
    }
}
