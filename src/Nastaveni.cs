/*
 * A login settings dialog: it fills its boxes from the shared CommonFce.token, and OK writes the
 * edited name, password and e-mail back into that token, creating it when null, before saving the
 * settings and reporting a failed save in a message box.
 */
using System;
using System.Windows.Forms;

namespace PZP
{
    public partial class Nastaveni : Form
    {
        public Nastaveni()
        {
            InitializeComponent();

            // With no token yet, the boxes start empty.
            if (CommonFce.token != null)
            {
                textBoxLogin.Text = CommonFce.token.login_name;
                textBoxHeslo.Text = CommonFce.token.login_pwd;
                textBoxEmail.Text = CommonFce.token.login_email;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (CommonFce.token == null)
                CommonFce.token = new CommonFce.token211();

            CommonFce.token.login_name = textBoxLogin.Text;
            CommonFce.token.login_pwd = textBoxHeslo.Text;
            CommonFce.token.login_email = textBoxEmail.Text;

            PzpLibrary.CreateLocalDir();

            if (!CommonFce.SaveSettigs())
                MessageBox.Show("Nastavení se nepodařilo uložit!");
        }
    }
}
