using HostMgd.ApplicationServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Whether the host can take a request now.</summary>
internal static class HostReadGate
{
    /// <summary>The main window exists, is shown and is not disabled by a modal dialog.</summary>
    public static bool IsWindowAvailable() => Application.MainWindow is { Visible: true, IsEnabled: true };

    /// <summary>A command is running in the drawing.</summary>
    public static bool IsBusy(Document document) => document.CommandInProgress.Length > 0;

    /// <summary>The implied (pickfirst) selection is only kept while PICKFIRST is on.</summary>
    public static void RequireImpliedSelection()
    {
        if (Convert.ToInt32(Application.GetSystemVariable("PICKFIRST")) == 0)
            throw new DomainException("SELECTION_UNAVAILABLE", "Turn on PICKFIRST so the host keeps the selection of objects chosen before a command.");
    }
}
