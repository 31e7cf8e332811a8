/*
 * Runs the co-op lobby screen each frame: it reads the shared lobby state through the State
 * delegate, redraws the roster, chat, hint line and car panel when something changes, and turns
 * keys, wheel and clicks into calls on the injected Send, Start, Chat, Boot and Quit delegates.
 * The selected member, the scroll offset and the pending car request (_asked) are shared by
 * drawing, pad navigation and input handling. Car picks go through popups or the chassis form and
 * end in PickCar, which sends the file to the host. Answer clears the pending request when the
 * host refuses it.
 */
using I76.Net;
using Godot;
using I76.Formats.Shell;
using I76.Formats.Input;

namespace I76.Game.Shell;

/// <summary>
/// The co-op lobby: the roster with its host and ready marks, the chat, the START / READY
/// button, and the car each player brings - one of the known models or the mission's own.
/// </summary>
public sealed class CoopLobbyScreen : ShellScreen
{
	/// <summary>The model shown when a car file is not among the known models.</summary>
	public int FallbackModel { get; init; } = -1;

	public required Func<LobbyState> State { get; init; }
	public required Func<LobbyChat> TakeChat { get; init; }
	/// <summary>
	/// From its calls, the arguments are a ready flag, a car file and that file's bytes; a ready
	/// toggle passes null for both of the last two.
	/// </summary>
	public required Action<bool, string, byte[]> Send { get; init; }
	/// <summary>
	/// The flag is false when everyone was already ready, and true when the host confirmed starting
	/// anyway.
	/// </summary>
	public required Action<bool> Start { get; init; }
	public required Action<string> Chat { get; init; }
	public required Action<string> Boot { get; init; }
	public required Action Quit { get; init; }

	public override bool EscapeOpensOptions => false;

	private bool Nitro => Shell.Install.IsNitro;

	/// <summary>
	/// The Nitro layout fits one row fewer and moves the list and box down.
	/// </summary>
	private int Rows =>
		Nitro ? 5 : 6;

	private int FirstRowY => Nitro ? 149 + 22 : 149;

	private int BoxY => Nitro ? 109 + 21 : 109;

	private const int Row = 17;
	private ShellFont _font = null!;
	private SpriteBank _cars = null!;
	private MeleeData _data = null!;
	/// <summary>
	/// Last state seen by Tick, compared by reference to detect a new snapshot.
	/// </summary>
	private LobbyState? _seen;
	private int _scroll;
	private byte _selected;
	/// <summary>
	/// A separate flag is kept because 0 is a valid member id, so _selected alone cannot mean
	/// "nothing selected".
	/// </summary>
	private bool _selectedSet;
	/// <summary>The car file last asked for, until the roster or the host answers it.</summary>
	private string? _asked;
	private bool _typing;
	private bool _buttonBaked;
	/// <summary>
	/// (0, 1) doubles as the "not yet set" marker that Tick tests before copying your roster car
	/// into it.
	/// </summary>
	private (int Model, int Variant) _own = (0, 1);
	private readonly List<string> _chat = new();
	private string _line = "";
	private string _notice = "";

	public override void Enter()
	{
		_font = this.Shell.Db.Font(69);
		_cars = Nitro ? this.Shell.Db.BankNative(54) : this.Shell.Db.Bank(60);
		_data = this.Shell.Melee; Repaint();
	}

	public override void Repaint()
	{
		Frame.LoadBackground(this.Shell.Db, 18, true); _buttonBaked = false; Draw();
	}

	private LobbyMember? Me => State()?.Me;
	/// <summary>
	/// For yourself, while a request is pending, the requested file is shown rather than the
	/// roster's car, so a pick appears at once.
	/// </summary>
	private string CarOf(LobbyMember m) => m.Id == (State()?.You) && _asked != null ? _asked : m.Car;
	private (int Model, int Variant)? ModelOf(string file)
	{
		// An empty name or the mission's own car has no model here.
		if (file.Length == 0 || file == "*mission") return null;
		(int Model, int Variant)? f = _data.Find(file);
		// An unknown file falls back to FallbackModel clamped into range with variant 1; for
		// example, -1 with 10 models gives model 0. With no models at all, the result is null.
		return f != null ? f
			: _data.Models.Count > 0
				? (Math.Clamp(FallbackModel, 0, _data.Models.Count - 1), 1)
				: null;
	}
	/// <summary>The member the car panel shows: the selected one, else yourself, else the first.</summary>
	private LobbyMember Shown
	{
		get
		{
			LobbyState? s = State();
			// Null here means there is no panel to draw; Draw and the pad code test for it.
			if (s == null || s.Members.Count == 0) return null!;
			return s.Members.FirstOrDefault(m => _selectedSet && m.Id == _selected)
				?? s.Me ?? s.Members[0];
		}
	}

