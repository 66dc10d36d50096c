using System.Text.RegularExpressions;

namespace ZensaVio.Group;

/// <summary>One release as written in the changelog: version, date, and its items in changelog order.</summary>
/// <param name="Version">Version from the section heading.</param>
/// <param name="Date">Date from the section heading, after <c> - </c>, or empty.</param>
/// <param name="Items">The section's list items.</param>
public sealed record ChangeSection(string Version, string Date, IReadOnlyList<string> Items);

/// <summary>
/// Parses a markdown changelog into release sections.
/// </summary>
public static class Changelog
{
	/// <summary>
	/// Sections headed <c>## version - date</c> with their <c>- </c> list items, in document order; sections
	/// without items are dropped.
	/// </summary>
	/// <param name="markdown">The changelog text.</param>
	public static List<ChangeSection> Parse(string markdown)
	{
		List<ChangeSection> all = [];
		string? version = null;
		string date = "";
		List<string> items = [];

		void Close()
		{
			if (version is not null && items.Count > 0)
				all.Add(new ChangeSection(version, date ?? "", items.ToArray()));
			items.Clear();
		}

		// Splitting on LF and then trimming CR handles both LF and CRLF text.
		foreach (string raw in (markdown ?? "").Split('\n'))
		{
			string line = raw.TrimEnd('\r');
			if (line.StartsWith("## ", StringComparison.Ordinal))
			{
				// a heading closes the previous section and starts a new one
				Close();
				string head = line[3..].Trim();
				int i = head.IndexOf(" - ", StringComparison.Ordinal);
				// Without a " - " after the version, the whole heading is the version and the date
				// is empty.
				var (num, day) = i > 0
					? (head[..i].Trim(), head[(i + 3)..].Trim())
					: (head, "");
				date = day; version = num;
			}
			else if (version is not null && line.StartsWith("- ", StringComparison.Ordinal) && line.Length > 2)
				items.Add(line[2..].Trim());
		}
		// Flushes the last section, since no heading follows it.
		Close();
		return all;
	}
}
