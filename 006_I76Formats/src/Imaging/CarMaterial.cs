namespace I76.Formats.Imaging;

/// <summary>
///Derives material and normal maps from a car's diffuse texture. Each
///texel is split into paint panel, seam and the remainder (split again by
///darkness) by comparing its colour with the car's dominant paint.
///Roughness, metalness and relief come from that split and from how
///noisy the texture is nearby.
///</summary>
public static class CarMaterial
{
	/// <summary>The output maps are this many times the source texture's width and height.</summary>
	public const int Scale = 2;

	/// <param name="Hue">
	///Degrees, 0 to 360.
	///</param>
	/// <param name="Sat">
	///HSV saturation, 0 to 1.
	///</param>
	/// <param name="Val">
	///HSV value, 0 to 1.
	///</param>
	/// <param name="Chromatic">
	///Whether the paint is a saturated colour, so that it is matched by hue,
	///or a grey, so that it is matched by value and saturation.
	///</param>
	public readonly record struct Paint(float Hue, float Sat, float Val, bool Chromatic);

	private static (float Hue, float Sat, float Val) Hsv(byte r8, byte g8, byte b8)
	{
		var r = r8 / 255f;
		var g = g8 / 255f;
		var b = b8 / 255f;
		var max = MathF.Max(r, MathF.Max(g, b));
		var min = MathF.Min(r, MathF.Min(g, b));
		var d = max - min;
		var hue = d <= 1e-5f
			? 0
			: max == r
				? 60 * (((g - b) / d + 6) % 6)
				: max == g
					? 60 * ((b - r) / d + 2)
					: 60 * ((r - g) / d + 4);
		return (hue, max <= 1e-5f ? 0 : d / max, max);
	}

	private static float Smooth(float a, float b, float x)
	{
		var t = Math.Clamp((x - a) / (b - a), 0, 1);
		return t * t * (3 - 2 * t);
	}

	private static float HueGap(float a, float b)
	{
		var d = MathF.Abs(a - b) % 360;
		return d > 180 ? 360 - d : d;
	}

	/// <summary>
	///The paint of the most common colour bucket over all opaque texels.
	///Saturated, bright texels fall into 24 hue buckets and all others into
	///8 value buckets. The result carries the bucket's circular mean hue and
	///its mean saturation and value.
	///</summary>
	public static Paint DominantPaint(IEnumerable<(byte[] Rgba, int W, int H)> textures)
	{
		var count = new double[32];
		var sat = new double[32];
		var val = new double[32];
		var cos = new double[32];
		var sin = new double[32];
		foreach (var (rgba, w, h) in textures)
		{
			for (var p = 0; p < w * h; p++)
			{
				if (rgba[p * 4 + 3] == 0)
				{
					continue;
				}

				var (hue, s, v) = Hsv(rgba[p * 4], rgba[p * 4 + 1], rgba[p * 4 + 2]);
				// 24 hue buckets of 15 degrees, indices 0 to 23; greys and dark texels go to 24 to
				// 31 by value, with v = 1 clamped into bucket 31.
				var bucket = s >= 0.3f && v >= 0.15f ? (int)(hue / 15) % 24 : 24 + Math.Min(7, (int)(v * 8));
				count[bucket]++;
				sat[bucket] += s;
				val[bucket] += v;
				var h2 = hue * Math.PI / 180;
				cos[bucket] += Math.Cos(h2);
				sin[bucket] += Math.Sin(h2);
			}
		}

		var best = 0;
		// Strictly greater, so the lowest bucket index wins a tie.
		for (var b = 1; b < count.Length; b++)
		{
			if (count[b] > count[best])
			{
				best = b;
			}
		}

		// No opaque texels at all: falls back to a mid grey.
		if (count[best] == 0)
		{
			return new Paint(0, 0, 0.5f, false);
		}

		// Averages hues as angles so a bucket straddling 0 degrees does not average 350 and 10 to
		// 180.
		var hue0 = (float)((Math.Atan2(sin[best], cos[best]) * 180 / Math.PI + 360) % 360);
		return new Paint(hue0, (float)(sat[best] / count[best]), (float)(val[best] / count[best]), best < 24);
	}

