/*
 * Finds glass panels in a BGRA image by working on a point-sampled grid about 560 cells wide.
 * Detect first marks the cabinet as the largest bright region dense in Sobel edges. It then marks
 * saturated, bright cells inside that region as glass, cleans both masks with closing and opening,
 * and labels connected fragments. Fragments whose row ranges overlap are merged into panels, and
 * each panel is filtered by size and by how fully its cells fill the convex hull of its per-row
 * extents. Every mask and map is a row-major array of workW by workH cells, and the blur and
 * morphology all use separable running-window sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout;

public static class GlassDetector {
	private const int TargetWidth = 560;

	private const double CabinetValue = 0.18d;

	private const double CabinetDensity = 0.06d;

	private const double GlassSaturation = 0.33d;

	private const double GlassValue = 0.28d;

	private const double MinPanelAreaFraction = 0.02d;

	private const double MinPaneFill = 0.35d;

	/// <summary>
	/// Returns panels in source-pixel coordinates, ordered by the top row of their fragment group.
	/// A null buffer, a non-positive size or a stride shorter than four bytes per pixel gives an
	/// empty list.
	/// </summary>
	public static IReadOnlyList<GlassPanel> Detect(byte[] bgra, int width, int height, int stride) {
		if (bgra == null || width <= 0 || height <= 0 || stride < width * 4)
			return Array.Empty<GlassPanel>();
		// Integer downsampling step: a 1920-pixel-wide image gives 1920 / 560 ≈ 3.43, which rounds
		// to 3, so workW is 640. Images narrower than 840 pixels keep scale 1.
		int scale = System.Math.Max(1, (int)System.Math.Round(width / 560.0));
		int workW = System.Math.Max(1, width / scale);
		int workH = System.Math.Max(1, height / scale);
		int cells = workW * workH;
		float[] value = new float[cells];
		float[] saturation = new float[cells];
		float[] luma = new float[cells];
		for (int wy = 0; wy < workH; wy++) {
			// Each cell takes the single source pixel at its top-left corner, with no averaging;
			// the Min clamps keep the last row and column inside the image.
			int rowOffset = System.Math.Min(height - 1, wy * scale) * stride;
			for (int wx = 0; wx < workW; wx++) {
				int source = rowOffset + System.Math.Min(width - 1, wx * scale) * 4;
				float blue = bgra[source];
				float green = bgra[source + 1];
				float red = bgra[source + 2];
				float max = System.Math.Max(red, System.Math.Max(green, blue));
				float min = System.Math.Min(red, System.Math.Min(green, blue));
				int index = wy * workW + wx;
				value[index] = max / 255f;
				// HSV-style saturation; black pixels would divide by zero, so they count as
				// unsaturated.
				saturation[index] = ((max <= 0f) ? 0f : ((max - min) / max));
				// Rec. 601 luma scaled to 0..1, used only by the edge detector.
				luma[index] = (0.114f * blue + 0.587f * green + 0.299f * red) / 255f;
			}
		}
		float[] edges = new float[cells];
		// Sobel gradient magnitude on luma, thresholded at 0.22 into a 0/1 edge map; the outer
		// ring of cells is skipped and stays 0.
		for (int ey = 1; ey < workH - 1; ey++) {
			for (int ex = 1; ex < workW - 1; ex++) {
				int index = ey * workW + ex;
				float gx = luma[index - workW - 1] + 2f * luma[index - 1] + luma[index + workW - 1] - luma[index - workW + 1] - 2f * luma[index + 1] - luma[index + workW + 1];
				float gy = luma[index - workW - 1] + 2f * luma[index - workW] + luma[index - workW + 1] - luma[index + workW - 1] - 2f * luma[index + workW] - luma[index + workW + 1];
				edges[index] = ((MathF.Sqrt(gx * gx + gy * gy) > 0.22f) ? 1f : 0f);
			}
		}
		// The radius grows with the grid: 640 / 16 = 40, so edgeDensity is the share of edge cells
		// in about an 81-by-81 window.
		int radius = System.Math.Max(3, workW / 16);
		float[] edgeDensity = BoxBlur(edges, workW, workH, radius);
		bool[] cabinet = new bool[cells];
		for (int i = 0; i < cells; i++) {
			// A cabinet cell must be brighter than 0.18 and have more than 6% edge cells nearby.
			// After closing, only the largest connected region survives, so glass is searched
			// inside one region.
			cabinet[i] = value[i] > 0.18d && edgeDensity[i] > 0.06d;
		}
		Close(cabinet, workW, workH, 2);
		KeepLargestComponent(cabinet, workW, workH);
		bool[] glass = new bool[cells];
		for (int j = 0; j < cells; j++) {
			// At 640 cells wide the glass mask is closed with radius 20 to fill gaps, then opened
			// with radius 2 to drop specks.
			glass[j] = cabinet[j] && saturation[j] > 0.33d && value[j] > 0.28d;
		}
		int closeRadius = System.Math.Max(6, workW / 32);
		int openRadius = System.Math.Max(1, workW / 260);
		Close(glass, workW, workH, closeRadius);
		Open(glass, workW, workH, openRadius);
		// Fragments under 0.6% of the grid are dropped, e.g. 1382 cells of 640 by 360. Sorting by
		// top row lets grouping see them top to bottom.
		List<Component> fragments = Components(glass, workW, workH, (int)(0.006 * cells));
		fragments.Sort(delegate(Component a, Component b) {
			return a.MinY.CompareTo(b.MinY);
		});
		List<List<Component>> groups = GroupByVerticalOverlap(fragments);
		List<GlassPanel> panels = new List<GlassPanel>(groups.Count);
		foreach (List<Component> group in groups) {
			int minX = int.MaxValue;
			int maxX = int.MinValue;
			int minY = int.MaxValue;
			int maxY = int.MinValue;
			int detectedArea = 0;
			foreach (Component item in group) {
				minX = System.Math.Min(minX, item.MinX);
				maxX = System.Math.Max(maxX, item.MaxX);
				minY = System.Math.Min(minY, item.MinY);
				maxY = System.Math.Max(maxY, item.MaxY);
				detectedArea += item.Area;
			}
			// A group needs at least 2% of the grid in pixels and a bounding box at least 18% of
			// the grid wide; at 640 by 360 that is 4608 cells and 116 columns.
			if (!(detectedArea < 0.02 * cells) && (maxX - minX + 1) >= 0.18 * workW) {
				List<GlassPoint> hull = HullOfGroup(group, minY, maxY, scale);
				if (hull.Count >= 3) {
					// The hull is in source pixels, so dividing by scale squared returns its area
					// to cells, making detectedArea / hullArea a fill ratio. Groups filling under
					// 35% of their hull are dropped.
					double hullArea = PolygonArea(hull) / ((double)scale * scale);
					if (!(hullArea <= 0.0) && !(detectedArea / hullArea < 0.35)) {
						// maxX + 1 reaches the right edge of the last cell, so the centre and
						// width come out in source pixels. The angle of 0 is replaced below.
						double centerX = (minX + maxX + 1) * 0.5 * scale;
						double panelWidth = (double)(maxX - minX + 1) * scale;
						panels.Add(new GlassPanel(hull, 0.0, centerX, panelWidth));
					}
				}
			}
		}
		// Angles are set only after filtering, because a panel's role depends on its index among
		// the accepted panels.
		for (int k = 0; k < panels.Count; k++) {
			panels[k] = panels[k] with {
				AngleDegrees = AngleForRole(k, panels.Count)
			};
		}
		return panels;
	}

	/// <summary>
	/// Each fragment joins the first group whose combined row range overlaps it by at least 40% of
	/// the shorter span, otherwise it starts a new group. For a group on rows 10..49 and a fragment
	/// on rows 30..89, overlap is 19 and span is 40, and 19 ≥ 16, so the fragment joins.
	/// </summary>
	private static List<List<Component>> GroupByVerticalOverlap(List<Component> frags) {
		List<List<Component>> groups = new List<List<Component>>();
		foreach (Component frag in frags) {
			List<Component> match = null;
			foreach (List<Component> group in groups) {
				int minY = int.MaxValue;
				int maxY = int.MinValue;
				foreach (Component item in group) {
					minY = System.Math.Min(minY, item.MinY);
					maxY = System.Math.Max(maxY, item.MaxY);
				}
				int overlap = System.Math.Min(maxY, frag.MaxY) - System.Math.Max(minY, frag.MinY);
				int span = System.Math.Min(maxY - minY, frag.MaxY - frag.MinY) + 1;
				if (overlap >= 0.4 * span) {
					match = group;
					break;
				}
			}
			if (match == null)
				groups.Add(new List<Component>(1) { frag });
			else
				match.Add(frag);
		}
		groups.Sort((List<Component> a, List<Component> b) => a.Min((Component c) => c.MinY).CompareTo(b.Min((Component c) => c.MinY)));
		return groups;
	}

	/// <summary>
	/// Shoelace formula; the absolute value makes the vertex order irrelevant, and fewer than three
	/// points give 0.
	/// </summary>
	private static double PolygonArea(IReadOnlyList<GlassPoint> poly) {
		double sum = 0.0;
		int j = poly.Count - 1;
		for (int i = 0; i < poly.Count; j = i++) {
			sum += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
		}
		return System.Math.Abs(sum) * 0.5;
	}

	/// <summary>
	/// Takes the leftmost and rightmost cell of each row across the group's fragments, then their
	/// convex hull. Rows that no fragment covers add no points. Vertices map to source pixels at
	/// cell centres, so cell 10 at scale 3 becomes 31.5.
	/// </summary>
	private static List<GlassPoint> HullOfGroup(List<Component> group, int minY, int maxY, int scale) {
		List<(int, int)> sample = new List<(int, int)>();
		for (int y = minY; y <= maxY; y++) {
			int lo = int.MaxValue;
			int hi = int.MinValue;
			foreach (Component item in group) {
				if (y >= item.MinY && y <= item.MaxY) {
					if (item.RowMin[y] < lo)
						lo = item.RowMin[y];
					if (item.RowMax[y] > hi)
						hi = item.RowMax[y];
				}
			}
			if (lo <= hi) {
				sample.Add((lo, y));
				sample.Add((hi, y));
			}
		}
		List<(int, int)> hull = ConvexHull(sample);
		List<GlassPoint> polygon = new List<GlassPoint>(hull.Count);
		foreach (var (x2, y2) in hull) {
			polygon.Add(new GlassPoint((x2 + 0.5) * scale, (y2 + 0.5) * scale));
		}
		return polygon;
	}

	/// <summary>
	/// A lone panel gets 8°; with several, the first and last get 6° and any between get 16°.
	/// </summary>
	private static double AngleForRole(int index, int count) {
		if (count <= 1)
			return 8.0;
		if (index == 0 || index == count - 1)
			return 6.0;
		return 16.0;
	}

	/// <summary>
	/// Separable mean over a (2r+1)-square window, first along rows into tmp, then along columns.
	/// Windows are clipped at the borders and divided by the in-bounds count, so with r = 1 cell 0
	/// averages cells 0 and 1.
	/// </summary>
	private static float[] BoxBlur(float[] src, int w, int h, int r) {
		float[] tmp = new float[src.Length];
		float[] dst = new float[src.Length];
		for (int y = 0; y < h; y++) {
			int row = y * w;
			float sum = 0f;
			for (int x = 0; x <= r && x < w; x++)
				sum += src[row + x];
			for (int j = 0; j < w; j++) {
				int x0 = System.Math.Max(0, j - r);
				int x1 = System.Math.Min(w - 1, j + r);
				tmp[row + j] = sum / (x1 - x0 + 1);
				// The running sum slides to position j + 1 by adding cell j + 1 + r and dropping
				// cell j - r.
				int inC = j + 1 + r;
				int outC = j - r;
				if (inC < w)
					sum += src[row + inC];
				if (outC >= 0)
					sum -= src[row + outC];
			}
		}
		for (int x = 0; x < w; x++) {
			float sum = 0f;
			for (int l = 0; l <= r && l < h; l++)
				sum += tmp[l * w + x];
			for (int i = 0; i < h; i++) {
				int y0 = System.Math.Max(0, i - r);
				int y1 = System.Math.Min(h - 1, i + r);
				dst[i * w + x] = sum / (y1 - y0 + 1);
				int inR = i + 1 + r;
				int outR = i - r;
				if (inR < h)
					sum += tmp[inR * w + x];
				if (outR >= 0)
					sum -= tmp[outR * w + x];
			}
		}
		return dst;
	}

	private static void Dilate(bool[] m, int w, int h, int r) {
		Morph(m, w, h, r, dilate: true);
	}

	private static void Erode(bool[] m, int w, int h, int r) {
		Morph(m, w, h, r, dilate: false);
	}

	/// <summary>
	/// Dilation or erosion with a (2r+1)-square window, done as a horizontal pass into src and a
	/// vertical pass back into m with running counts. Erosion needs every in-bounds cell set, so
	/// the border itself never erodes the mask.
	/// </summary>
	private static void Morph(bool[] m, int w, int h, int r, bool dilate) {
		bool[] src = new bool[m.Length];
		for (int y = 0; y < h; y++) {
			int row = y * w;
			int sum = 0;
			for (int x = 0; x <= r && x < w; x++)
				if (m[row + x])
					sum++;
			for (int j = 0; j < w; j++) {
				int x0 = System.Math.Max(0, j - r);
				int x1 = System.Math.Min(w - 1, j + r);
				int windowx = x1 - x0 + 1;
				src[row + j] = (dilate ? (sum > 0) : (sum == windowx));
				int inC = j + 1 + r;
				int outC = j - r;
				if (inC < w && m[row + inC])
					sum++;
				if (outC >= 0 && m[row + outC])
					sum--;
			}
		}
		for (int x = 0; x < w; x++) {
			int sum = 0;
			for (int l = 0; l <= r && l < h; l++)
				if (src[l * w + x])
					sum++;
			for (int i = 0; i < h; i++) {
				int y0 = System.Math.Max(0, i - r);
				int y1 = System.Math.Min(h - 1, i + r);
				int windowy = y1 - y0 + 1;
				m[i * w + x] = (dilate ? (sum > 0) : (sum == windowy));
				int inR = i + 1 + r;
				int outR = i - r;
				if (inR < h && src[inR * w + x])
					sum++;
				if (outR >= 0 && src[outR * w + x])
					sum--;
			}
		}
	}

	/// <summary>
	/// Dilate then erode: fills holes and gaps narrower than about 2r+1 cells.
	/// </summary>
	private static void Close(bool[] m, int w, int h, int r) {
		Dilate(m, w, h, r);
		Erode(m, w, h, r);
	}

	/// <summary>
	/// Erode then dilate: removes specks and bridges thinner than about 2r+1 cells.
	/// </summary>
	private static void Open(bool[] m, int w, int h, int r) {
		Erode(m, w, h, r);
		Dilate(m, w, h, r);
	}

	/// <summary>
	/// minArea 1 makes every region a candidate; on equal areas the first region wins, and m is
	/// rewritten to hold only that region.
	/// </summary>
	private static void KeepLargestComponent(bool[] m, int w, int h) {
		var (labels, comps) = Label(m, w, h, 1);
		if (comps.Count == 0) {
			System.Array.Clear(m, 0, m.Length);
			return;
		}
		Component best = comps[0];
		foreach (Component item in comps) {
			if (item.Area > best.Area) {
				best = item;
			}
		}
		for (int i = 0; i < m.Length; i++) {
			m[i] = labels[i] == best.Label;
		}
	}

	private static List<Component> Components(bool[] m, int w, int h, int minArea) {
		return Label(m, w, h, minArea).Comps;
	}

	/// <summary>
	/// 4-connected flood fill with an explicit stack. Labels start at 1 because 0 means unvisited,
	/// and cells are labelled when pushed so none is pushed twice. Regions under minArea keep their
	/// labels but are left out of the list.
	/// </summary>
	private static (int[] Labels, List<Component> Comps) Label(bool[] m, int w, int h, int minArea) {
		int[] labels = new int[m.Length];
		List<Component> comps = new List<Component>();
		Stack<int> stack = new Stack<int>();
		int next = 0;
		for (int i = 0; i < m.Length; i++) {
			if (!m[i] || labels[i] != 0)
				continue;
			next++;
			Component comp = new Component();
			comp.Label = next;
			// Per-row extents are indexed by absolute row; a row left at MaxValue/MinValue has no
			// cells in this region.
			comp.RowMin = new int[h];
			comp.RowMax = new int[h];
			for (int r = 0; r < h; r++) {
				comp.RowMin[r] = int.MaxValue;
				comp.RowMax[r] = int.MinValue;
			}
			stack.Push(i);
			labels[i] = next;
			while (stack.Count > 0) {
				int idx = stack.Pop();
				int x = idx % w;
				int y = idx / w;
				comp.Area++;
				if (x < comp.MinX)
					comp.MinX = x;
				if (x > comp.MaxX)
					comp.MaxX = x;
				if (y < comp.MinY)
					comp.MinY = y;
				if (y > comp.MaxY)
					comp.MaxY = y;
				if (x < comp.RowMin[y])
					comp.RowMin[y] = x;
				if (x > comp.RowMax[y])
					comp.RowMax[y] = x;
				if (x > 0 && m[idx - 1] && labels[idx - 1] == 0) {
					labels[idx - 1] = next;
					stack.Push(idx - 1);
				}
				if (x < w - 1 && m[idx + 1] && labels[idx + 1] == 0) {
					labels[idx + 1] = next;
					stack.Push(idx + 1);
				}
				if (y > 0 && m[idx - w] && labels[idx - w] == 0) {
					labels[idx - w] = next;
					stack.Push(idx - w);
				}
				if (y < h - 1 && m[idx + w] && labels[idx + w] == 0) {
					labels[idx + w] = next;
					stack.Push(idx + w);
				}
			}
			if (comp.Area >= minArea)
				comps.Add(comp);
		}
		return (labels, comps);
	}

	/// <summary>
	/// Monotone chain hull: sorts pts in place by x then y, then builds the lower hull and the
	/// upper hull. Popping on a cross product ≤ 0 drops collinear points, so only corners remain.
	/// Collinear input reduces to two points, which Detect rejects.
	/// </summary>
	private static List<(int, int)> ConvexHull(List<(int, int)> pts) {
		if (pts.Count < 3)
			return pts;
		pts.Sort(((int, int) a, (int, int) b) => (a.Item1 == b.Item1) ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
		List<(int, int)> hull = new List<(int, int)>();
		foreach (var p in pts) {
			while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
				hull.RemoveAt(hull.Count - 1);
			hull.Add(p);
		}
		// The upper pass may not pop into the finished lower hull, and its final point repeats the
		// first, so that point is removed.
		int lower = hull.Count + 1;
		for (int i = pts.Count - 2; i >= 0; i--) {
			var p2 = pts[i];
			while (hull.Count >= lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p2) <= 0)
				hull.RemoveAt(hull.Count - 1);
			hull.Add(p2);
		}
		hull.RemoveAt(hull.Count - 1);
		return hull;
	}

	/// <summary>
	/// Z-component of (a - o) × (b - o): positive for a counter-clockwise turn with y up, and zero
	/// when the points are collinear. The long casts keep the products from overflowing int.
	/// </summary>
	internal static long Cross((int, int) o, (int, int) a, (int, int) b) {
		return (long)(a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (long)(a.Item2 - o.Item2) * (b.Item1 - o.Item1);
	}

	/// <summary>
	/// The bounds start at opposite extremes, so the first cell visited sets them.
	/// </summary>
	private sealed class Component {
		public int Label;

		public int Area;

		public int[] RowMin;

		public int[] RowMax;

		public int MinX = int.MaxValue;

		public int MinY = int.MaxValue;

		public int MaxX = int.MinValue;

		public int MaxY = int.MinValue;
	}
}
