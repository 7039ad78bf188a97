using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Components;

namespace install
{
    public partial class Form1 : Form
    {
        Process process = new Process();

        public Form1()
        {
            InitializeComponent();
        }

        private async void buttonInstall_Click(object sender, EventArgs e)
        {
            buttonInstall.Enabled = false;
            // The steps block until their programs exit, so they run off the UI thread.
            await Task.Run(() => Install());
            buttonInstall.Enabled = true;
        }

        void Install()
        {
            WriteLog("Installing Chocolatey...");
            WriteLog(process.InstallChoco() ? "Chocolatey was installed." : "Chocolatey installation failed.");

            // The service lies beside install.exe; InstallUtil runs in that folder and is given the
            // plain file name (Mono's installutil reads an argument starting with "/" as a switch).
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string installUtil = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");
            WriteLog("Installing service...");
            Process.ExeInfo exe = process.StartProcessWithFeedback(installUtil, "DeploymentClient.exe", folder);
            foreach (string line in exe.infoOutput) WriteLog(line);
            foreach (string line in exe.errorOutput) WriteLog(line);
            WriteLog(exe.successful ? "Service was installed." : "Service installation failed. Exit code: " + exe.exitCode);

            WriteLog("Starting service...");
            // CmdCommand runs in the folder it is given.
            WriteLog(process.CmdCommand("net", "start DeploymentClient", folder, true) ? "Service was started." : "Starting service failed.");
        }

        void WriteLog(string text)
        {
            textBoxLog.Invoke((MethodInvoker)delegate { textBoxLog.AppendText(text + Environment.NewLine); });
        }
    }
}