	private void Draw()
	{
		LobbyState? s = State();
		Frame.RestoreAll();
		if (s == null) return;
		BakeButton();
		Frame.Text(_font, 12, 16 + 29, s.Me?.Name ?? "");
		string mission = I76.Formats.Mission.MissionTitles.CoopTitle(this.Shell.Install, s.Mission);
		LobbyMember shown = Shown;
		Frame.Text(_font, 34, BoxY, AddressBookPopup.Fit(_font, $"{mission} ({s.Members.Count}/{s.Max})", 176));
		int nx = Nitro? 34 : 14;
		// Keeps the last page full, e.g. 8 members and 6 rows allow offsets 0 to 2.
		_scroll = Math.Clamp(_scroll, 0, Math.Max(0, s.Members.Count - Rows));
		for (int k = 0; k < Rows && _scroll + k < s.Members.Count; k++)
		{
			LobbyMember m = s.Members[_scroll + k];
			int y = FirstRowY + Row * k;
			// The host gets HOST even when marked ready.
			string state = m.Id == s.Host ? "HOST" : m.Ready ? "READY" : "";
			int sw = state.Length > 0 ? _font.Measure(state) : 0;
			string text = (m.Id == shown?.Id ? "> " : "") + m.Name;
			// The name is fitted into what is left of the 203 px column after the status word and
			// a 4 px gap.
			Frame.Text(_font, nx, y, AddressBookPopup.Fit(_font, text, 203 - nx - sw - 4));
			if (state.Length > 0) Frame.Text(_font, 203 - sw, y, state);
		}
		// byte.MaxValue as host means nobody hosts, so the hint describes automatic starting
		// instead.
		string hint = s.Host == byte.MaxValue
			? s.AutoMin > 1 ? $"Starts at {s.AutoMin}+ ready." : "Starts when all ready."
			: s.IsHost
				? s.Members.Count > 1 && s.Members.All(m => m.Id == s.Host || m.Ready)
					? "All ready: START."
					: "START when ready (Del boots)."
				: "The host starts the mission.";
		Frame.Text(_font, 14, 280, AddressBookPopup.Fit(_font, _notice.Length > 0 ? _notice : hint, 200));
		const int Slots = 8;
		const int Y = 302;
		// Only the last 8 chat lines are shown, 16 px apart from y 302.
		foreach ((string text, int k) in _chat.Skip(Math.Max(0, _chat.Count - Slots)).Select((t, n) => (t, n)))
			Frame.Text(_font, 14, Y + 16 * k, AddressBookPopup.Fit(_font, text, 200));
		Frame.Text(_font, 14, 440, AddressBookPopup.Fit(_font,
			_typing ? "> " + _line + "_" : "Enter: chat", 200));
		if (shown != null)
		{
			LobbyMember candidate = shown;
			string test = CarOf(candidate);
			bool theirs = test == "*mission";
			(int Model, int Variant)? glass = ModelOf(theirs ? s.OwnCar : test);
			if (glass is (var model, var variant) g && model >= 0)
			{
				MeleeScreen.DrawCar(Frame, _font, _cars, _data, model, variant, this.Shell.Parts,
					theirs ? "Mission's own car" : null, theirs ? "the story's own" : null, false);
			}
			else
			{
				Frame.Text(_font, 330, 399, "Mission's own car");
				Frame.Text(_font, 292, 421, "the story's own");
			}
			Frame.Text(_font, 288, 42 + 16, AddressBookPopup.Fit(_font, candidate.Name, 130));
		}
		DrawLeftButton(s);
	}

	/// <summary>Paints the left button's blank face by stretching one column of the
	/// background across it.</summary>
	private void BakeButton()
	{
		// The flag is reset by Repaint, so the face is repainted once after each background
		// reload.
		if (_buttonBaked) return;
		_buttonBaked = true;
		// Copies the 1x14 column at x 238 to each of the 133 columns from x 233.
		for (int x = 233; x < 233 + 133; x++) Frame.CopyBackground(238, 455, 1, 14, x, 455);
	}

