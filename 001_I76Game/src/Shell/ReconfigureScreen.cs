using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Shell;
using I76.Formats.Vfs;

namespace I76.Game.Shell
{
    /// <summary>
    /// The reconfigure page: the player picks a model and a variant, and asks the
    /// server to swap the car, sending along its own copy of the car file.
    /// </summary>
    public sealed class ReconfigureScreen : ShellScreen
    {
        public required int Model { get; set; }
        public required int Variant { get; set; }
        public string? CarFile { get; init; }

        /// <summary>The model picked when the server's file is not one of the installed cars.</summary>
        public int FallbackModel { get; init; } = -1;
        public required Action<string, byte[]> Send { get; init; }

        private string _status = "";

        /// <summary>The tap regions by id: x0, x1, y0, y1.</summary>
        private static readonly Dictionary<int, (int X0, int X1, int Y0, int Y1)> Hot = new()
        {
            [3] = (610, 621, 400, 415),  // car model
            [4] = (437, 449, 419, 434),  // car type
            [5] = (456, 616, 422, 435),  // car config
            [6] = (229, 369, 453, 471),  // use
            [15] = (489, 630, 453, 471), // cancel
        };

        public override bool EscapeOpensOptions => false;
        private bool Nitro => Shell.Install.IsNitro;
        private ShellFont? _font;
        private SpriteBank? _cars;
        private MeleeData? _data;
        private bool _waiting;

        public override void Enter()
        {
            _font = Shell.Db.Font(69);
            _cars = Nitro ? Shell.Db.BankNative(54) : Shell.Db.Bank(60);
            _data = Shell.Melee;

            // Preselect what the server is hosting on.
            if (Model < 0)
            {
                if (CarFile is { } need && _data.Find(need) is { } at0)
                {
                    (Model, Variant) = at0;
                }
                else
                {
                    Model = FallbackModel;
                    // Variants are numbered from 1.
                    Variant = 1;
                }
            }

            // With no models to pick from, the page hands over to Options before the clamps, which
            // would fail on an empty list.
            if (_data.Models.Count == 0) { Shell.Options(); return; }
            Model = Math.Clamp(Model, 0, _data.Models.Count - 1);
            // Variant is kept within 1..count, and stays 1 when a model has no variants.
            Variant = Math.Clamp(Variant, 1, Math.Max(1, _data.Models[Model].Variants.Count));
            Repaint();
        }

        public override void Repaint()
        {
            Frame.LoadBackground(Shell.Db, 18, true);
            Draw();
        }

        private void Draw()
        {
            if (_font is not { } font) return;
            Frame.RestoreAll();
            Frame.Text(font, 12, 45, "Reconfigure");
            Frame.Text(font, 34, Nitro ? 130 : 109, "Come back in:");
            // The note, then the server's word (or 'Asking the server...'), wrapped.
            var lines = new List<string> { "The car below.", "Join Game asks", "the server.", "Cancel keeps", "your car." };
            lines.AddRange(NoticePopup.Wrap(font, _waiting ? "Asking the server..." : _status, 150, 1));
            // When there are more lines than rows, the newest are shown.
            int cap = Nitro ? 5 : 6;
            int top = Nitro ? 171 : 149;
            // Starts at the line cap rows from the end, so the last lines of the status stay in
            // view.
            for (int i = Math.Max(0, lines.Count - cap), r = 0; r < cap && i + r < lines.Count; r++)
                Frame.Text(font, 34, top + 17 * r, AddressBookPopup.Fit(font, lines[i + r], 170));
            MeleeScreen.DrawCar(Frame, font, _cars!, _data!, Model, Variant, Shell.Parts);
        }

        public override IReadOnlyList<PadRegion> PadRegions =>
            Hot.Values.Select(r => PadRegion.Of(r)).ToList();

        private int HitId(Vector2I p) => Hot
            .Where(kv => kv.Value.X0 < p.X && p.X < kv.Value.X1 && kv.Value.Y0 < p.Y && p.Y < kv.Value.Y1)
            .Select(kv => kv.Key)
            .DefaultIfEmpty(-1)
            .First();

        public override void Tick()
        {
            if (Shell.Keys.Contains(Key.Escape)) { Shell.Options(); return; }
            if (!Shell.Clicked) return;
            int id = HitId(Shell.Mouse);
            if (id < 0) return;
            Shell.Sound(82);
            switch (id)
            {
                case 3: // CAR MODEL popup
                    Shell.Modal(new ListPopup
                    {
                        Sprite = 7,
                        NativeSprite = Nitro ? 6 : null,
                        X = 206, Y = 122, TextX = 22, TextY = 48, Visible = 9,
                        Items = _data!.Models.Select(m => m.MakeModel).ToList(),
                        Font = _font,
                        Up = (18, 36, 12, 25),
                        Down = (18, 36, 204, 217),
                        List = (16, 214, 47, 198),
                        Cancel = (146, 215, 209, 225),
                        Picked = i =>
                        {
                            // A new model resets Variant to 1, since the old number need not exist
                            // there; a negative index or the same model leaves both as they are.
                            if (i >= 0 && i != Model) { Model = i; Variant = 1; }

                            Repaint();
                        }
                    });
                    return;
                case 4: // CAR TYPE popup
                    VariantPopups.Show(Shell, _font!, _data!, Model, Variant, Nitro,
                        v => { Variant = v; Repaint(); },
                        (n, left) => { if (Variant >= n) Variant = Math.Max(1, Math.Min(Variant - (Variant > n ? 1 : 0), left)); },
                        Repaint);
                    return;
                case 5: // CAR CONFIG: compose your own load-out, seeded with this variant
                    // The values are copied before the overlay is cleared and the chassis form
                    // takes over.
                    int m0 = Model, v0 = Variant;
                    Shell.Overlay(null);
                    Shell.Go(ChassisForm.Create(Shell, new MeleeChassis(m0, v0, n => { Variant = n; Back(); }, Back) { DoneAs = (nm, n) => { (Model, Variant) = (nm, n); Back(); } }));
                    return;
                case 6: // USE BUTTON: ask the server to host this one
                    // _waiting blocks further sends until Answer arrives.
                    if (!_waiting)
                    {
                        string vcf = _data!.Vcf(Model, Variant);
                        // Prefer the addon copy of the file to the installed one.
                        byte[]? bytes = AssetVfs.Addon.TryGetValue(vcf, out var own)
                            ? own
                            : Shell.Install.Resolve("addon", vcf) is { } path ? File.ReadAllBytes(path) : null;
                        _waiting = true;
                        Send(vcf, bytes!);
                    }
                    break;
                case 15: Shell.Options(); return;
            }
            Draw();
        }

        private void Back()
        {
            // Back to the host page, with this page as its overlay.
            Shell.Go(new HostScreen());
            Shell.Overlay(this);
        }

        /// <summary>The host's answer has arrived; a refusal is kept as the status and shown in a notice.</summary>
        public void Answer(I76.Net.ReconfigureAnswer a)
        {
            _waiting = false;
            // An accepted answer clears the wait and changes nothing else here.
            if (a.Taken) return;
            _status = "Refused: " + a.Text;
            Draw();
            Shell.Modal(new NoticePopup
            {
                Sprite = 17,
                Ok = new Rect2I(119, 61, 42, 16),
                Text = "The server refused that car: " + a.Text,
                Closed = Draw,
            });
        }
    }
}
