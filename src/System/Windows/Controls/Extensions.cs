/*
 * Adds a Matrix inverse and a string Contains that takes a comparison.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Controls
{
	internal static class Extensions
	{
		/// <summary>
		/// Inverts the 2x2 part and the offsets. Example: scale 2 with OffsetX 10 gives det 4, M11
		/// 0.5 and OffsetX -5. When det is 0 it returns false and m unchanged.
		/// </summary>
		public static bool Invert(this Matrix m, out Matrix outputMatrix)
		{
			double det = (m.M11 * m.M22) - (m.M12 * m.M21);
			if (det == 0)
			{
				outputMatrix = m;
				return false;
			}

			outputMatrix = m;
			outputMatrix.M11 = m.M22 / det;
			outputMatrix.M12 = -1 * m.M12 / det;
			outputMatrix.M21 = -1 * m.M21 / det;
			outputMatrix.M22 = m.M11 / det;
			outputMatrix.OffsetX = ((m.OffsetY * m.M21) - (m.OffsetX * m.M22)) / det;
			outputMatrix.OffsetY = ((m.OffsetX * m.M12) - (m.OffsetY * m.M11)) / det;
			return true;
		}

		public static bool Contains(this string s, string value, StringComparison comparison)
		{
			return s.IndexOf(value, comparison) >= 0;
		}
	}
}