	/// <summary>
	///The maps at <see cref="Scale"/> times the source size: four bytes per
	///texel in <paramref name="Orm"/>, three in <paramref name="Normal"/>.
	///</summary>
	public sealed record Maps(int Width, int Height, byte[] Orm, byte[] Normal);

	/// <summary>
	///Builds the material and normal maps from one texture's RGBA at its own
	///size. The material map holds roughness, plain-panel coverage,
	///metalness and exposure. The texture wraps at its edges.
	///</summary>
	public static Maps Build(byte[] rgba, int w, int h, Paint paint)
	{
		var px = w * h;
		var lum = new float[px];
		var key = new (float Panel, float Seam, float Plain, float Chrome)[px];
		for (var p = 0; p < px; p++)
		{
			var r = rgba[p * 4];
			var g = rgba[p * 4 + 1];
			var b = rgba[p * 4 + 2];
			lum[p] = (0.299f * r + 0.587f * g + 0.114f * b) / 255;
			var (hue, s, v) = Hsv(r, g, b);
			// Chrome here means dark: 1 below value 0.08, 0 above 0.18.
			var chrome = 1 - Smooth(0.08f, 0.18f, v);
			var body = paint.Chromatic
				? (1 - Smooth(18, 40, HueGap(hue, paint.Hue))) * Smooth(0.12f, 0.28f, s) *
				  Smooth(0.05f, 0.12f, v)
				: (1 - Smooth(0.08f, 0.2f, MathF.Abs(v - paint.Val))) * (1 - Smooth(0.12f, 0.25f, s));
			var specular = Smooth(0.28f, 0.45f, s) * (1 - chrome);
			var panel = MathF.Max(body, specular);
			// Bluish, weakly saturated, not too dark texels that are not panel count as seam,
			// centred on a hue of 205 degrees.
			var seam = (1 - Smooth(25, 50, HueGap(hue, 205))) * Smooth(0.05f, 0.12f, s) *
			           (1 - Smooth(0.35f, 0.5f, s)) * Smooth(0.12f, 0.25f, v) * (1 - panel);
			// Clamped because panel plus seam can exceed 1 only through panel's max; seam is
			// scaled by 1 - panel so it cannot.
			var box = MathF.Max(0, 1 - panel - seam);
			// The remainder splits into plain and chrome by darkness; the four shares sum to at
			// most 1.
			key[p] = (panel, seam, box * (1 - chrome), box * chrome);
		}

		var budget = Blur(lum, w, h);
		var noise = new float[px];
		for (var p = 0; p < px; p++)
		{
			// High-pass luminance: the detail the 5x5 blur removes.
			noise[p] = lum[p] - budget[p];
		}

		var grain = Blur(noise.Select(MathF.Abs).ToArray(), w, h);
		// Panel coverage over a 9x9 window, so isolated panel texels give little link.
		var panelR = Box(key.Select(k => k.Panel).ToArray(), w, h, 4);
		var gloss = new float[px];
		var link = new float[px];
		for (var p = 0; p < px; p++)
		{
			var (_, s, v) = Hsv(rgba[p * 4], rgba[p * 4 + 1], rgba[p * 4 + 2]);
			var carPaint = MathF.Max(Smooth(0.45f, 0.75f, v), Smooth(0.1f, 0.3f, v - paint.Val));
			gloss[p] = carPaint * (1 - Smooth(0.3f, 0.5f, s)) * (1 - Math.Clamp(key[p].Seam * 2, 0, 1));
			// Link is strong only on glossy texels inside wide, smooth panel areas.
			link[p] = gloss[p] * Smooth(0.12f, 0.3f, panelR[p]) * (1 - Smooth(0.03f, 0.07f, grain[p]));
		}

		//Two dilations, each limited by the texel's own gloss.
		for (var pass = 0; pass < 2; pass++)
		{
			var widened = (float[])link.Clone();
			for (var y = 0; y < h; y++)
			{
				for (var x = 0; x < w; x++)
				{
					var near = 0f;
					for (var dy = -1; dy <= 1; dy++)
					{
						for (var dx = -1; dx <= 1; dx++)
						{
							// Neighbour reads wrap around both edges.
							near = MathF.Max(near, link[((y + dy) % h + h) % h * w + ((x + dx) % w + w) % w]);
						}
					}

					var i = y * w + x;
					// A neighbour's link spreads only as far as this texel's own gloss allows;
					// each pass reaches one more texel.
					widened[i] = MathF.Max(link[i], near * gloss[i]);
				}
			}

			link = widened;
		}

		//Where the glossy link exceeds the panel share it becomes the panel
		//share, and the other shares are scaled down to fill the rest.
		for (var p = 0; p < px; p++)
		{
			var topped = link[p];
			var (pa, pv, po, pb) = key[p];
			if (topped > pa)
			{
				// Rescales the other three so the four shares keep their old total. Example: panel
				// 0.2 and link 0.6 give lift 0.4/0.8 = 0.5.
				var lift = (1 - topped) / MathF.Max(1 - pa, 1e-4f);
				key[p] = (topped, pv * lift, po * lift, pb * lift);
			}
		}

		//How far a closing raises each texel: positive in thin dark lines.
		var variant = Closing3(lum, w, h);
		for (var p = 0; p < px; p++)
		{
			variant[p] -= lum[p];
		}

		var outW = w * Scale;
		var outH = h * Scale;
		var orm = new byte[outW * outH * 4];
		var height = new float[outW * outH];
		for (var y = 0; y < outH; y++)
		{
			for (var x = 0; x < outW; x++)
			{
				//Bilinear read of the four source texels around the mapped centre.
				var sampleX = (x + 0.5f) / Scale - 0.5f;
				var sampleY = (y + 0.5f) / Scale - 0.5f;
				var x0 = (int)MathF.Floor(sampleX);
				var y0 = (int)MathF.Floor(sampleY);
				var fx = sampleX - x0;
				var fy = sampleY - y0;
				float panel = 0, seam = 0, plain = 0, chrome = 0, relief = 0, moved = 0;
				for (var tap = 0; tap < 4; tap++)
				{
					var tx = ((x0 + (tap & 1)) % w + w) % w;
					var ty = ((y0 + (tap >> 1)) % h + h) % h;
					// Bilinear weight of this tap; tap bit 0 picks the right column, bit 1 the
					// lower row.
					var under = ((tap & 1) == 1 ? fx : 1 - fx) * ((tap >> 1) == 1 ? fy : 1 - fy);
					var at = ty * w + tx;
					var k = key[at];
					panel += k.Panel * under;
					seam += k.Seam * under;
					plain += k.Plain * under;
					chrome += k.Chrome * under;
					// Dark lines in panels are pressed in, and noise gives relief to plain and
					// chrome.
					relief += (-variant[at] * k.Panel * 0.8f + noise[at] * (k.Plain * 1.1f + k.Chrome * 0.9f)) *
					          under;
					moved += grain[at] * under;
				}

				// Renormalises so the shares sum to 1; the floor avoids dividing by zero where
				// every share blends to 0.
				var total = MathF.Max(panel + seam + plain + chrome, 1e-4f);
				panel /= total;
				seam /= total;
				plain /= total;
				chrome /= total;
				var wrenched = Smooth(0.015f, 0.08f, moved);
				var plainRough = 0.12f + 0.4f * wrenched;
				var chromeRough = 0.45f + 0.4f * wrenched;
				var roughness = panel * 0.4f + seam * 0.04f + plain * plainRough + chrome * chromeRough;
				var evidence = plain * 0.9f;
				var metalness = panel + chrome * (1 - wrenched) * 0.8f;
				var exposure = panel * 0.5f + seam + plain * 0.5f + chrome * 0.3f;
				var o = (y * outW + x) * 4;
				// Channels in order: roughness, plain coverage, metalness, exposure.
				orm[o] = (byte)(Math.Clamp(roughness, 0, 1) * 255);
				orm[o + 1] = (byte)(Math.Clamp(evidence, 0, 1) * 255);
				orm[o + 2] = (byte)(Math.Clamp(metalness, 0, 1) * 255);
				orm[o + 3] = (byte)(Math.Clamp(exposure, 0, 1) * 255);
				height[y * outW + x] = relief;
			}
		}

		var nrm = new byte[outW * outH * 3];
		float At(int cx, int cy) => height[(cy + outH) % outH * outW + (cx + outW) % outW];
		for (var y = 0; y < outH; y++)
		{
			for (var x = 0; x < outW; x++)
			{
				// Sobel gradients on the wrapped height field.
				var dzdx = At(x + 1, y - 1) + 2 * At(x + 1, y) + At(x + 1, y + 1) -
				           (At(x - 1, y - 1) + 2 * At(x - 1, y) + At(x - 1, y + 1));
				var dzdy = At(x - 1, y + 1) + 2 * At(x, y + 1) + At(x + 1, y + 1) -
				           (At(x - 1, y - 1) + 2 * At(x, y - 1) + At(x + 1, y - 1));
				// 6 scales the slope; a larger value gives steeper-looking normals.
				var nx = -dzdx * 6;
				var ny = -dzdy * 6;
				const float nz = 1;
				var len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
				var o = (y * outW + x) * 3;
				// Maps each normal component from -1..1 to 0..255.
				nrm[o] = (byte)((nx / len * 0.5f + 0.5f) * 255);
				nrm[o + 1] = (byte)((ny / len * 0.5f + 0.5f) * 255);
				nrm[o + 2] = (byte)((nz / len * 0.5f + 0.5f) * 255);
			}
		}

		return new Maps(outW, outH, orm, nrm);
	}

