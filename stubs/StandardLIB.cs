// Stand-in for the host framework's ILStandardLIB (the application flags and the wait form) and for
// DevExpress.XtraEditors' message box.
using System.Windows.Forms;

namespace ILStandardLIB
{
    public class ApplicationFlags
    {
        public string UserGID;
        public bool IsStandAlone;
        public bool DisableUserLogin;
        public bool ShowServerName;
        public bool DisableDeleteProject;
        public bool DisableUserIsAlive;
        public bool ShowWPCode;
        public bool ShowWPId;
        public bool DisableUsersEdit;
        public bool DisableExportProject;
        public bool DisableImportProject;
        public bool ShowAboutForm;
    }
}

namespace ILStandardLIB.StandardForms
{
    /// <summary>
    /// A small form that tells the user to wait while a long operation runs.
    /// </summary>
    public class ilWaitMessageFrm : Form
    {
        Label m_Label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public ilWaitMessageFrm()
        {
            Width = 300;
            Height = 100;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(m_Label);
        }

        public void ShowWait(string caption, string text)
        {
            Text = caption;
            m_Label.Text = text;
            Show();
            Application.DoEvents();
        }

        public void CloseWait()
        {
            Close();
        }
    }
}

namespace DevExpress.XtraEditors
{
    // Stand-in for DevExpress's message box: Windows Forms' own.
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }
    }
}
