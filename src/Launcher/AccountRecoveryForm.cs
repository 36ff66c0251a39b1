/*
 * Dialog that walks the user through recovery. Check sends the account and password through the
 * api and keeps the returned token, which enables Recover. Recover spends that token once through
 * ApplyAsync. The busy flag stops a second operation from starting, disables the inputs and blocks
 * closing. It also mutes the text-change handlers, so clearing the password during a request does
 * not throw the token away. Any edit by the user to the account or password drops the token. The
 * password is cleared after every check and when the dialog closes.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeasonSix.Launcher
{
    public sealed class AccountRecoveryForm : Form
    {
        private readonly IAccountRecoveryApi api;
        internal readonly TextBox Account=new TextBox{MaxLength=32};
        internal readonly TextBox Password=new TextBox{MaxLength=128,UseSystemPasswordChar=true};
        internal readonly Button Check=new Button{Text="Check account"};
        internal readonly Button Recover=new Button{Text="Disconnect my account",Enabled=false};
        internal readonly Label Status=new Label{AutoSize=false};
        /// <summary>
        /// Confirmation from the last successful check. While this is null or empty, Recover stays
        /// disabled.
        /// </summary>
        private string token;
        private bool busy;

        public AccountRecoveryForm():this(new AccountRecoveryApi()) { }
        public AccountRecoveryForm(IAccountRecoveryApi api)
        {
            this.api=api;
            Text="Season 6 · Recover account"; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
            MinimizeBox=false; ShowInTaskbar=false; StartPosition=FormStartPosition.CenterParent;
            AutoScaleMode=AutoScaleMode.Dpi; AutoScaleDimensions=new SizeF(96,96); Font=new Font("Segoe UI",10);
            // Setting both limits to the current size keeps the dialog at the size that ClientSize
            // produced.
            ClientSize=new Size(490,365); MinimumSize=MaximumSize=Size; BackColor=Color.FromArgb(245,236,219);
            ForeColor=Color.FromArgb(37,29,23);
            var title=new Label{Text="Stuck as already online? Check your own account, then safely disconnect its old session. Offline training and stores will stop.",Bounds=new Rectangle(22,17,446,55)};
            var accountLabel=new Label{Text="Account",Bounds=new Rectangle(22,83,110,25)};
            var passwordLabel=new Label{Text="Password",Bounds=new Rectangle(22,124,110,25)};
            Account.Bounds=new Rectangle(137,80,330,28); Password.Bounds=new Rectangle(137,121,330,28);
            Check.Bounds=new Rectangle(22,166,165,36); Recover.Bounds=new Rectangle(201,166,266,36);
            Status.Bounds=new Rectangle(22,217,445,82);
            Status.Text="Your password is used only for this check and is never saved.";
            var close=new Button{Text="Close",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(357,313,110,32)};
            Controls.AddRange(new Control[]{title,accountLabel,passwordLabel,Account,Password,Check,Recover,Status,close});
            // Enter runs the check and Escape closes the dialog.
            AcceptButton=Check; CancelButton=close;
            Account.TextChanged+=delegate { if(!busy) InvalidateTicket(); };
            Password.TextChanged+=delegate { if(!busy) InvalidateTicket(); };
            Check.Click+=async delegate { await CheckAccountAsync(); };
            Recover.Click+=async delegate { await RecoverAccountAsync(); };
            // Closing is refused while a request is in flight. Otherwise the password and token
            // are wiped.
            FormClosing+=delegate(object s,FormClosingEventArgs e)
            { if(busy) e.Cancel=true; else { Password.Clear(); token=null; } };
        }
        private void InvalidateTicket()
        { token=null; Recover.Enabled=false; }

        /// <summary>
        /// Recover is enabled only when no request is running and a token is held.
        /// </summary>
        private void SetBusy(bool value)
        { busy=value; Account.Enabled=Password.Enabled=Check.Enabled=!value; Recover.Enabled=!value&&!String.IsNullOrEmpty(token); UseWaitCursor=value; }

        internal async Task CheckAccountAsync()
        {
            if(busy) return;
            // The old token is dropped first, so a check that fails leaves nothing to apply.
            InvalidateTicket(); SetBusy(true); Status.Text="Checking your credentials and session…";
            // InvalidOperationException messages come from the API or from this method and are
            // shown as they are. Any other exception, such as a timeout or network error, gets the
            // generic connection message, and the token is cleared.
            try
            {
                    var r = await api.CheckAsync(Account.Text, Password.Text);
                    Password.Clear();
                    // If the form was disposed while waiting, the reply is ignored.
                    if(IsDisposed) return;
                    token=r.Token;
                    // A reply without a token counts as a failure and its message is shown through
                    // the catch.
                    if(String.IsNullOrEmpty(token)) throw new InvalidOperationException("Recovery check returned no confirmation. Try again.");
                    // "online" and "stale" each get their own text, and any other status is
                    // treated as offline. In every case the token stays, so Recover is enabled.
                    Status.Text=r.Status=="online"
                        ? "An active session was found. Disconnecting will save progress and stop its game, offline training or store.\r\nClick Disconnect my account to continue."
                        : r.Status=="stale"
                            ? "A stale online registration was found. Click Disconnect my account to clear it safely."
                            : "This account is already offline. You may log in normally, or clear its login status below.";
            }
            catch(Exception ex) { token=null; Status.Text=ex is InvalidOperationException?ex.Message:"Could not reach account recovery. Check your connection and try again."; }
            finally { Password.Clear(); SetBusy(false); }
        }
        internal async Task RecoverAccountAsync()
        {
            if(busy||String.IsNullOrEmpty(token)) return;
            // The token is copied and cleared before the call, so it can be used only once.
            // Another check is needed whether apply succeeds or fails.
            var used=token; token=null; SetBusy(true); Status.Text="Saving progress and closing the old session. Please wait…";
            try
            {
                    var r = await api.ApplyAsync(used);
                    // A reply with no Message falls back to a default success text.
                    Status.Text=r.Message ?? "Account recovered. You can log in again now.";
            }
            catch(Exception ex) { Status.Text=ex is InvalidOperationException?ex.Message:"Recovery could not be confirmed. Check again before trying to log in."; }
            finally { SetBusy(false); }
        }
    }
}
