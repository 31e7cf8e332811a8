using System.Collections.Generic;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>
/// One list popup's layout on the nitro front end: 220×97 with text from (16, 82), and where its
/// scroll, list, cancel, Done and Delete buttons sit.
/// </summary>
public sealed record PopupLayout(int X, int Y, int TextX, int TextY, int Visible,
                                 (int W, int H, int U, int V) Up, (int W, int H, int U, int V) Down,
                                 (int W, int H, int U, int V) List, (int W, int H, int U, int V) Cancel)
{
    /// <summary>
    /// Defaults for the nitro layout; Show's positional arguments don't set them.
    /// </summary>
    public (int W, int H, int U, int V) Done { get; init; } = (65, 136, 238, 254);
    public (int W, int H, int U, int V) Delete { get; init; } = (12, 83, 259, 275);
}

/// <summary>
/// The variant list popup for a car model: picking one, or deleting one of the player's own.
/// </summary>
public static class VariantPopups
{
    /// <param name="model">Index into <see cref="MeleeData.Models"/>.</param>
    /// <param name="current">1-based, the way the popup counts; may be 0.</param>
    /// <param name="nitro">Whether to draw the nitro front end's own sprite and layout instead.</param>
    /// <param name="picked">The 1-based number the player chose.</param>
    public static void Show(Shell shell, ShellFont font, MeleeData data, int model, int current,
                            bool nitro, System.Action<int> picked, System.Action<int, int> deleted,
                            System.Action repaint)
    {
        var m = data.Models[model];
        // The popup's indices are 0-based; Picked and DeleteRequested add 1, and Cursor subtracts
        // 1, so current 0 gives cursor -1.
        var popup = new ListPopup
        {
            Sprite = 9, X = 235, Y = 122, TextX = 15, TextY = 50, Visible = 9,
            Items = [.. m.Variants],
            Font = font,
            Cursor = current - 1,
            Up = (18, 36, 12, 25), Down = (18, 36, 204, 217),
            List = (16, 158, 47, 198), Cancel = (89, 158, 209, 225),
            NativeSprite = nitro ? 8 : null,
            // The nitro window's Done and Delete act on the row a click marks.
            Select = nitro,
            NativeLayout = nitro ? new PopupLayout(220, 97, 16, 82, 8,
                (14, 38, 60, 78), (14, 38, 220, 238), (12, 188, 80, 216), (118, 188, 259, 275)) : null,
            Picked = n => { if (n >= 0) picked(n + 1); else repaint(); },
            DeleteRequested = n => Delete(shell, data, model, n + 1, nitro, deleted, c =>
            {
                // Re-show with the list as it now stands.
                repaint();
                // Recursion builds a fresh popup rather than reusing this one, so Items is copied
                // again from the model's current variant list.
                Show(shell, font, data, model, c, nitro, picked, deleted, repaint);
            }),
        };

        shell.Modal(popup);
    }

    /// <summary>
    /// Refuses to delete at or below the model's base count; otherwise asks, deletes, and re-shows the popup.
    /// </summary>
    private static void Delete(Shell shell, MeleeData data, int model, int n, bool nitro,
                               System.Action<int, int> deleted, System.Action<int> reopen)
    {
        var m = data.Models[model];
        // Numbers 1 through Base are the built-in variants; only those above Base belong to the
        // player.
        if (n <= m.Base)
            shell.Modal(nitro ? new NoticePopup { Sprite = 0, NativeSprite = 34, Ok = new(119, 61, 42, 16), Closed = () => reopen(n) }
                              : new NoticePopup { Sprite = 17, Ok = new(119, 61, 42, 16), Text = "Can't delete a default variant.", Closed = () => reopen(n) });
        else
            shell.Modal(new ConfirmPopup
            {
                Lines = ["Sure you wanna delete", "this variant?"],
                Answer = yes =>
                {
                    // Cancelling reopens at the same variant without touching the files.
                    if (!yes) { reopen(n); return; }
                    if (data.DeleteVariant(model, n) == VariantFiles.Result.Done)
                    {
                        // Read before CarListsChanged, so the handler gets the count as it stood
                        // when the popup was built, along with the deleted number.
                        int was = m.Variants.Count;
                        shell.CarListsChanged(data);
                        deleted(n, was);
                        // Reopen at the deleted slot, clamped to the count read before the
                        // refresh, so the cursor stays in range if the last variant was the one
                        // removed.
                        reopen(System.Math.Min(n, was));
                    }
                    else
                        shell.Modal(new NoticePopup
                        {
                            Sprite = 17, Ok = new(119, 61, 42, 16),
                            Text = "That variant is not one of yours to delete.", Closed = () => reopen(n)
                        });
                },
            });
    }
}