	private void DrawLeftButton(LobbyState s)
	{
		string text = s.IsHost ? "START" : s.Me?.Ready == true ? "NOT READY" : "READY";
		ShellFont font = this.Shell.Db.Font(71);
		// Centres the text in a 141 px area starting at x 229; a 41 px word gives bx 100 and tx
		// 279.
		int bx = 141 - font.Measure(text);
		int tx = 229 + bx / 2, tty = 455 + (14 - font.Height) / 2 + 1;
		Frame.Text(font, tx, tty, text, ShellFrame.DefaultInk);
		// The second pass, 1 px to the right, thickens the text.
		Frame.Text(font, tx + 1, tty, text, ShellFrame.DefaultInk);
	}

	public override IReadOnlyList<PadRegion> PadRegions
	{
		get
		{
			var regions = new List<PadRegion>();
			LobbyState? st = State();
			int shown = st == null ? 0 : Math.Min(Rows, st.Members.Count - _scroll);
			for (int k = 0; k < shown; k++)
			{
				int kk = k;
				regions.Add(PadRegion.Of(Hot[0].Left, FirstRowY + Row * k,
					Hot[0].Right - Hot[0].Left, Row,
					d => d == NavDir.Up && kk == 0 ? Scroll(-1)
						: d == NavDir.Down && kk == shown - 1 ? Scroll(1) : false));
			}
			// The car controls are only reachable while you are the one shown.
			if (st?.Me != null)
			{
				int? drawn = Shown?.Id;
				if (drawn == st.You)
					foreach (int k in new[] { 3, 4, 5 })
						regions.Add(PadRegion.Of(Hot[k].Left, Hot[k].Top, Hot[k].Right - Hot[k].Left, Hot[k].Bottom - Hot[k].Top));
			}
			// START/READY and the quit button are always reachable.
			foreach (int k in new[] { 6, 15 })
				regions.Add(PadRegion.Of(Hot[k].Left, Hot[k].Top, Hot[k].Right - Hot[k].Left, Hot[k].Bottom - Hot[k].Top));
			return regions;
		}
	}

	public override bool TextEditing => _typing;

	public override void StopEditing() {
		_typing = false;
		Draw(); 
	}

	/// <summary>
	/// Screen rectangles by action id: 1 and 2 scroll, 0 is the roster, 3 to 5 are the car
	/// controls, 6 is START/READY, and 15 quits.
	/// </summary>
	private static readonly Dictionary<int, (int Left, int Right, int Top, int Bottom)> Hot = new()
	{
		[1] = (9, 27, 128, 144), [2] = (9, 27, 250, 268),
		[0] = (31, 216, 150, 270),
		[3] = (610, 610 + 11, 400, 400 + 15), [4] = (437, 437 + 12, 419, 419 + 15), [5] = (456, 616, 422, 422 + 13),
		[6] = (229, 229 + 140, 453, 453 + 18), [15] = (489, 630, 453, 453 + 18),
	};

	private bool Scroll(int by)
	{
		LobbyState? s = State();
		int max = Math.Max(0, (s?.Members.Count ?? 0) - Rows);
		int next = Math.Clamp(_scroll + by, 0, max);
		// False means the offset did not move; pad navigation then treats the key as unhandled.
		if (next == _scroll) return false;
		_scroll = next; Draw(); return true;
	}

	private int HitId(Vector2I p)
	{
		// Strict comparisons leave the rectangle edges outside; no hit gives -1.
		var hits = Hot.Where(kv => kv.Value.Left < p.X && p.X < kv.Value.Right
			&& kv.Value.Top < p.Y && p.Y < kv.Value.Bottom).Select(kv => kv.Key);
		return hits.DefaultIfEmpty(-1).First();
	}

