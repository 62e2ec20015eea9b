/*
 * Adds subscription state to the shell window: an entitlement button, an optional gate border that
 * is null until assigned, and a set of popup windows, each tracked at most once.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using Microsoft.Web.WebView2.Core;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
    private readonly Button entitlementButton;private Border? entitlementGate;
    private readonly HashSet<Window> subscriptionHiddenPopups = [];
}
