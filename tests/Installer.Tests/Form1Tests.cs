using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace install
{
    // Needs a display (Xvfb under Mono).
    public class Form1Tests
    {
        [Fact]
        public void InstallWritesEachStepsResultToTheLog()
        {
            string log = null;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var form = new Form1();
                    var button = (Button)form.Controls["buttonInstall"];
                    // The button is turned off while the steps run and on again after the last one.
                    button.EnabledChanged += (s, e) => { if (button.Enabled) { log = form.Controls["textBoxLog"].Text; form.Close(); } };
                    form.Shown += (s, e) => button.PerformClick();
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)));
            Assert.Null(error);

            // Chocolatey's installer and the service start run through cmd.exe, which this platform lacks;
            // Mono's installutil runs the service's installer and reports its steps.
            Assert.Matches("^Installing Chocolatey...\r?\nChocolatey installation failed.\r?\nInstalling service...\r?\n(.+\r?\n)*M: OnCommitted\r?\nService was installed.\r?\nStarting service...\r?\nStarting service failed.\r?\n$", log);
        }
    }
}
