/*
 * Builds and shows small modal prompts for connecting a browser extension, granting access to
 * entries, picking or saving a passkey, and plain info or yes/no messages, with English or German
 * text. Each public method builds a fresh form through NewForm, adds labels and the OK/Cancel pair
 * from Buttons, and blocks in ShowDialog. It then reads the controls before the using block
 * disposes the form. Cancel, Deny or closing the window comes back as null, an empty list, -1 or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AlveTor {
    internal static class Dialogs {
        public const string TitlePrefix = "CalvoLia Connect";
        /// <summary>
        /// Read once, when the class is first used; only a German UI culture gets German text,
        /// every other culture gets English.
        /// </summary>
        private static readonly bool De = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        /// <summary>
        /// Every user-visible string passes through here so both languages stay side by side at the
        /// call site.
        /// </summary>
        public static string T(string en, string de) { return De ? de : en; }

        /// <summary>
        /// Dialogs are fixed-size and topmost so a prompt opened in the background still shows
        /// above other windows; the title always carries TitlePrefix.
        /// </summary>
        private static Form NewForm(string title, int w, int h) {
            return new Form {
                Text = TitlePrefix + " – " + title,
                ClientSize = new Size(w, h),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = true,
                TopMost = true,
                StartPosition = FormStartPosition.CenterScreen
            };
        }

        /// <summary>
        /// Label with absolute position and size; all layout in this class is hand-placed in
        /// pixels.
        /// </summary>
        private static Label Text(string s, int x, int y, int w, int h) {
            return new Label { Text = s, Location = new Point(x, y), Size = new Size(w, h) };
        }

        /// <summary>
        /// Places OK and Cancel right-aligned against width w, e.g. w=460 gives x=260 and x=360.
        /// Enter triggers OK and Esc triggers Cancel, and the callers cast f.AcceptButton to
        /// Button, which relies on this method having set it.
        /// </summary>
        private static void Buttons(Form f, string ok, string cancel, int w, int y) {
            var b1 = new Button { Text = ok, DialogResult = DialogResult.OK, Location = new Point(w - 200, y), Size = new Size(90, 28), Name = "ok" };
            var b2 = new Button { Text = cancel, DialogResult = DialogResult.Cancel, Location = new Point(w - 100, y), Size = new Size(90, 28), Name = "cancel" };
            f.Controls.Add(b1); f.Controls.Add(b2);
            f.AcceptButton = b1; f.CancelButton = b2;
        }

        // Pairing confirmation with name. Returns the name or null.
        public static string Associate(IWin32Window owner, string dbName, string fingerprint, Func<string, bool> nameTaken) {
            // The proposed name is "Browser" plus the first four fingerprint characters, e.g.
            // fingerprint "ab12cd34" gives "Browser ab12".
            using (var f = NewForm(T("New connection", "Neue Verbindung"), 460, 210)) {
                f.Controls.Add(Text(string.Format(T(
                    "A browser extension wants to connect to the database \"{0}\".\r\nOnly confirm if you just clicked \"Connect\" in your browser.\r\n\r\nKey fingerprint: {1}",
                    "Eine Browser-Erweiterung möchte sich mit der Datenbank \"{0}\" verbinden.\r\nNur bestätigen, wenn Sie gerade im Browser \"Verbinden\" geklickt haben.\r\n\r\nSchlüssel-Fingerabdruck: {1}"), dbName, fingerprint), 12, 12, 436, 90));
                f.Controls.Add(Text(T("Name for this connection:", "Name für diese Verbindung:"), 12, 108, 436, 18));
                var tb = new TextBox { Location = new Point(12, 128), Size = new Size(436, 24), MaxLength = 64, Text = "Browser " + fingerprint.Substring(0, 4) };
                f.Controls.Add(tb);
                Buttons(f, T("Connect", "Verbinden"), T("Cancel", "Abbrechen"), 460, 170);
                // Focusing and selecting the default name lets typing replace it at once.
                f.Shown += delegate { f.Activate(); tb.Focus(); tb.SelectAll(); };
                // Validation runs only when closing with OK; setting e.Cancel keeps the dialog
                // open so the user can correct the name. The trimmed name must be 1 to 64 letters,
                // digits, spaces, dots, underscores or hyphens, so an empty name fails. nameTaken
                // is asked only once the pattern passes.
                f.FormClosing += delegate(object s, FormClosingEventArgs e) {
                    if (f.DialogResult != DialogResult.OK) { return; }
                    var name = tb.Text.Trim();
                    if (!Regex.IsMatch(name, @"^[\p{L}\p{N} ._\-]{1,64}$")) {
                        MessageBox.Show(f, T("Please use letters, digits, space, dot, dash.", "Bitte nur Buchstaben, Ziffern, Leerzeichen, Punkt, Bindestrich."), f.Text);
                        e.Cancel = true;
                    } else if (nameTaken(name)) {
                        MessageBox.Show(f, T("This name is already in use.", "Dieser Name ist bereits vergeben."), f.Text);
                        e.Cancel = true;
                    }
                };
                // Trimmed again the same way, so the returned name is exactly the one that was
                // validated.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        // Access to selected entries. Returns selected indexes; remember is set.
        public static List<int> Access(IWin32Window owner, string host, IList<string> entries, out bool remember) {
            // Every entry starts checked and "remember" starts on. remember is written even when
            // the user denies. On Allow the result holds positions in entries; on Deny or close it
            // is empty, which is also the result of Allow with everything unchecked.
            using (var f = NewForm(T("Access request", "Zugriffsanfrage"), 460, 290)) {
                f.Controls.Add(Text(string.Format(T("\"{0}\" requests access to these entries:", "\"{0}\" möchte diese Einträge verwenden:"), host), 12, 12, 436, 36));
                var list = new CheckedListBox { Location = new Point(12, 50), Size = new Size(436, 150), CheckOnClick = true };
                foreach (var e in entries) { list.Items.Add(e, true); }
                f.Controls.Add(list);
                var rem = new CheckBox { Text = T("Remember this decision", "Entscheidung merken"), Checked = true, Location = new Point(12, 210), Size = new Size(436, 22) };
                f.Controls.Add(rem);
                Buttons(f, T("Allow", "Erlauben"), T("Deny", "Ablehnen"), 460, 250);
                // NotifyDefault draws Allow as the default button and the focus goes there, so
                // Enter allows.
                f.Shown += delegate { f.Activate(); f.AcceptButton.NotifyDefault(true); ((Button)f.AcceptButton).Focus(); };
                var result = new List<int>();
                var dr = f.ShowDialog(owner);
                remember = rem.Checked;
                if (dr == DialogResult.OK) { foreach (int i in list.CheckedIndices) { result.Add(i); } }
                return result;
            }
        }

        /// <summary>
        /// First account is preselected, and a double-click confirms like Sign in. remember is true
        /// only when the user confirmed with the box checked; cancelling returns -1 and false.
        /// </summary>
        public static int ChoosePasskey(IWin32Window owner, string rpId, IList<string> items, out bool remember) {
            using (var f = NewForm(T("Sign in with passkey", "Mit Passkey anmelden"), 460, 290)) {
                f.Controls.Add(Text(string.Format(T("\"{0}\" asks for a passkey. Choose the account:", "\"{0}\" fragt nach einem Passkey. Konto wählen:"), rpId), 12, 12, 436, 36));
                var list = new ListBox { Location = new Point(12, 50), Size = new Size(436, 150) };
                foreach (var e in items) { list.Items.Add(e); }
                list.SelectedIndex = 0;
                f.Controls.Add(list);
                var rem = new CheckBox { Text = T("Don't ask again on this exact site", "Auf genau dieser Seite nicht mehr fragen"), Checked = true, Location = new Point(12, 210), Size = new Size(436, 22) };
                f.Controls.Add(rem);
                Buttons(f, T("Sign in", "Anmelden"), T("Cancel", "Abbrechen"), 460, 250);
                list.DoubleClick += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
                f.Shown += delegate { f.Activate(); ((Button)f.AcceptButton).Focus(); };
                var dr = f.ShowDialog(owner);
                remember = dr == DialogResult.OK && rem.Checked;
                return dr == DialogResult.OK ? list.SelectedIndex : -1;
            }
        }

        /// <summary>
        /// Double-click confirms like Save; the result is the chosen position in items, or -1 on
        /// cancel.
        /// </summary>
        public static int ChooseEntry(IWin32Window owner, string rpId, string user, IList<string> items, int preselect) {
            using (var f = NewForm(T("Save passkey", "Passkey speichern"), 520, 280)) {
                f.Controls.Add(Text(string.Format(T("Save a passkey for \"{0}\" ({1}) in this entry:", "Passkey für \"{0}\" ({1}) in diesem Eintrag speichern:"), rpId, user), 12, 12, 496, 36));
                var list = new ListBox { Location = new Point(12, 50), Size = new Size(496, 170) };
                foreach (var e in items) { list.Items.Add(e); }
                // Clamps the preselection into range, e.g. preselect 5 with 3 items selects 2, and
                // -1 selects 0.
                list.SelectedIndex = Math.Max(0, Math.Min(preselect, items.Count - 1));
                f.Controls.Add(list);
                Buttons(f, T("Save", "Speichern"), T("Cancel", "Abbrechen"), 520, 240);
                list.DoubleClick += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
                f.Shown += delegate { f.Activate(); ((Button)f.AcceptButton).Focus(); };
                var dr = f.ShowDialog(owner);
                return dr == DialogResult.OK ? list.SelectedIndex : -1;
            }
        }

        /// <summary>
        /// The single OK button is both accept and cancel button, so Enter, Esc and the close box
        /// all just dismiss.
        /// </summary>
        public static void Info(IWin32Window owner, string title, string text) {
            using (var f = NewForm(title, 460, 130)) {
                f.Controls.Add(Text(text, 12, 12, 436, 70));
                var b = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(360, 90), Size = new Size(90, 28) };
                f.Controls.Add(b); f.AcceptButton = b; f.CancelButton = b;
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// extraHeight grows the form and label and moves the buttons down by the same amount, e.g.
        /// 40 gives a 170-high form, a 110-high label and buttons at y=130. Yes maps to OK and
        /// returns true; No or closing returns false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string text, int extraHeight = 0) {
            using (var f = NewForm(title, 460, 130 + extraHeight)) {
                f.Controls.Add(Text(text, 12, 12, 436, 70 + extraHeight));
                Buttons(f, T("Yes", "Ja"), T("No", "Nein"), 460, 90 + extraHeight);
                f.Shown += delegate { f.Activate(); ((Button)f.AcceptButton).Focus(); };
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
