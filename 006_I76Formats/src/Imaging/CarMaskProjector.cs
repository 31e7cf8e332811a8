namespace I76.Formats.Imaging;

/// <summary>
///Turns rendered views of a car into one class label per texture texel.
///Each view reports which texel every pixel showed, how well it showed it
///and which class it showed. A texel takes the class with the most
///quality-weighted votes. Only views that came close to the best view of
///that texel may vote.
///</summary>
public sealed class CarMaskProjector
{
	/// <summary>How close a view has to be to the best view of a texel for its vote to count.</summary>
	public const float VoteBand = 0.9f;

	/// <summary>Regions smaller than this pick up the classes around them.</summary>
	public const int MinRegion = 4;

	/// <summary>
	///A texel whose best view had a camera-up value below this was seen
	///from underneath.
	///</summary>
	public const float UndersideUp = -0.5f;

	/// <summary>
	///The class given to texels of class 0 or 1 that were seen from
	///underneath, when <see cref="UndersidePrior"/> is set.
	///</summary>
	public const byte UndersideClass = 7;

	/// <summary>
	/// Indexed by texture: one entry per texture size passed to the constructor.
	/// </summary>
	private readonly (int W, int H)[] _sizes;
	/// <summary>
	/// Best quality any view has reported for each texel so far; zero means no view saw it.
	/// </summary>
	private readonly float[][] _best;
	/// <summary>
	/// Flattened per texel then per class: texel p's class c lives at p * classes + c.
	/// </summary>
	private readonly float[][] _votes;
	/// <summary>
	/// Camera-up value of the view that holds the best quality, kept alongside _best.
	/// </summary>
	private readonly float[][] _bestUp;
	private readonly int _classes;

	/// <summary>
	///Whether texels of class 0 or 1 that were seen only from underneath
	///are relabelled as <see cref="UndersideClass"/>. Off by default.
	///</summary>
	public bool UndersidePrior
	{
		get; init;
	}

	public CarMaskProjector(IReadOnlyList<(int W, int H)> textureSizes, int classes)
	{
		_sizes = textureSizes.ToArray();
		_classes = classes;
		_best = _sizes.Select(s => new float[s.W * s.H]).ToArray();
		_votes = _sizes.Select(s => new float[s.W * s.H * classes]).ToArray();
		_bestUp = _sizes.Select(s => new float[s.W * s.H]).ToArray();
	}

	/// <summary>
	///Records which texels this view could see and how well. For each
	///texel it keeps the best quality so far and the camera-up value of the
	///view that achieved it. This is the visibility half of the vote and
	///has to run for every view before <see cref="Vote"/>.
	///</summary>
	public void Seen(CarView v, float cameraUp = 0)
	{
		for (var i = 0; i < v.Tex.Length; i++)
		{
			var t = v.Tex[i];
			// A negative texture index or a non-positive quality means the pixel showed no texel.
			if (t < 0 || v.Q[i] <= 0)
			{
				continue;
			}

			var at = v.Ty[i] * _sizes[t].W + v.Tx[i];
			// Ties keep the earlier view, so its camera-up value is not replaced by an equal one.
			if (v.Q[i] <= _best[t][at])
			{
				continue;
			}

			_best[t][at] = v.Q[i];
			_bestUp[t][at] = cameraUp;
		}
	}

	/// <summary>
	///Records this view's class for every texel it saw at no less than
	///<see cref="VoteBand"/> of the best quality any view achieved. Each
	///vote is weighted by the view's quality.
	///</summary>
	public void Vote(CarView v, byte[] labels)
	{
		for (var i = 0; i < v.Tex.Length; i++)
		{
			var t = v.Tex[i];
			if (t < 0 || v.Q[i] <= 0)
			{
				continue;
			}

			var at = v.Ty[i] * _sizes[t].W + v.Tx[i];
			// A view at 0.9 of the best still votes. With a best of 0.8, anything from 0.72 up
			// counts, so all views must pass through Seen first or the bar is too low.
			if (v.Q[i] < VoteBand * _best[t][at])
			{
				continue;
			}

			// Labels at or above the class count are folded into the last class rather than
			// indexing out of range.
			_votes[t][at * _classes + Math.Min(labels[i], _classes - 1)] += v.Q[i];
		}
	}

	/// <summary>
	/// True for every texel some view saw with positive quality, whether or not its vote survived.
	/// </summary>
	public bool[] SeenMask(int t) => _best[t].Select(q => q > 0).ToArray();

