/*
 * Hooks the program into KeePass as a plugin. Initialize registers a signature key for the update
 * file and starts a Transport, which is given a factory that makes a new Handler bound to the
 * host. GetMenuItem builds a "CalvoLia Connect" submenu for the Tools menu and the entry context
 * menu, and each click works through a fresh Handler. Terminate stops the Transport. ProtoError
 * pairs an exception message with an integer protocol code.
 */
using System;
using System.Windows.Forms;
using KeePass.Plugins;
using KeePass.Util;
using KeePass.Forms;

namespace AlveTor
{
	public sealed class AlveTorExt : Plugin
	{
		/// <summary>
		/// Set only when Initialize gets a non-null host, so it stays null if Initialize returned
		/// false.
		/// </summary>
		Transport transport;
		IPluginHost host;

		const string UpdateFile = "https://plugin-updates.example/connect/version.txt";
		// Public key used to verify the signature of the update file
		const string UpdateKey =
"<RSAKeyValue><Modulus>krB9Pbuy02akJX4IMRFs4K7cVx0NK4InCiW6nE6Ptbb8VOJ0Yef810jt8gPm2W4tYMC4J9pUyCBje5z9gw9RqKbuau9FaNhXo8NxfJQdhoiPElJwb7dBRJAP6cIEbUoY0Vvo7SKSLkpSPmIdP+xZvcadzxzYIKapHGO2ai4wm2/0tRa088QRY2W41LBHVkU97mgRU0txoFF9KXjB9IZzObVTN9HSp8jsN4YDc7brm+Zz1X9+8/nwwedmcYAPgNfOt5AlC7Tll7BPpwsEzqchwb1NxvlH7gpCNuN+wzwAe/79i9fl4nXUg2MV2ZFovj/W03pjdbwi2Jw0+Vtbs1nAlxZoAzIGO12lVh8BOrfGwKMEGrZGRR0uJoVjdK6dD0cvOqeoHFi0IINfMzw+ezTLcCZWWCz/LaVrhZL6nLsBw0ZEDO2ujk9zSJ58T7QLpfVYiUxjHvJfWGPguyYSvOobJPv8NtUY33k576+xG6GFtN08RLgUXMRhKJ030a+9q2lT7fUOy879CCJ8XmoQ00OWuqI9xHHWxjoR+1dwQLRfz4QOYFcGa8UC0UoIkqVHfJUKolaH1UxpLp5vvH7idoqkYxaR5fZzI/9/nNsd+XZYq+74KN9qLHAOBuDQzFZ1XZFRHdpLbiDCHYuogr+7cTVKr2Hdekx9FdeQCBleb5FoBLM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		public override string UpdateUrl { get { return UpdateFile; } }

		public override bool Initialize(IPluginHost host)
		{
			if(host == null) return false;
			this.host = host;

			// The key is registered under the same URL that UpdateUrl returns, so it applies to
			// the file KeePass checks for updates.
			UpdateCheckEx.SetFileSigKey(UpdateFile, UpdateKey);

			// The Transport gets a delegate rather than one Handler, and each call of the delegate
			// builds a new Handler for the same host.
			transport = new Transport(delegate { return new Handler(host); });
			transport.Start();

			return true;
		}

		public override ToolStripMenuItem GetMenuItem(PluginMenuType t)
		{
			// Tools menu: passkey merge
			if(t == PluginMenuType.Main)
			{
				ToolStripMenuItem root = new ToolStripMenuItem("CalvoLia Connect");
				ToolStripMenuItem merge = new ToolStripMenuItem(Dialogs.T(
"Merge passkeys into login entries …", "Passkeys in Login-Einträge zusammenführen …"));
				merge.Click += delegate {
					// This Handler is separate from any the Transport creates, and the merge
					// covers whatever databases OpenDbs returns.
					Handler h = new Handler(host);
					h.MergePasskeys(h.OpenDbs());
				};
				root.DropDownItems.Add(merge);
				return root;
			}
			// Entry context menu: remove passkey / forget site decision
			if(t == PluginMenuType.Entry)
			{
				ToolStripMenuItem root = new ToolStripMenuItem("CalvoLia Connect");

				ToolStripMenuItem rm = new ToolStripMenuItem(Dialogs.T(
					"Remove passkey …", "Passkey entfernen …"));
				rm.Click += delegate {
					// The database and selection are read when the item is clicked, not when the
					// menu is built, so they match the current window state.
					KeePassLib.PwDatabase db = host.Database;
					KeePassLib.PwEntry[] sel = host.MainWindow.GetSelectedEntries();
					if(db != null && db.IsOpen && sel != null && sel.Length > 0)
						new Handler(host).RemovePasskeysInteractive(db, sel);
				};

				ToolStripMenuItem forget = new ToolStripMenuItem(Dialogs.T(
					"Forget site decisions (ask again)",
					"Gespeicherte Freigaben vergessen (wieder fragen)"));
				forget.Click += delegate {
					KeePassLib.PwDatabase db = host.Database;
					KeePassLib.PwEntry[] sel = host.MainWindow.GetSelectedEntries();
					// Without an open database or a selection, it returns silently with no
					// message.
					if(db == null || !db.IsOpen || sel == null || sel.Length == 0) return;
					int removed = new Handler(host).ForgetEntries(db, sel);
					// The count from ForgetEntries fills {0}, so a zero count still shows the
					// dialog.
					Dialogs.Info(host.MainWindow, "CalvoLia Connect",
						string.Format(Dialogs.T("{0} remembered decisions removed. KeePass asks again next time.",
							"{0} gespeicherte Freigaben entfernt. KeePass fragt beim nächsten Mal wieder."), removed));
				};

				root.DropDownItems.Add(rm);
				root.DropDownItems.Add(forget);
				return root;
			}
			// Any other menu type gets no item.
			return null;
		}

		public override void Terminate()
		{
			// The null check covers Terminate running after Initialize failed on a null host.
			if(transport != null) transport.Stop();
		}
	}

	// Error carrying a protocol code
	public sealed class ProtoError : Exception
	{
		public readonly int Code;
		/// <summary>
		/// The message goes to the base Exception, and the code is kept separately for callers that
		/// handle protocol errors.
		/// </summary>
		public ProtoError(int code, string msg) : base(msg) { Code = code; }
	}
}
