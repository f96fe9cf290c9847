/*
 * Adaptive palette for GifImage by median cut: the distinct opaque colors of the source, weighted by
 * how many pixels have them, are split into boxes along the channel with the widest range until
 * there are as many boxes as colors wanted; each box gives its weighted mean color.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TelmeDor.ImageProcessor
{
	public sealed class Quantizer
	{
		private Quantizer()
		{
		}

		/// <summary>
		/// Returns at most colors Colors that stand for the source pixels; fully transparent pixels
		/// are left out.
		/// </summary>
		public static ArrayList GetPalette(Color[] src, int colors)
		{
			Dictionary<int, int> counts = new Dictionary<int, int>();
			foreach (Color c in src)
			{
				if (c.A == 0) continue;
				int rgb = c.ToArgb() & 0xFFFFFF;
				int n;
				counts.TryGetValue(rgb, out n);
				counts[rgb] = n + 1;
			}

			List<List<KeyValuePair<int, int>>> boxes = new List<List<KeyValuePair<int, int>>>();
			if (counts.Count > 0)
				boxes.Add(counts.ToList());

			while (boxes.Count < colors)
			{
				// Split the box whose widest channel range is largest.
				int best = -1, bestShift = 0, bestRange = 0;
				for (int i = 0; i < boxes.Count; i++)
				{
					foreach (int shift in new int[] { 16, 8, 0 })
					{
						int min = 255, max = 0;
						foreach (var entry in boxes[i])
						{
							int v = (entry.Key >> shift) & 0xFF;
							if (v < min) min = v;
							if (v > max) max = v;
						}
						if (max - min > bestRange)
						{
							best = i;
							bestShift = shift;
							bestRange = max - min;
						}
					}
				}
				if (best < 0) break;

				List<KeyValuePair<int, int>> box = boxes[best].OrderBy(e => (e.Key >> bestShift) & 0xFF).ToList();
				long half = box.Sum(e => (long)e.Value) / 2, seen = 0;
				int cut = 1;
				while (cut < box.Count - 1 && seen + box[cut - 1].Value <= half)
				{
					seen += box[cut - 1].Value;
					cut++;
				}
				boxes[best] = box.GetRange(0, cut);
				boxes.Add(box.GetRange(cut, box.Count - cut));
			}

			ArrayList palette = new ArrayList(256);
			foreach (var box in boxes)
			{
				long r = 0, g = 0, b = 0, total = 0;
				foreach (var entry in box)
				{
					r += ((entry.Key >> 16) & 0xFF) * (long)entry.Value;
					g += ((entry.Key >> 8) & 0xFF) * (long)entry.Value;
					b += (entry.Key & 0xFF) * (long)entry.Value;
					total += entry.Value;
				}
				palette.Add(Color.FromArgb((int)(r / total), (int)(g / total), (int)(b / total)));
			}
			return palette;
		}
	}
}