	public override void Tick()
	{
		LobbyState? s = State();
		bool dirty = false;
		if (!ReferenceEquals(s, _seen))
		{
			// A changed car of your own answers the pending request.
			if (s != null && _seen != null && s.Me?.Car != _seen.Me?.Car)
				_asked = null;
			_seen = s;
			if (s != null && _own is (0, 1) && s.Me is { } mine && ModelOf(mine.Car) is (var m, var v))
				_own = (m, v);
			dirty = true;
		}
		// Chat is drained before the null check so messages are kept even without a state.
		while (TakeChat() is { } c) { AddChat($"{c.Name}: {c.Text}"); dirty = true; }
		if (s == null) { if (dirty) Draw(); return; }
		// While typing, every key goes to the chat line, so Escape and Enter cannot quit or reopen
		// typing.
		if (_typing) { dirty |= Typing(s); if (dirty) Draw(); return; }
		if (this.Shell.Keys.Contains(Key.Escape)) { Quit(); return; }
		if (this.Shell.Keys.Contains(Key.Enter) || this.Shell.Keys.Contains(Key.KpEnter)) { _typing = true; _line = ""; Draw(); return; }
		if (this.Shell.Keys.Contains(Key.Down)) { Select(s, 1); dirty = true; }
		if (this.Shell.Keys.Contains(Key.Up)) { Select(s, -1); dirty = true; }
		if (this.Shell.Keys.Contains(Key.Delete) && s.IsHost
			&& Shown is { } member && member.Id != s.You)
		{ Boot(member.Name); _notice = member.Name + " was booted."; dirty = true; }
		// Scrolling moves one row per three wheel rows, clamped like Draw.
		if (this.Shell.Wheel != 0) { _scroll = Math.Clamp(_scroll + this.Shell.WheelRows / 3, 0, Math.Max(0, s.Members.Count - Rows)); dirty = true; }
		if (this.Shell.Clicked && HitId(this.Shell.Mouse) is var id && id >= 0) { this.Shell.Sound(82); dirty |= Act(s, id); }
		if (dirty) Draw();
	}

	private void AddChat(string line)
	{
		// Each message is wrapped to the 200 px chat width before being stored.
		foreach (string wrapped in NoticePopup.Wrap(_font, line, 200, 3)) _chat.Add(wrapped);
		// Keeps only the newest 60 lines.
		if (_chat.Count > 60) _chat.RemoveRange(0, _chat.Count - 60);
	}

	private bool Typing(LobbyState s)
	{
		bool dirty = false;
		foreach (char c in this.Shell.Typed)
			if (_line.Length < 120) { _line += c; dirty = true; }
		if (this.Shell.Keys.Contains(Key.Backspace) && _line.Length > 0) { _line = _line[..^1]; dirty = true; }
		if (this.Shell.Keys.Contains(Key.Escape)) { _typing = false; _line = ""; return true; }
		if (this.Shell.Keys.Contains(Key.Enter) || this.Shell.Keys.Contains(Key.KpEnter))
		{ _typing = false; if (_line.Trim().Length > 0) Chat(_line.Trim()); _line = ""; return true; }
		return dirty;
	}

	private void Select(LobbyState s, int by)
	{
		if (s.Members.Count == 0) return;
		int k = s.Members.Select((m, k) => (m, k))
			.FirstOrDefault(x => x.m.Id == Shown?.Id).k;
		k = Math.Clamp(k + by, 0, s.Members.Count - 1);
		_selected = s.Members[k].Id; _selectedSet = true;
		if (k < _scroll) _scroll = k;
		// Scrolls just enough to keep the selection visible: with 6 rows, offset 0 and k 6, the
		// offset becomes 1.
		if (k >= _scroll + Rows) _scroll = k - Rows + 1;
	}

	private bool Act(LobbyState s, int id)
	{
		// Any click clears the notice, so a refusal or boot message lasts only until the next
		// action.
		_notice = "";
			switch (id)
			{
				case 1: Scroll(-1); return false;
				case 2: Scroll(1); return false;
				case 0:
					int line = (this.Shell.Mouse.Y - FirstRowY) / Row;
					if (this.Shell.Mouse.Y >= FirstRowY && line < Rows && _scroll + line < s.Members.Count)
					{ _selected = s.Members[_scroll + line].Id; _selectedSet = true; }
					return true;
				case 6: // START / READY / NOT READY
					if (s.IsHost) {
						StartPressed(s);
					}
					else Send(!(s.Me?.Ready == true), null, null);
					return false;
				case 15:
                    Quit();
					return false;
				case 3: case 4: case 5:// model, variant, chassis
				{
					// Only your own car can be changed, and only while it is the one shown.
					if (Shown is not { Id: var who } || who != s.You) { _notice = "Highlight yourself to pick a car."; return true; }
					if (id == 3) { ModelPopup(); return false; }
					(int dm, int dv)? glass = ModelOf(CarOf(s.Me!));
					(int Model, int Variant) owner;
					if (glass is (var vm, var vv))
						owner = (vm, vv);
					else
						{ ModelPopup(); return false; }
					if (id == 4)
						VariantPopups.Show(this.Shell, _font, _data, owner.Model, owner.Variant,
							Nitro, n => PickCar(_data.Vcf(owner.Model, n), owner.Model, n),
							(n, _) => { },
							Repaint);
					else
					{
						// The lobby overlay is dropped while the full-screen chassis form is up;
						// Back puts it back.
						this.Shell.Overlay(null);
						this.Shell.Go(ChassisForm.Create(this.Shell, new MeleeChassis(
							owner.Model, owner.Variant,
							n => { PickCar(_data.Vcf(owner.Model, n), owner.Model, n); Back(); },
							Back)
							{
								DoneAs = (mm, nn) => {
									PickCar(_data.Vcf(mm, nn), mm, nn);
									Back();
								},
							}));
					}
					return false;
				}
			}
			return false;
	}

