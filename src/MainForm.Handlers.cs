/*
 * Connects the main window's buttons, timers and form events to async handlers on the owning form,
 * which is reached through afs, and keeps the state each handler needs in small scope classes.
 * OpeningScope fits the opening layout and stores the resulting minimum size so it can be applied
 * again later. When the window is shown, it either checks the owner of a service identity or
 * starts connecting, with one delayed retry. SessionScope ties certificate checks and viewer
 * closing to a single session, and ViewerCloseScope turns a user's close of the viewer into a
 * confirmation with an optional note.
 */
using System;
using System.Drawing;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    private sealed partial class bh
    {
        /// <summary>
        /// In support-only mode the target is not validated and afs starts directly; otherwise a
        /// customer connection is built from the form's fields.
        /// </summary>
        internal async void OnConnectClick(object sender, EventArgs e)
        {
            if (this.supportOnly)
            {
                await this.afs.Start(false, false);
            }
            else if (this.afs.ValidTarget())
            {
                // Target and server text are trimmed, but the password is passed unchanged, so any
                // leading or trailing spaces in it are kept.
                Program.OpenQuickConnection(new CustomerConnection(((Control)this.afs.target).Text.Trim(), ((Control)this.afs.server).Text.Trim(), ((Control)this.afs.password).Text, null, null));
            }
        }

        internal async void OnChooseFileClick(object sender, EventArgs e)
        {
            await this.afs.ChooseFile();
        }

        internal async void OnCancelFilesClick(object sender, EventArgs e)
        {
            await this.afs.CancelFiles();
        }

        internal async void OnKickClick(object sender, EventArgs e)
        {
            // Nothing is sent unless the form is hosting and the selected participant is a Person;
            // a null selection or any other type is ignored.
            if (this.afs.hosting && this.afs.participants.SelectedItem is Person person)
            {
                // Only the kind and the person's Id are set; every other packet field is left
                // null, zero or false.
                await this.afs.SendInput(new Packet("kick", person.Id, null, null, false, null, 0.0, 0.0, 0, null, null, 0L, 0L, null, null, null, false, default(long?), null, null, null, null, null, null, null, null));
            }
        }

        internal async void OnCaptureClick(object sender, EventArgs e)
        {
            await this.afs.CaptureFrame();
        }

        internal async void OnHeartbeatTick(object sender, EventArgs e)
        {
            await this.afs.SendHeartbeat();
        }

        internal async void OnReceiveFileClick(object sender, EventArgs e)
        {
            await this.afs.ReceiveFile();
        }

        internal async void OnStartClick(object sender, EventArgs e)
        {
            await this.afs.Start(false, false);
        }

        internal async void OnRetryClick(object sender, EventArgs e)
        {
            // With a DeviceSettings service identity, a retry only checks the owner again and
            // never starts a session.
            if (this.afs.serviceIdentity is DeviceSettings d)
            {
                await this.afs.CheckOwnerOnline(d);
                return;
            }
            this.afs.restartedSession = null;
            if (this.afs.session != null)
            {
                this.afs.End(false);
            }
            // Clearing paused matters because the retry logic in ConnectOnShown treats a paused
            // form as stopped.
            this.afs.paused = false;
            await this.afs.Start(true, false);
        }
    }

    private sealed class OpeningScope
    {
        public FlowLayoutPanel options;
        public FlowLayoutPanel root;

        public Size openingMinimum;

        public MainForm.bh actions;

        /// <summary>
        /// Only one object is disposed per call: advancedSettings if it exists, otherwise the
        /// options panel.
        /// </summary>
        internal void DisposeSettings(object sender, EventArgs e)
        {
            if (this.actions.afs.advancedSettings != null)
            {
                this.actions.afs.advancedSettings.Dispose();
            }
            else
            {
                this.options.Dispose();
            }
        }

        internal async void CheckForUpdates(object sender, EventArgs e)
        {
            // The panel's form is used as the owner when the panel is attached to one; otherwise
            // afs is used.
            await UpdateUi.Check(options.FindForm() ?? actions.afs, actions.afs.server.Text, "client", Program.ExitForUpdate, ServerTrust.Validate, false, Program.ServiceAgent);
        }

        internal void ShowAdvanced(object sender, EventArgs e)
        {
            this.actions.afs.ShowAdvancedSettings(this.options);
        }

        internal void FitOpening(object sender, EventArgs e)
        {
            this.actions.afs.FitOpeningLayout(this.root, true);
            // The minimum size is stored after fitting so RestoreMinimum can reapply the opening
            // layout's limit later.
            this.openingMinimum = this.actions.afs.MinimumSize;
        }

        internal void RestoreMinimum(object sender, EventArgs e)
        {
            // Does nothing until a size has been stored, and only while the window is visible and
            // in the normal state.
            if (!this.actions.afs.Visible || this.openingMinimum.IsEmpty || this.actions.afs.WindowState != FormWindowState.Normal)
            {
                return;
            }
            // While session tools are shown, the stored opening minimum would be wrong, so the
            // layout is fitted again with false instead.
            if (this.actions.afs.sessionTools.Visible)
            {
                this.actions.afs.FitOpeningLayout(this.root, false);
                return;
            }
            this.actions.afs.MinimumSize = this.openingMinimum;
        }

        internal async void ConnectOnShown(object sender, EventArgs e)
        {
            if (this.actions.afs.serviceIdentity is DeviceSettings d)
            {
                ((Control)this.root).Enabled = true;
                await this.actions.afs.CheckOwnerOnline(d);
            }
            else
            {
                if (this.actions.agent)
                {
                    this.actions.afs.Hide();
                }
                // The reconnect timer runs only when there is a device or a transient identity.
                if (this.actions.afs.device != null || this.actions.afs.transientIdentity != null)
                {
                    this.actions.afs.reconnect.Start();
                }
                if (this.actions.afs.session == null)
                {
                    this.actions.afs.status.Text = "Güvenli bağlantı hazırlanıyor, lütfen bekleyin…";
                    await this.actions.afs.Start(true, true);
                    // A second attempt is made only if the first left no session, registration
                    // never succeeded, and loading the identity did not fail.
                    if (!this.actions.afs.IsDisposed && !this.actions.afs.exiting && !this.actions.afs.paused && !this.actions.afs.everRegistered && this.actions.afs.session == null && !this.actions.afs.identityLoadFailed)
                    {
                        this.actions.afs.status.Text = "Sunucu bağlantısı yeniden deneniyor…";
                        await Task.Delay(1500);
                        // These checks are repeated after the 1500 ms wait because the form may
                        // have been closed, exited or paused in the meantime. For example, if the
                        // first Start fails, there is one more attempt after about 1.5 s and no
                        // further retries from here.
                        if (!this.actions.afs.IsDisposed && !this.actions.afs.exiting && !this.actions.afs.paused && this.actions.afs.session == null)
                        {
                            await this.actions.afs.Start(true, true);
                        }
                    }
                }
            }
        }
    }

    private sealed class AccountScope
    {
        public ContextMenuStrip menu;

        public Button login;

        public System.Windows.Forms.Timer accountClock;

        public MainForm.OpeningScope opening;

        internal void OnLoginClick(object sender, EventArgs e)
        {
            if (Program.Authenticated)
            {
                // The account menu opens just below the login button, offset by the button's
                // height.
                this.menu.Show(this.login, 0, this.login.Height);
            }
            else
            {
                Program.OpenLogin(this.opening.actions.afs, this.opening.actions.afs.server.Text);
            }
        }

        internal void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer and menu are disposed when the form closes, so they do not outlive it.
            this.accountClock.Dispose();
            this.menu.Dispose();
        }
    }

    private sealed class StatusMirror
    {
        public MainForm main;
        public MainForm form;

        internal void CopyStatus(object sender, EventArgs args)
        {
            // The status text is copied only while main exists and has not been disposed.
            if (this.main != null && !this.main.IsDisposed)
            {
                ((ToolStripItem)this.main.outgoingStatus).Text = ((Control)this.form.status).Text;
            }
        }
    }

    private sealed class SessionScope
    {
        public Uri uri;

        public MainForm form;

        public System.Threading.CancellationTokenSource lifetime;

        public FormClosedEventHandler closedHandler;

        internal bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Every handshake is checked against the URI stored in this scope, not the server's
            // current text.
            return ServerTrust.Validate(this.uri, certificate, errors);
        }

        internal void OnViewerClosed(object sender, FormClosedEventArgs e)
        {
            // This is a reference comparison: a viewer from an older session closing will not end
            // a newer session.
            if ((object)this.form.session == (object)this.lifetime)
            {
                this.form.End(true);
            }
        }
    }

    private sealed class ViewerCloseScope
    {
        public ViewerForm openedViewer;

        public bool allowClose;

        public bool asking;

        public MainForm.SessionScope sessionScope;

        internal async void OnViewerClosing(object sender, FormClosingEventArgs evt)
        {
            // Only user-initiated closes of the current viewer are intercepted, and only outside
            // CheckMode and before the close has been allowed.
            if ((!Program.CheckMode && (object)this.sessionScope.form.viewer == (object)this.openedViewer) && !this.allowClose && evt.CloseReason == CloseReason.UserClosing)
            {
                // Cancel must be set before the first await, because the closing event reads it as
                // soon as the handler yields.
                evt.Cancel = true;
                // Stops a second dialog from opening if the user tries to close again while one is
                // already showing.
                if (this.asking)
                {
                    return;
                }
                this.asking = true;
                try
                {
                    using EndSessionDialog dialog = new EndSessionDialog();
                    // The viewer is checked again after the modal dialog, since it may have been
                    // replaced while the dialog was open.
                    if (dialog.ShowDialog(this.openedViewer) != DialogResult.OK || (object)this.sessionScope.form.viewer != (object)this.openedViewer)
                    {
                        return;
                    }
                    string note = dialog.Note;
                    // Only a non-null note is sent.
                    if (note != null)
                    {
                        await this.sessionScope.form.SendEndSessionNote(note, this.openedViewer.ConfirmsEndSessionNote);
                    }
                    // Setting allowClose lets the posted Close pass the guard at the top of this
                    // handler.
                    this.allowClose = true;
                    if (!((Control)this.openedViewer).IsDisposed)
                    {
                        ((Control)this.openedViewer).BeginInvoke(new System.Action(((Form)this.openedViewer).Close));
                    }
                }
                catch (Exception ex)
                {
                    // If the send fails, allowClose stays false and the viewer stays open.
                    if (!((Control)this.openedViewer).IsDisposed)
                    {
                        MessageBox.Show(this.openedViewer, "Not gönderilemedi: " + ex.Message);
                    }
                }
                finally
                {
                    // Resetting asking on every path means a later close attempt can show the
                    // dialog again.
                    this.asking = false;
                }
            }
        }
    }
}