	/// <summary>
	///The most-voted class for each texel of texture <paramref name="t"/>,
	///or 255 where no view voted.
	///
	///<para>
	///With <paramref name="clean"/> set, unlabelled texels take the majority
	///of their labelled neighbours in two passes. Regions smaller than
	///<see cref="MinRegion"/> are then repainted with the class around them.
	///</para>
	///</summary>
	public byte[] Resolve(int t, bool clean = true)
	{
		var (w, h) = _sizes[t];
		var labels = new byte[w * h];
		for (var px = 0; px < labels.Length; px++)
		{
			labels[px] = 255;
			var best = 0f;
			for (var c = 0; c < _classes; c++)
			{
				var v = _votes[t][px * _classes + c];
				// Strictly greater, so on a tie the lower class wins and a texel with no votes
				// stays 255.
				if (v > best)
				{
					best = v;
					labels[px] = (byte)c;
				}
			}
		}

		if (UndersidePrior)
		{
			for (var px = 0; px < labels.Length; px++)
			{
				// The seen check matters because _bestUp defaults to 0 for unseen texels.
				if (labels[px] is 0 or 1 && _best[t][px] > 0 && _bestUp[t][px] < UndersideUp)
				{
					labels[px] = UndersideClass;
				}
			}
		}

		if (!clean)
		{
			return labels;
		}

		//An unlabelled texel takes the most common label among its eight
		//neighbours. The second pass reaches texels that only had unlabelled
		//neighbours in the first.
		for (var pass = 0; pass < 2; pass++)
		{
			// Fills read the labels from before this pass, so a texel filled here does not feed
			// its neighbours until the next pass.
			var resolved = (byte[])labels.Clone();
			for (int y = 0, p = 0; y < h; y++)
			{
				for (var x = 0; x < w; x++, p++)
				{
					if (labels[p] != 255)
					{
						continue;
					}

					// Returns -1 when all neighbours are unlabelled or outside the texture; the
					// texel then stays 255.
					var fill = Majority(labels, w, h, x, y, 255);
					if (fill >= 0)
					{
						resolved[p] = (byte)fill;
					}
				}
			}

			labels = resolved;
		}

		RemoveSpeckles(labels, w, h);
		return labels;
	}

	private static int Majority(byte[] lab, int w, int h, int x, int y, int skip)
	{
		// One counter per byte value, so any label, including ones past the class count, can be
		// counted.
		Span<int> counts = stackalloc int[256];
		var win = -1;
		var most = 0;
		for (var dy = -1; dy <= 1; dy++)
		{
			for (var dx = -1; dx <= 1; dx++)
			{
				var xx = x + dx;
				var yy = y + dy;
				if ((dx == 0 && dy == 0) || xx < 0 || yy < 0 || xx >= w || yy >= h)
				{
					continue;
				}

				var l = lab[yy * w + xx];
				if (l == skip)
				{
					continue;
				}

				// The first label to reach the top count wins a tie, in scan order from the
				// top-left neighbour.
				if (++counts[l] > most)
				{
					most = counts[l];
					win = l;
				}
			}
		}

		return win;
	}

	/// <summary>
	///A region is a 4-connected run of one label. A region of fewer than
	///<see cref="MinRegion"/> texels is repainted with the most common other
	///label in the ring of texels around it. Unlabelled texels are left
	///alone.
	///</summary>
	private static void RemoveSpeckles(byte[] lab, int w, int h)
	{
		var seen = new bool[w * h];
		var stack = new Stack<int>();
		var start = 0;
		void Try(int xx, int yy)
		{
			if (xx < 0 || yy < 0 || xx >= w || yy >= h)
			{
				return;
			}

			var p = yy * w + xx;
			// Compares with the label at the region's seed, which the enclosing loop's start
			// variable holds while the flood runs.
			if (!seen[p] && lab[p] == lab[start])
			{
				seen[p] = true;
				stack.Push(p);
			}
		}

		for (; start < lab.Length; start++)
		{
			if (seen[start] || lab[start] == 255)
			{
				continue;
			}

			var run = new List<int>();
			stack.Push(start);
			seen[start] = true;
			while (stack.Count > 0)
			{
				var p = stack.Pop();
				run.Add(p);
				var x = p % w;
				var y = p / w;
				Try(x - 1, y);
				Try(x + 1, y);
				Try(x, y - 1);
				Try(x, y + 1);
			}

			// Large regions are only marked seen; their texels are never revisited as seeds.
			if (run.Count >= MinRegion)
			{
				continue;
			}

			// Counts the 8-neighbour ring, so diagonal contacts count even though regions join
			// only 4-way.
			var ring = new int[256];
			foreach (var p in run)
			{
				for (var dy = -1; dy <= 1; dy++)
				{
					for (var dx = -1; dx <= 1; dx++)
					{
						var xx = p % w + dx;
						var yy = p / w + dy;
						if (xx < 0 || yy < 0 || xx >= w || yy >= h)
						{
							continue;
						}

						var l = lab[yy * w + xx];
						if (l != lab[start] && l != 255)
						{
							ring[l]++;
						}
					}
				}
			}

			// IndexOf picks the lowest label among those tied for most.
			var best = Array.IndexOf(ring, ring.Max());
			// A speckle touching only unlabelled texels or the edge keeps its label.
			if (ring[best] > 0)
			{
				foreach (var p in run)
				{
					lab[p] = (byte)best;
				}
			}
		}
	}
}
