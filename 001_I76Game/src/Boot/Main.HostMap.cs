using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Vfs;
using I76.Game.Shell;
using I76.Game.Ui;
using I76.Net;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    /// <summary>
    /// Get the host's custom arena ready: use the installed or cached copy when it matches, otherwise
    /// download it, asking first when the play options say so.
    /// </summary>
    private async Task DownloadHostMap(LoadingScreen loading)
    {
        MeleeClient client = _net.Client;
        MapOffer offer = client.Offer;
        // MapDir is cleared so that only the installed missions are searched.
        GameInstall install = new(_opt.Install) { MapDir = null };
        MapCache cache = new(ProjectSettings.GlobalizePath("user://downloaded_maps"));
        long maxBytes = 16777216L;
        string? cached = null;
        MapChoice choice;
        try
        {
            choice = cache.Choose(install, offer, maxBytes, out cached);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            client.Fail("the map cache: " + ex.Message);
            return;
        }
        // Sizes of 1 MB and up show one decimal place, e.g. 1572864 bytes is "1.5 MB"; smaller
        // sizes round up to whole KB, e.g. 1500 bytes is "2 KB".
        string size = offer.TotalSize >= 1048576L
            ? $"{offer.TotalSize / 1.048576e+06:0.0} MB"
            : $"{(offer.TotalSize + 1023L) / 1024L} KB";
        GD.Print($"network: the host's arena is the custom map {offer.Mission}: {offer.Files.Count} files, {size}, hash {offer.HashHex.Substring(0, 16)}{(offer.Shared ? "" : ", not shared (" + offer.Reason + ")")}: {choice}");
        switch (choice)
        {
        case MapChoice.Installed:
            // Null tells the client to use the installed copy rather than a cache directory.
            client.ReadyMap(null);
            return;
        case MapChoice.Cached:
            client.ReadyMap(cached);
            return;
        case MapChoice.Refused:
            client.Fail(MapCache.WhyNot(install, offer, maxBytes));
            return;
        }
        ShellSettings settings = ShellSettings.Load();
        int downloads = _opt.MapDownloads ?? settings.MapDownloads;
        bool installed = install.FindMission(offer.Mission) != null;
        // Setting 2 means never download.
        if (downloads == 2)
        {
            client.Fail(installed
                ? "Your copy of the host's map " + offer.Mission + " differs from the host's, and map downloads are off (Play Options)"
                : "The host's map " + offer.Mission + " is not installed, and map downloads are off (Play Options)");
            return;
        }
        // Download without asking when the setting is 1, or when there is no loading screen to ask
        // on.
        if (downloads == 0 && loading != null)
        {
            string question = installed
                ? $"Your copy of the host's map {offer.Mission} differs from the host's.\nDownload the host's ({size})?"
                : $"The host's map {offer.Mission} ({size}) isn't installed.\nDownload it?";
            Task<int> answer = loading.Ask(question, new[] { "Download", "Always", "Cancel" });
            // Poll each frame rather than awaiting the answer alone, so a disconnect or failure
            // while the question is open ends the wait.
            while (!answer.IsCompleted && client.State == ClientState.AwaitingMap)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // The client left AwaitingMap while the player was choosing, so the answer no longer
            // applies; only the question is dismissed.
            if (client.State != ClientState.AwaitingMap)
            {
                loading.Dismiss();
                return;
            }
            int picked = answer.Result;
            // "Download" is 0 and "Always" is 1; any other index, including Cancel, declines.
            if (picked is not (0 or 1))
            {
                client.Fail("the map download was declined");
                return;
            }
            // "Always" saves downloads as 1 so later joins download without asking.
            if (picked == 1)
            {
                settings.MapDownloads = 1;
                settings.Save();
            }
        }
        GD.Print("network: downloading " + offer.Mission + " into " + cache.Dir(offer.Hash));
        client.DownloadMap(cache);
    }
}
