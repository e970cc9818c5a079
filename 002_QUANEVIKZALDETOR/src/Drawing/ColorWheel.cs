/*
 * Supplies fixed color palettes, a helper that stretches a palette to any length by cycling it,
 * and a converter from colors to solid brushes. Brush arrays for small palettes are cached in a
 * static table keyed by the color list.
 */
using System;
using System.Drawing;
using System.Collections;

namespace QUANEVIK.ZALDETOR.Drawing
{
public class ColorWheel
{
	public static readonly Color[] WheelRGB;
	public static readonly Color[] WheelPrimary;
	public static readonly Color[] WheelPrimarySecondary;
	
	static ColorWheel()
	{
		WheelRGB = new Color[]
		{
			Color.Red,Color.Green,Color.Blue
		};
		WheelPrimary = new Color[]
		{
			Color.Red,Color.Yellow,Color.Blue,
		};
		WheelPrimarySecondary = new Color[]
		{
			Color.Red,Color.Yellow,Color.Blue,
			Color.Orange,Color.Green,Color.Violet
		};
	}
	public ColorWheel()
	{
	}
	#region Color & Brush Generator Methods
	/// <summary>
	/// Wraps around the palette with a modulo; e.g. WheelPrimary with num 5 gives Red, Yellow,
	/// Blue, Red, Yellow.
	/// </summary>
	public static Color[] ColorsFromWheel(IList ColorWheel, int num)
	{
		Color[] ret = new Color[num];

		for(int i = 0; i <num; i++) ret[i] = (Color)ColorWheel[i%ColorWheel.Count];
		return ret;
	}
	private static Hashtable htColorBrushTrans = new Hashtable();
	/// <summary>
	/// Only lists under 33 colors are cached, and only while the cache holds fewer than 32 entries;
	/// cached arrays are shared by every caller with the same key.
	/// </summary>
	public static Brush[] BrushesFromColors(IList colors)
	{
		Brush[] brArr = (Brush[])Stuff.HashTableFind(htColorBrushTrans, colors, null);
		if(brArr ==null)
		{
			brArr = new Brush[colors.Count];
			for(int i = colors.Count-1;i>=0;i--) brArr[i] = new SolidBrush((System.Drawing.Color) colors[i]);
			if(colors.Count < 33 && htColorBrushTrans.Count <32) Stuff.HashTableAdd(htColorBrushTrans,colors,brArr);
		}
		return brArr;
	}
	#endregion
}
}
