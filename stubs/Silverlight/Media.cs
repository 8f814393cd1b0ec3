// A stand-in for the Silverlight runtime, the host: only what the library, its template, the example
// and the tests call, from System.Windows.Media.
using System;

namespace System.Windows.Media
{
	public struct Matrix
	{
		public double M11, M12, M21, M22, OffsetX, OffsetY;
	}

	public class MatrixTransform
	{
		public Matrix Matrix { get; set; }
	}

	public class Brush
	{
	}

	public class SolidColorBrush : Brush
	{
		public SolidColorBrush(Color color)
		{
			Color = color;
		}

		public Color Color { get; private set; }
	}

	public struct Color
	{
		public byte A, R, G, B;
	}

	public static class Colors
	{
		public static Color Transparent
		{
			get { return new Color { R = 255, G = 255, B = 255 }; }
		}
	}

	public static class VisualTreeHelper
	{
		public static int GetChildrenCount(DependencyObject reference)
		{
			return ((UIElement)reference).VisualChildren.Count;
		}

		public static DependencyObject GetChild(DependencyObject reference, int childIndex)
		{
			return ((UIElement)reference).VisualChildren[childIndex];
		}
	}
}
