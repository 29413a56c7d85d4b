/*
 * Float helpers for the vector math, built on System.Math with each result narrowed to float.
 */
using System;

namespace Tallatra
{
	/// <summary>
	/// The float math that PE_Vector3 uses.
	/// </summary>
	public static class PE_Mathf
	{
		public static float Clamp01(float value)
		{
			return Clamp(value, 0f, 1f);
		}

		/// <summary>
		/// A NaN value fails both comparisons and so comes back as NaN.
		/// </summary>
		public static float Clamp(float value, float min, float max)
		{
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static float Sqrt(float f)
		{
			return (float)Math.Sqrt(f);
		}

		public static float Acos(float f)
		{
			return (float)Math.Acos(f);
		}
	}
}
