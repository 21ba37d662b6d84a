/*
 * Enums and plain structs for colour-space settings: observer angle, season, RGB working space,
 * and a 3x3 matrix with its inverse plus reference white and gamma.
 */
using System;

namespace Evvarix.Helpers
{
	public enum Observer
	{
		O2deg = 0,
		O10deg = 1
	}
	public enum Season
	{
		STANDARD = 0,
		SPRING = 1,
		SUMMER = 2,
		FALL = 3,
		WINTER = 4
	}

	public enum RGBWorkingSpace
	{
		CIERGB = 0,
		sRGB = 1,
		NTSC = 2
	}

	public struct ccMatrix33
	{
		public double x11, x12, x13;
		public double x21, x22, x23;
		public double x31, x32, x33;
	}
	public struct ccMatrixRgb2Xyz
	{
		public String ReferenceWhite;
		public ccMatrix33 M;
		public ccMatrix33 Mminus1;
		public double gamma;
	}
}
