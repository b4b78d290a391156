using System;
using System.Windows.Forms;   // needed for Application.Exit call
using Serilog;

namespace JalveVel.Business;

sealed class LicenseValidator
{
	static readonly DateTime expDate = DateTime.MaxValue;

	internal static bool Validate() => isValid;

	/// <summary>
	/// Set by the host (the UI application) to display the "your version has
	/// expired" dialog when license validation fails at exit. Unset in a
	/// headless host, in which case the failure is logged only.
	/// </summary>
	public static Action? ShowNewVersionDialogHandler { get; set; }

	static void showNewVersionDialog()
	{
		if (ShowNewVersionDialogHandler != null)
			ShowNewVersionDialogHandler();
		else
			Log.Warning("License validation failed and no new-version dialog is registered (headless host)");
	}

	internal static void ValidateAppExit()
	{
		if (isValid)
			return;

		// Runs before Application.Exit so the notice appears while the forms are still open.
		showNewVersionDialog();
		Application.Exit();
	}

	internal static readonly DateTime BetaExpirationDate = new DateTime(2009, 8, 4);
	/// <summary>
	/// Uses local time; with expDate at DateTime.MaxValue this is always true.
	/// </summary>
	static bool isValid => DateTime.Now <= expDate;
}
