/*
 * Holds the window's set of pending download paths; being a hash set, it keeps each path at most
 * once.
 */
namespace ZenviTix.WebShell;

using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZenviTix.Infrastructure;

public sealed partial class WebShellWindow
{
    private readonly HashSet<string> pendingDownloadPaths = [];
}
