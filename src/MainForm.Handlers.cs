/*
 * Connects the main window's buttons, timers and form events to async handlers on the owning form,
 * which is reached through the field form, and keeps the state each handler needs in small scope classes.
 * OpeningScope fits the opening layout and stores the resulting minimum size so it can be applied
 * again later. When the window is shown, it either checks the owner of a service identity or
 * starts connecting, with one delayed retry. SessionScope ties certificate checks and viewer
 * closing to a single session, and ViewerCloseScope turns a user's close of the viewer into a
 * confirmation with an optional note.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace JaldaRio;

public sealed partial class MainForm : Form
{
    private sealed partial class ActionHandlers
    {
        /// <summary>
        /// In support-only mode the target is not validated and the form starts directly; otherwise
        /// a customer connection is built from the form's fields.
        /// </summary>
        internal async void OnConnectClick(object sender, EventArgs e)
        {
            if (this.supportOnly)
            {
                await this.form.Start(false, false);
            }
            else if (this.form.ValidTarget())
            {
                // Target and server text are trimmed, but the password is passed unchanged, so any
                // leading or trailing spaces in it are kept.
                Program.OpenQuickConnection(new CustomerConnection(this.form.target.Text.Trim(), this.form.server.Text.Trim(), this.form.password.Text));
            }
        }

        internal async void OnChooseFileClick(object sender, EventArgs e)
        {
            await this.form.ChooseFile();
        }

        internal async void OnCancelFilesClick(object sender, EventArgs e)
        {
            await this.form.CancelFiles();
        }

        internal async void OnKickClick(object sender, EventArgs e)
        {
            // Nothing is sent unless the form is hosting and the selected participant is a Person;
            // a null selection or any other type is ignored.
            if (this.form.hosting && this.form.participants.SelectedItem is Person person)
            {
                // Only the kind and the person's Id are set; every other packet field is left
                // null, zero or false.
                await this.form.SendInput(new Packet("kick", person.Id));
            }
        }

        internal async void OnCaptureTick(object sender, EventArgs e)
        {
            await this.form.CaptureFrame();
        }

        internal async void OnHeartbeatTick(object sender, EventArgs e)
        {
            await this.form.SendHeartbeat();
        }

        internal async void OnReceiveFileClick(object sender, EventArgs e)
        {
            await this.form.ReceiveFile();
        }

        internal async void OnStartClick(object sender, EventArgs e)
        {
            await this.form.Start(false, false);
        }

        internal async void OnRetryClick(object sender, EventArgs e)
        {
            // With a DeviceSettings service identity, a retry only checks the owner again and
            // never starts a session.
            if (this.form.serviceIdentity is DeviceSettings d)
            {
                await this.form.CheckOwnerOnline(d);
                return;
            }
            this.form.restartedSession = null;
            if (this.form.session != null)
            {
                this.form.End(false);
            }
            // Clearing paused matters because the retry logic in ConnectOnShown treats a paused
            // form as stopped.
            this.form.paused = false;
            await this.form.Start(true, false);
        }
    }

    private sealed class OpeningScope
    {
        public FlowLayoutPanel options;
        public FlowLayoutPanel root;

        public Size openingMinimum;

        public ActionHandlers actions;

        /// <summary>
        /// Only one object is disposed per call: advancedSettings if it exists, otherwise the
        /// options panel.
        /// </summary>
        internal void DisposeSettings(object sender, EventArgs e)
        {
            if (this.actions.form.advancedSettings != null)
            {
                this.actions.form.advancedSettings.Dispose();
            }
            else
            {
                this.options.Dispose();
            }
        }

        internal async void CheckForUpdates(object sender, EventArgs e)
        {
            // The panel's form is used as the owner when the panel is attached to one; otherwise
            // the form is used.
            await UpdateUi.Check(options.FindForm() ?? actions.form, actions.form.server.Text, "client", Program.ExitForUpdate, ServerTrust.Validate, false, Program.ServiceAgent);
        }

        internal void ShowAdvanced(object sender, EventArgs e)
        {
            this.actions.form.ShowAdvancedSettings(this.options);
        }

        internal void FitOpening(object sender, EventArgs e)
        {
            this.actions.form.FitOpeningLayout(this.root, true);
            // The minimum size is stored after fitting so RestoreMinimum can reapply the opening
            // layout's limit later.
            this.openingMinimum = this.actions.form.MinimumSize;
        }

        internal void RestoreMinimum(object sender, EventArgs e)
        {
            // Does nothing until a size has been stored, and only while the window is visible and
            // in the normal state.
            if (!this.actions.form.Visible || this.openingMinimum.IsEmpty || this.actions.form.WindowState != FormWindowState.Normal)
            {
                return;
            }
            // While session tools are shown, the stored opening minimum would be wrong, so the
            // layout is fitted again with false instead.
            if (this.actions.form.sessionTools.Visible)
            {
                this.actions.form.FitOpeningLayout(this.root, false);
                return;
            }
            this.actions.form.MinimumSize = this.openingMinimum;
        }

        internal async void ConnectOnShown(object sender, EventArgs e)
        {
            if (this.actions.form.serviceIdentity is DeviceSettings d)
            {
                this.root.Enabled = true;
                await this.actions.form.CheckOwnerOnline(d);
            }
            else
            {
                if (this.actions.agent)
                {
                    this.actions.form.Hide();
                }
                // The reconnect timer runs only when there is a device or a transient identity.
                if (this.actions.form.device != null || this.actions.form.transientIdentity != null)
                {
                    this.actions.form.reconnect.Start();
                }
                if (this.actions.form.session == null)
                {
                    this.actions.form.status.Text = "Güvenli bağlantı hazırlanıyor, lütfen bekleyin…";
                    await this.actions.form.Start(true, true);
                    // A second attempt is made only if the first left no session, registration
                    // never succeeded, and loading the identity did not fail.
                    if (!this.actions.form.IsDisposed && !this.actions.form.exiting && !this.actions.form.paused && !this.actions.form.everRegistered && this.actions.form.session == null && !this.actions.form.identityLoadFailed)
                    {
                        this.actions.form.status.Text = "Sunucu bağlantısı yeniden deneniyor…";
                        await Task.Delay(1500);
                        // These checks are repeated after the 1500 ms wait because the form may
                        // have been closed, exited or paused in the meantime. For example, if the
                        // first Start fails, there is one more attempt after about 1.5 s and no
                        // further retries from here.
                        if (!this.actions.form.IsDisposed && !this.actions.form.exiting && !this.actions.form.paused && this.actions.form.session == null)
                        {
                            await this.actions.form.Start(true, true);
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

        public OpeningScope opening;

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
                Program.OpenLogin(this.opening.actions.form, this.opening.actions.form.server.Text);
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
                this.main.outgoingStatus.Text = this.form.status.Text;
            }
        }
    }

    private sealed class SessionScope
    {
        public Uri uri;

        public MainForm form;

        public CancellationTokenSource lifetime;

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
            if (this.form.session == this.lifetime)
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

        public SessionScope sessionScope;

        internal async void OnViewerClosing(object sender, FormClosingEventArgs evt)
        {
            // Only user-initiated closes of the current viewer are intercepted, and only outside
            // CheckMode and before the close has been allowed.
            if (!Program.CheckMode && this.sessionScope.form.viewer == this.openedViewer && !this.allowClose && evt.CloseReason == CloseReason.UserClosing)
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
                    if (dialog.ShowDialog(this.openedViewer) != DialogResult.OK || this.sessionScope.form.viewer != this.openedViewer)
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
                    if (!this.openedViewer.IsDisposed)
                    {
                        this.openedViewer.BeginInvoke(this.openedViewer.Close);
                    }
                }
                catch (Exception ex)
                {
                    // If the send fails, allowClose stays false and the viewer stays open.
                    if (!this.openedViewer.IsDisposed)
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
