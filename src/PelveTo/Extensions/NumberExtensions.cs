/*
 * Parses decimals whether the separator is a comma or a dot.
 */
using System.Globalization;

namespace PluginInstance.PelveTo.Extensions
{
	public static class NumberExtensions
	{
		public static bool TryParseDecimalWithIgnoredCulture(this string input, out decimal result)
		{
			// Commas become dots, so "12,5" parses as 12.5 under the invariant culture.
			input = input.Replace(',', '.');

			return decimal.TryParse(input, NumberStyles.Number,
				CultureInfo.InvariantCulture, out result);
		}
	}
}