	/// <summary>Returns from the chassis form: the host screen again with the lobby over it.</summary>
	private void Back()
	{
		this.Shell.Go(new HostScreen());
		this.Shell.Overlay(this);
	}

	/// <summary>The host's START: starts at once when everyone is ready, otherwise asks
	/// whether to start anyway, naming who is not ready.</summary>
	private void StartPressed(LobbyState s)
	{
		// A host alone in the lobby passes this test and starts at once.
		if (s.Members.All(m => m.Id == s.Host || m.Ready)) { Start(false); return; }
		var waiting = s.Members.Where(m => m.Id != s.Host && !m.Ready).Select(m => m.Name).ToList();
		this.Shell.Modal(new ConfirmPopup
		{
			Lines = ["Not everyone is ready:", AddressBookPopup.Fit(_font, string.Join(", ", waiting), 170),
				"Start anyway?"],
			Answer = start => { Draw(); if (start) Start(true); },
		});
	}

	/// <summary>The list of cars to bring: the mission's own car first, then every known
	/// model.</summary>
	private void ModelPopup()
	{
		var list = new ListPopup
		{
			Sprite = 7, NativeSprite = Nitro? 6 : null, X = 206, Y = 122, TextX = 22, TextY = 48, Visible = 9,
			Items = new[] { "Mission's own car" }.Concat(_data!.Models.Select(m => m.MakeModel)).ToList(),
			Font = _font, Up = (18, 36, 12, 25), Down = (18, 36, 204, 217),
			List = (16, 214, 47, 198), Cancel = (146, 215, 209, 225),
			Picked = idx => { if (idx == 0) PickCar("*mission", -1, 1); else if (idx > 0) PickCar(_data.Vcf(idx - 1, 1), idx - 1, 1); Repaint(); },
		};
		this.Shell.Modal(list);
	}

	/// <summary>Remembers the pick, saves whether the mission's own car is wanted, and sends
	/// the car file - with its bytes when it is an add-on - to the host.</summary>
	private void PickCar(string file, int model, int variant)
	{
		// Picking the mission's car leaves _own unchanged, so your last real model is kept.
		if (file != "*mission") _own = (model, variant);
		this.Shell.Settings.CoopOwnCar = file == "*mission";
		this.Shell.Settings.Save();
		// An add-on's bytes come from the loaded add-on table first, then from a file found in the
		// install's addon folder; other files are sent without bytes.
		byte[]? body = file == "*mission" ? null
			: I76.Formats.Vfs.AssetVfs.Addon.TryGetValue(file, out byte[]? b) ? b
			: this.Shell.Install.Resolve("addon", file) is { } p ? File.ReadAllBytes(p) : null;
		// This is set before sending, so CarOf shows the pick until the roster changes or the host
		// refuses.
		_asked = file;
		Send(false, file, body);
	}

	/// <summary>The host's answer to a car request: a refusal drops the request and says why.</summary>
	public void Answer(ReconfigureAnswer a)
	{
		// An accepted car needs nothing here; the changed roster clears the request in Tick.
		if (a.Taken) return;
		_asked = null;
		_notice = "Refused: " + a.Text;
		Draw();
		this.Shell.Modal(new NoticePopup
		{
			Sprite = Row, Ok = new Rect2I(119, 61, 42, 16),
			Text = "The host refused that car: " + a.Text, Closed = Draw,
		});
	}
}
