using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelteLin.WindowsSupport
{
    // Runs the controller-side file receiver for one session, behind a small window whose
    // lifetime follows the relay connection.
    public static class ControllerReceiveHost
    {
        public static void Run(ControllerLaunch launch)
        {
            Form form = null;
            Action openFolder = null;
            // Open requests arrive on the pipe thread, and only after the form is shown, so both
            // captured variables are set by then.
            ControllerInstance instance = ControllerInstance.TryAcquire(
                launch.SessionId,
                delegate { Post(form, openFolder); });
            if (instance == null)
            {
                // Another receiver owns this session; the link only asks it to show its folder.
                if (!ControllerInstance.TryOpenExisting(launch.SessionId))
                {
                    throw new InvalidOperationException("The controller receiver did not answer.");
                }
                return;
            }
            // Not disposed: receiver tasks may still observe the token after Run returns.
            CancellationTokenSource lifetime = new CancellationTokenSource();
            ControllerReceiveClient client = new ControllerReceiveClient();
            try
            {
                Task receiving = null;
                bool ready = false;
                using (form = new Form
                {
                    Text = "TELTELIN file receiver",
                    Icon = HelperIcon.Image,
                    Width = 380,
                    Height = 150,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    StartPosition = FormStartPosition.CenterScreen,
                })
                {
                    Label status = new Label
                    {
                        Text = "Connecting to the remote session...",
                        Dock = DockStyle.Top,
                        Height = 56,
                        Padding = new Padding(8),
                        AutoEllipsis = true,
                    };
                    Button button = new Button { Text = "Open folder", Enabled = false, Dock = DockStyle.Bottom, Height = 36 };
                    form.Controls.Add(button);
                    form.Controls.Add(status);
                    Form owner = form;
                    openFolder = delegate
                    {
                        if (!client.IsReady)
                        {
                            return;
                        }
                        try
                        {
                            ControllerFolders.Open(client.CompanyName, client.CounterName);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(owner, "The received folder could not open.\n" + ex.Message, owner.Text);
                        }
                    };
                    button.Click += delegate { openFolder(); };
                    client.Ready += delegate(string company, string counter)
                    {
                        ready = true;
                        Post(owner, delegate
                        {
                            status.Text = "Receiving files for " + company + " / " + counter + ".";
                            button.Enabled = true;
                            openFolder();
                        });
                    };
                    client.Completed += delegate(string name)
                    {
                        Post(owner, delegate { status.Text = "Received " + name; });
                    };
                    // Started on Shown so every Post from the receiver finds a window handle.
                    form.Shown += delegate
                    {
                        receiving = client.RunAsync(launch, lifetime.Token);
                        receiving.ContinueWith(delegate { Post(owner, owner.Close); });
                        instance.RunAsync(lifetime.Token);
                    };
                    Application.Run(form);
                }
                // A receiver that ended by itself already completed before the form closed; a
                // failure before Ready means no folder ever existed, so Program reports it.
                if (receiving != null && receiving.IsFaulted && !ready)
                {
                    ExceptionDispatchInfo.Capture(receiving.Exception.GetBaseException()).Throw();
                }
            }
            finally
            {
                lifetime.Cancel();
                client.Dispose();
                instance.Dispose();
            }
        }

        // Updates can arrive after the window closed, so a missing or destroyed handle drops them.
        private static void Post(Control control, Action action)
        {
            if (control == null || action == null || control.IsDisposed || !control.IsHandleCreated)
            {
                return;
            }
            try
            {
                control.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