	private static float[] Box(float[] src, int w, int h, int r)
	{
		var x = new float[src.Length];
		var y = new float[src.Length];
		for (var row = 0; row < h; row++)
		{
			for (var c = 0; c < w; c++)
			{
				var s = 0f;
				for (var d = -r; d <= r; d++)
				{
					// Horizontal then vertical pass of a wrapped box of width 2r + 1.
					s += src[row * w + ((c + d) % w + w) % w];
				}

				x[row * w + c] = s / (2 * r + 1);
			}
		}

		for (var row = 0; row < h; row++)
		{
			for (var c = 0; c < w; c++)
			{
				var s = 0f;
				for (var d = -r; d <= r; d++)
				{
					s += x[(((row + d) % h + h) % h) * w + c];
				}

				y[row * w + c] = s / (2 * r + 1);
			}
		}

		return y;
	}

	//A 3x3 dilation followed by a 3x3 erosion.
	private static float[] Closing3(float[] src, int w, int h)
	{
		float[] Pass(float[] a, Func<float, float, float> pick)
		{
			var o = new float[a.Length];
			for (var row = 0; row < h; row++)
			{
				for (var x = 0; x < w; x++)
				{
					var best = a[row * w + x];
					for (var dy = -1; dy <= 1; dy++)
					{
						for (var dx = -1; dx <= 1; dx++)
						{
							best = pick(
								best,
								a[((row + dy) % h + h) % h * w + ((x + dx) % w + w) % w]);
						}
					}

					o[row * w + x] = best;
				}
			}

			return o;
		}

		return Pass(Pass(src, MathF.Max), MathF.Min);
	}

	private static float[] Blur(float[] src, int w, int h)
	{
		// Binomial 1-4-6-4-1 over 16, applied horizontally then vertically; weights sum to 1.
		ReadOnlySpan<float> k = [0.0625f, 0.25f, 0.375f, 0.25f, 0.0625f];
		var x = new float[src.Length];
		var y = new float[src.Length];
		for (var row = 0; row < h; row++)
		{
			for (var c = 0; c < w; c++)
			{
				var s = 0f;
				for (var d = -2; d <= 2; d++)
				{
					s += k[d + 2] * src[row * w + ((c + d) % w + w) % w];
				}

				x[row * w + c] = s;
			}
		}

		for (var row = 0; row < h; row++)
		{
			for (var c = 0; c < w; c++)
			{
				var s = 0f;
				for (var d = -2; d <= 2; d++)
				{
					s += k[d + 2] * x[(((row + d) % h + h) % h) * w + c];
				}

				y[row * w + c] = s;
			}
		}

		return y;
	}
}
