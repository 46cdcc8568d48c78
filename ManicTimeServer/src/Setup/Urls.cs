using System;

namespace Oblatix.ManicTime.Server.Setup;

/// <summary>The setup pages' addresses, relative to the base address.</summary>
public static class Urls
{
    public static string Index() => "";

    public static string AddAdministrator() => "addAdmin";

    public static string Exit() => "exit";

    /// <summary>
    /// Both parts are escaped, and null becomes empty. For example, "a b" becomes "a%20b".
    /// </summary>
    public static string Error(string message, string returnUrl)
        => $"error?message={Uri.EscapeDataString(message ?? "")}&returnUrl={Uri.EscapeDataString(returnUrl ?? "")}";
}
