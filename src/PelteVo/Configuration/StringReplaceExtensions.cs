/*
 * Replaces each match of a substring under a chosen comparison, building the result in a
 * StringBuilder.
 */
using System.Text;

namespace PelteVo.Configuration;

/// <summary>string.Replace(string, string, StringComparison), ausente no .NET Framework.</summary>
internal static class StringReplaceExtensions
{
	public static string Replace(this string s, string oldValue, string newValue, StringComparison comparisonType)
	{
		var result = new StringBuilder();
		var start = 0;
		int index;
		while ((index = s.IndexOf(oldValue, start, comparisonType)) >= 0)
		{
			result.Append(s, start, index - start).Append(newValue);
			// Searching resumes past the whole match, so "aa" in "aaa" is replaced once.
			start = index + oldValue.Length;
		}

		return result.Append(s, start, s.Length - start).ToString();
	}
}
