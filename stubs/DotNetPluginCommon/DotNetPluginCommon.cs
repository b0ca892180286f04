// Stand-in for DotNetPluginCommon, the host program's plugin library, which cannot be had here.
// It holds only what the plug-in calls: the plugin interface, the permission enums, the host's
// message box and its about box.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DotNetPluginCommon
{
    public interface ILanlafenPluginInterface
    {
        string GetPluginName();
        string GetPluginDescription();
        Guid GetPluginGuid();
        Boolean ExecuteAbout(Int32 nCommandIndex);
        Boolean DisplaysConfig(Int32 nCommandIndex);
        Boolean QueryCommand(Int32 nCommandIndex, out String strCommandText, out String strCommandDesc);
        Boolean ExecuteCommand(Int32 nCommandIndex, String strParamater);
        Boolean ExecuteConfig(Int32 nCommandIndex);
        Boolean QueryRequiredPermissions(Int32 nCommandIndex, Int32 nQueryIndex, out LanlafenSubsystem nSys, out LanlafenForm nForm, out LanlafenRight nPos);
        string GetAPIVersion();
        Boolean GetDebugMode();
        Boolean DisplaysAbout(Int32 nCommandIndex);
    }

    public enum LanlafenSubsystem { SubsystemNone }

    public enum LanlafenForm { FormNone }

    public enum LanlafenRight { RightRead }

    /// <summary>The host's message box: a plain right-to-left MessageBox.</summary>
    public static class LanlafenMessageBox
    {
        private const MessageBoxOptions RightToLeftOptions = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;

        public static DialogResult Show(string text, string caption)
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1, RightToLeftOptions);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons)
        {
            return MessageBox.Show(owner, text, caption, buttons, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1, RightToLeftOptions);
        }
    }

    /// <summary>The host's about box for a plug-in: its name, description, GUID and API version.</summary>
    public class PluginAboutForm : Form
    {
        public PluginAboutForm(ILanlafenPluginInterface plugin)
        {
            Text = "درباره " + plugin.GetPluginName();
            Font = new Font("Tahoma", 9F);
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 170);

            Label info = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = plugin.GetPluginName() + "\n" + plugin.GetPluginDescription()
                    + "\nGUID: " + plugin.GetPluginGuid().ToString("B").ToUpperInvariant()
                    + "\nAPI: " + plugin.GetAPIVersion().Trim()
            };
            Button close = new Button { Text = "بستن", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 30 };
            Controls.Add(info);
            Controls.Add(close);
            AcceptButton = CancelButton = close;
        }
    }
}
