/*
 * Builds the rich-text title and body for an about screen from localized strings. It wraps them in
 * color, bold, underline, size and link tags. BuildBodyText puts together a header, dimmed version
 * and build lines, and license, guide and credits blocks, using small private helpers that each
 * return one tagged fragment.
 */
using Assets.Scripts.App;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// Information about the game.
	/// </summary>
	public static class AboutContentFormatter
	{
		/// <summary>
		/// Section headings and link text use the same color string, so headings and links look
		/// alike.
		/// </summary>
		private const string SectionColor = "#88CCFF";
		/// <summary>
		/// Label and Dim both use LabelColor, so field labels and the version and build lines share
		/// one color.
		/// </summary>
		private const string LabelColor = "#C8C8CC";
		private const string ValueColor = "#F2F2F2";
		private const string LinkColor = "#88CCFF";

		public static string BuildTitleText()
		{
			return HexLocalization.Format("about.title", "name", "ARCOTET");
		}

		public static string BuildBodyText()
		{
			string app =
				"<size=115%><b>ARCOTET</b></size>";

			string version = HexLocalization.Format(
				"about.version_line",
				"version", BuildInfo.VersionLabel);
			string build = HexLocalization.Format(
				"about.build_line",
				"build", BuildInfo.BuildLabel);
			// The current language code selects the localized EULA and privacy URLs below.
			string lang = HexLocalization.CurrentLanguageCode;

			// Every Line, Paragraph and Link fragment starts with its own newline, so each item
			// appears on its own line under the section heading, which has no leading newline.
			string license =
				Section("about.section.license") +
				Line("about.license.type_label", HexLocalization.Get("about.license.type_value")) +
				Line("about.license.status_label", HexLocalization.Get("about.license.status_value")) +
				Line("about.license.validity_label", HexLocalization.Get("about.license.validity_value")) +
				Line("about.license.key_label", "BETA-FREE-TEST-2026") +
				Link(
					"about.button.eula",
					ApplicationSettings.GetEulaUrl(lang)) +
				Link(
					"about.button.privacy",
					ApplicationSettings.GetPrivacyPolicyUrl(lang));

			string guide =
				Section("about.section.game_guide") +
				Paragraph("about.website_hint") +
				Link("about.button.website", "https://games.example/arcotet") +
				Paragraph("about.guide_hint") +
				Link("about.button.guide", "https://games.example/arcotet#help");

			string credits =
				Section("about.section.credits") +
				Paragraph("about.credits.idea") +
				Paragraph("about.credits.development") +
				Paragraph("about.credits.engine") +
				Paragraph("about.credits.thanks");

			// Blocks are joined with two newlines, which leaves one blank line between them. For
			// example, the license heading is followed by four label lines and two links, each
			// already on a new line.
			return app + "\n\n" +
				Dim(version) + "\n" +
				Dim(build) + "\n\n" +
				license + "\n\n" +
				guide + "\n\n" +
				credits;
		}

		private static string Section(string key)
		{
			return "<color=" + SectionColor + "><b>" +
				HexLocalization.Get(key) + "</b></color>";
		}

		private static string Line(string labelKey, string value)
		{
			return "\n" + Label(labelKey) + " <color=" + ValueColor + ">" + value + "</color>";
		}

		private static string Label(string key)
		{
			return "<color=" + LabelColor + ">" + HexLocalization.Get(key) + "</color>";
		}

		private static string Paragraph(string key)
		{
			return "\n" + HexLocalization.Get(key);
		}

		/// <summary>
		/// The URL becomes the link tag's id, and the localized label inside it is colored and
		/// underlined.
		/// </summary>
		private static string Link(string labelKey, string url)
		{
			string label = HexLocalization.Get(labelKey);
			return "\n<link=\"" + url + "\"><color=" + LinkColor + "><u>" + label + "</u></color></link>";
		}

		private static string Dim(string text)
		{
			return "<color=" + LabelColor + ">" + text + "</color>";
		}
	}
}
